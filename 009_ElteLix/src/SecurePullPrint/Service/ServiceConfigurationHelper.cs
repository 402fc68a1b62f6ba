/*
 * Stores and reads a small JSON service configuration in the spooler service's app-data folder,
 * holding the branding, the template variant and the local service port. GetServiceEndpoint builds
 * the local endpoint from a fixed default and takes only the port from the file. Each write helper
 * changes one field through WriteServiceConfig, which merges the change with the stored file and
 * rewrites it only when something changed.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.Serialization;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>Specifies configuration information for end points and behaviors of this service.</summary>
    [DataContract]
    public class ServiceConfiguration
    {
        /// <summary>
        /// Used to Include/Exclude Branding in packaging. 
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Branding;

        /// <summary>
        /// Used to select the template variant
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string TemplateVariant;

        /// <summary>
        /// Used to select main service local endpoint port
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int LocalServicePort;
    }

    /// <summary>
    /// Static helpers to read the service configuration
    /// </summary>
    public static class ServiceConfigurationHelper
    {
        public const string DefaultServiceEndpoint = "http://127.0.0.1:8182/SecurePrintService/";
        public const string ServiceConfigFilename = "SpoolerService.config";
        
        public static Uri GetServiceEndpoint()
        {
            var defUri = new UriBuilder(DefaultServiceEndpoint);

            try
            {
                var config = ReadServiceConfig();
                if (config.LocalServicePort > 0 && config.LocalServicePort != defUri.Port) // override port only
                {
                    defUri.Port = config.LocalServicePort;
                }
            }
            catch (Exception e)
            {
                // A missing or unreadable file, or one that parses to null, falls back to the
                // default endpoint.
                Logger.LogError(e, "[SecurePrintServiceConfigurationHelper.GetServiceEndpoint] Default endpoint will be used.");
            }

            return defUri.Uri;
        }

        public static void WriteBranding(string branding)
        {
            WriteServiceConfig(branding);
        }

        public static void WriteLocalServicePort(int port)
        {
            WriteServiceConfig(port: port);
        }

        public static void WriteTemplateVariant(string templateVariant)
        {
            WriteServiceConfig(templateVariant: templateVariant);
        }

        /// <summary>
        /// A null argument leaves that field as stored; only non-null values that differ from the
        /// stored ones mark the config as modified.
        /// </summary>
        public static void WriteServiceConfig(string branding = null, string templateVariant = null, int? port = null)
        {
            Logger.Log($"[SecurePrintService.WriteServiceConfig] Writing branding={branding}, port={port} templateVariant={templateVariant}...");
            var configPath = Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, ServiceConfigFilename);
            
            ServiceConfiguration serviceConfiguration = null;
            var modified = false;
            try
            {
                serviceConfiguration = ReadServiceConfig() ?? new ServiceConfiguration();
            }
            catch (Exception)
            {
                // When the stored file cannot be read, writing starts from an empty config, so any
                // fields the file held are lost on the next write.
                serviceConfiguration = new ServiceConfiguration();
            }

            if (branding != null && branding != serviceConfiguration.Branding)
            {
                serviceConfiguration.Branding = branding;
                modified = true;
            }

            if (templateVariant != null && templateVariant != serviceConfiguration.TemplateVariant)
            {
                serviceConfiguration.TemplateVariant = templateVariant;
                modified = true;
            }

            // Compares the stored int with the nullable port; a value equal to the stored one does
            // not count as a change.
            if (port.HasValue && serviceConfiguration.LocalServicePort != port)
            {
                serviceConfiguration.LocalServicePort = port.Value;
                modified = true;
            }


            if (!modified)
            {
                Logger.Log("[SecurePrintService.WriteServiceConfig] Skip as not modified.");
                return;
            }


            try
            {
                // Creates the app-data folder on the first write.
                if (!Directory.Exists(Path.GetDirectoryName(configPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                }

                var json = JsonConvert.SerializeObject(serviceConfiguration);
                File.WriteAllText(configPath, json);
                Logger.Log("[SecurePrintService.WriteServiceConfig] Config written.");
            }
            catch (Exception ex)
            {
                // Write failures are only logged, and callers get no error.
                Logger.LogError("[SecurePrintService.WriteServiceConfig] Failed. {0}", ex.Message);
            }
        }

        public static ServiceConfiguration ReadServiceConfig()
        {
            var configPath = Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, ServiceConfigFilename);
            // Throws when the file is missing; both callers in this class catch that themselves.
            var json = File.ReadAllText(configPath);
            // Content of null deserializes to a null config, which WriteServiceConfig replaces
            // with a new one.
            return JsonConvert.DeserializeObject<ServiceConfiguration>(json);
        }
    }
}
