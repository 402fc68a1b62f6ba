/*
 * Supplies SNMPv3 configurations from a cache file that is decrypted with machine scope and parsed
 * as JSON. Each read of the list property compares the file's UTC last-write time with the last
 * one stored, and reloads only when they differ. The parsed result is kept in a field between
 * reads. Any exception is logged and turns into an empty sequence, so callers never see a null or
 * a throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service.DeviceDiscovery
{
  internal class SnmpV3ConfiguratoinsProvider : ISnmpV3ConfiguratoinsProvider
  {
    private readonly string _cacheFilename;
    private DateTime _cacheLastModified;
    private SnmpV3Configurations _snmpV3Configurations;
    public IEnumerable<SnmpV3Configuration> SnmpV3ConfigurationList => GetSnmpV3ConfigurationListNoThrow() ?? Enumerable.Empty<SnmpV3Configuration>();

    public SnmpV3ConfiguratoinsProvider()
    {
      this._cacheFilename = Path.Combine(ServiceLocator.Registry.PrintScoutAppDataPath, "SettingsCache", "SnmpConfigurations.cache");
      Logger.Log("[SnmpV3ConfiguratoinsProvider.ctor] Constructed with cache filepath at '{0}'.", (object) this._cacheFilename);
    }

    private IEnumerable<SnmpV3Configuration> GetSnmpV3ConfigurationListNoThrow()
    {
      try
      {
        // The stored time starts at the default value, so the first call always loads. A missing
        // file reports a fixed time, so it loads once as null and is not checked again until a
        // file appears.
        if (File.GetLastWriteTimeUtc(this._cacheFilename) != this._cacheLastModified)
          this._snmpV3Configurations = this.LoadSnmpConfigurations();
        return this._snmpV3Configurations?.Configurations;
      }
      catch (Exception ex)
      {
        Logger.LogError("[SnmpV3ConfiguratoinsProvider.GetSnmpV3ConfigurationListNoThrow] Exception: {0}", (object) ex.Message);
      }
      return (IEnumerable<SnmpV3Configuration>) null;
    }

    private SnmpV3Configurations LoadSnmpConfigurations()
    {
      // The timestamp is stored before reading. If decrypting or parsing throws, retries wait for
      // the next file change, and the previous configurations stay in use.
      this._cacheLastModified = File.GetLastWriteTimeUtc(this._cacheFilename);
      if (File.Exists(this._cacheFilename))
      {
        byte[] bytes = SecurityUtil.Unprotect(File.ReadAllBytes(this._cacheFilename), DataProtectionScope.LocalMachine);
        SnmpV3Configurations snmpV3Configurations = JsonConvert.DeserializeObject<SnmpV3Configurations>(Encoding.UTF8.GetString(bytes));
        string message = "[SnmpV3ConfiguratoinsProvider.LoadSnmpConfigurations] {0} configurations loaded.";
        object[] objArray = new object[1];
        int num;
        if (snmpV3Configurations == null)
        {
          num = 0;
        }
        else
        {
          SnmpV3Configuration[] configurations = snmpV3Configurations.Configurations;
          // Both a null result and a null array log a count of 0.
          num = configurations != null ? configurations.Length : 0;
        }
        objArray[0] = (object) num;
        Logger.Log(message, objArray);
        return snmpV3Configurations;
      }
      return (SnmpV3Configurations) null;
    }
  }
}
