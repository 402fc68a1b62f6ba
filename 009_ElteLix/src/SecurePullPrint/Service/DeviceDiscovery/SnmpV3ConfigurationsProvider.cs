/*
 * Supplies SNMPv3 credential sets read from a protected JSON cache file, reloading only when the
 * file's last write time changes. The file bytes go through SecurityUtil.Unprotect, are decoded as
 * UTF-8 and deserialized into SnmpV3Configurations. In Blueprint Serverless mode no file is read.
 * Any failure is logged and yields an empty list, so callers get neither an exception nor null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using ElteLix.SecurePullPrint.Core;
using static ElteLix.SecurePullPrint.Core.Logger;

namespace ElteLix.SecurePullPrint.Service.DeviceDiscovery
{
    internal class SnmpV3Configuration
    {
        public string ConfigurationGuid { get; set; }
        public string ConfigurationName { get; set; }
        public string Username { get; set; }
        public string AuthenticationProtocol { get; set; }
        public string AuthenticationPassword { get; set; }
        public string PrivacyProtocol { get; set; }
        public string PrivacyPassword { get; set; }
        public string ContextName { get; set; }
    }

    internal class SnmpV3Configurations
    {
        public SnmpV3Configuration[] Configurations { get; set; }
    }

    internal class SnmpV3ConfigurationsProvider : ISnmpV3ConfigurationsProvider
    {
        public SnmpV3ConfigurationsProvider(bool isBlueprintServerlessMode, string cacheFilename = null)
        {
            // By default the cache lives under the PrintScout app data path in a SettingsCache
            // folder.
            _cacheFilename = cacheFilename
                             ?? Path.Combine(ServiceLocator.Registry.PrintScoutAppDataPath, "SettingsCache",
                                 "SnmpConfigurations.cache");
            _isBlueprintServerlessMode = isBlueprintServerlessMode;
            Log("[SnmpV3ConfigurationsProvider.ctor] Constructed with cache filepath at '{0}'.", _cacheFilename);
        }

        /// <summary>
        /// A null result from an error, a missing file or an empty load becomes an empty array.
        /// </summary>
        public IEnumerable<SnmpV3Configuration> SnmpV3ConfigurationList => GetSnmpV3ConfigurationListNoThrow() ?? Array.Empty<SnmpV3Configuration>();

        private IEnumerable<SnmpV3Configuration> GetSnmpV3ConfigurationListNoThrow()
        {
            try
            {
                // The flag is set only in the constructor, so in this mode nothing is ever loaded
                // and the list stays empty.
                if (_isBlueprintServerlessMode)
                {
                    Log($"[SnmpV3ConfigurationsProvider.GetSnmpV3ConfigurationListNoThrow] Disabled for Blueprint Serverless mode");
                }
                else if (File.GetLastWriteTimeUtc(_cacheFilename) != _cacheLastModified)
                {
                    _snmpV3Configurations = LoadSnmpConfigurations();
                }

                // Between reloads the previously loaded configurations are returned unchanged.
                return _snmpV3Configurations?.Configurations;
            }
            catch (Exception e)
            {
                LogError("[SnmpV3ConfigurationsProvider.GetSnmpV3ConfigurationListNoThrow] Exception: {0}", e.Message);
            }

            return null;
        }

        private SnmpV3Configurations LoadSnmpConfigurations()
        {
            // The timestamp is stored before reading, so if reading or parsing throws, the same
            // file is not retried and the earlier configurations keep being served until the file
            // changes.
            _cacheLastModified = File.GetLastWriteTimeUtc(_cacheFilename);
            if (File.Exists(_cacheFilename))
            {
                var data = SecurityUtil.Unprotect(File.ReadAllBytes(_cacheFilename));
                var json = Encoding.UTF8.GetString(data);
                var configurations = JsonConvert.DeserializeObject<SnmpV3Configurations>(json);
                // Logs 0 when the JSON deserializes to null or has no configurations array.
                Log("[SnmpV3ConfigurationsProvider.LoadSnmpConfigurations] {0} configurations loaded.", (configurations?.Configurations?.Length ?? 0));
                return configurations;
            }

            Log("[SnmpV3ConfigurationsProvider.LoadSnmpConfigurations] Cache {0} file not found.", _cacheFilename);
            return null;
        }

        private readonly string _cacheFilename;
        /// <summary>
        /// Starts at the default DateTime, which differs from any file's time, so the first access
        /// always loads.
        /// </summary>
        private DateTime _cacheLastModified;
        private SnmpV3Configurations _snmpV3Configurations;
        private bool _isBlueprintServerlessMode;
    }
}
