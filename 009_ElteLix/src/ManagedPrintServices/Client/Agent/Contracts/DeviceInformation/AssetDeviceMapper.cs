/*
 * Builds a Device from collected asset data by matching each key name to a setter: fixed "Asset.*"
 * keys fill the typed properties, "ProfileName" and "ErrorsEncountered" fill collection details,
 * and "Asset.SnmpSettings.*" keys are gathered into an SnmpSettings object. Asset keys selected by
 * the last rule are also serialized to XML text and stored as custom properties. Both mapping
 * tables are static and built once, and ToDevice is the single entry point that runs deviceMapper
 * over an IAssetData.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Collections.Generic;

using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation
{
    public static class AssetDeviceMapper
    {
        /// <summary>
        /// Static field initializers run in textual order, so this mapper must stay above
        /// deviceMapper, which captures it. Swapping them would hand deviceMapper a null nested
        /// mapper.
        /// </summary>
        private static readonly KeyValuePairPropertyMapper<string, object, SnmpSettings> snmpSettingsMapper = new KeyValuePairPropertyMapper<string, object, SnmpSettings>()
            .MapProperty(key => key == "Asset.SnmpSettings.Community", (s, value) => s.Community = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.SnmpSettings.Port", (s, value) => s.Port = value.ChangeType<int>());

        private static readonly KeyValuePairPropertyMapper<string, object, Device> deviceMapper = new KeyValuePairPropertyMapper<string, object, Device>()
            .MapProperty(key => key == "Asset.Identifier", (d, value) => d.Identifier = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.DeviceChecksum", (d, value) => d.DeviceChecksum = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.ReadTime", (d, value) => d.ReadTime = value.ChangeType<DateTime>())
            .MapProperty(key => key == "Asset.IPAddress", (d, value) => d.IPAddress = value.As<IPAddress>()?.ToString() ?? value.ChangeType<string>())
            .MapProperty(key => key == "Asset.Hostname", (d, value) => d.Hostname = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.MacAddress", (d, value) => d.MacAddress = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.Make", (d, value) => d.Make = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.Model", (d, value) => d.Model = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.SerialNumber", (d, value) => d.SerialNumber = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.AssetNumber", (d, value) => d.AssetNumber = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.FirmwareVersion", (d, value) => d.FirmwareVersion = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.DeviceDescription", (d, value) => d.DeviceDescription = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.SystemName", (d, value) => d.SystemName = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.SystemDescription", (d, value) => d.SystemDescription = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.Location", (d, value) => d.Location = value.ChangeType<string>())
            .MapProperty(key => key == "Asset.ColorSupported", (d, value) => d.ColorSupported = value.ChangeType<bool>())
            .MapProperty(key => key == "ProfileName", (d, value) => d.CollectionProfile = value.ChangeType<string>().Replace("MPSAgent", string.Empty))
            .MapProperty(key => key == "ErrorsEncountered", (d, value) => d.ErrorsEncountered = value.ChangeType<bool>())
            .MapProperties<SnmpSettings>(key => key.Like("Asset.SnmpSettings.*"), snmpSettingsMapper, (d, snmpSettings) => d.SnmpSettings = snmpSettings)
            .MapProperties(key => key.Like("Asset.*"), (d, values) =>
            {
                // This query is deferred: Count and AddRange each enumerate it, so every value is
                // serialized once per enumeration. Values that fail to serialize become null and
                // are dropped.
                var customProperties = from kvp in values
                    select ConvertToCustomProperty(kvp.Key, kvp.Value) into customProperty
                    where customProperty != null
                    select customProperty;

                // CustomProperties stays null when nothing serialized, so no empty list is sent.
                if (customProperties.Count() >= 1)
                {
                    d.CustomProperties = new CustomProperties();
                    d.CustomProperties.AddRange(customProperties);
                }
            });

        /// <summary>
        /// Serializes the value with a DataContractSerializer for its runtime type and stores the
        /// UTF-8 XML text alongside the full type name. Both are needed for the receiver to rebuild
        /// the object.
        /// </summary>
        private static CustomProperty ConvertToCustomProperty(string key, object value)
        {
            var serializer = new DataContractSerializer(value.GetType());
            try
            {
                using (var ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, value);
                    var bytes = ms.ToArray();

                    return new CustomProperty
                    {
                        Name = key,
                        Type = value.GetType().FullName,
                        Value = Encoding.UTF8.GetString(bytes, 0, bytes.Length)
                    };
                }
            }
            catch (Exception ex)
            {
                // A failure is written to the console and reported as null so one bad value does
                // not stop mapping.
                Console.WriteLine(@"[AssetToDevice] (ConvertToCustomProperty) Can't serialize property named '{0}', exception:{1}", key, ex.Message);
            }
            return null;
        }

        public static Device ToDevice(this IAssetData assetData) => deviceMapper.Map(assetData);
    }
}
