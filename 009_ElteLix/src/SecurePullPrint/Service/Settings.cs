/*
 * Exposes process-wide service settings as static properties, loaded from ServiceLocator.Registry
 * on first use of the class and again on each Reload. Proxy, printer-name and certificate values
 * are copied into properties at load time. Endpoint URLs are looked up in the public API map on
 * each access and fall back to fixed defaults. Folder paths, verbose logging and printer
 * connection timeouts are computed from appSettings and the registry on every read, so they follow
 * changes without a Reload.
 */
using System;
using System.Collections.Generic;
using ElteLix.SecurePullPrint.JobManager;

namespace ElteLix.SecurePullPrint.Service
{
    public static class Settings
    {
        /// <summary>
        /// Runs on first access to any member. If LoadSettings throws because the registry is not
        /// set up, the runtime wraps the exception in a TypeInitializationException, and every
        /// later access to the class fails the same way.
        /// </summary>
        static Settings()
        {
            // Created before LoadSettings so the URL getters have an empty map to search when the
            // registry supplies no PublicApis.
            publicApis = new Dictionary<string, string>();
            LoadSettings();
        }

        private static Dictionary<string, string> publicApis;
        private static void LoadSettings()
        {
            Core.Logger.Log("[Settings] LoadSettings.");
            if (ServiceLocator.Registry == null) throw new InvalidOperationException("Dependencies not setup in ServiceLocator");

            if (ServiceLocator.Registry.PublicApis != null)
            {
                // The registry's dictionary instance replaces the map. When PublicApis is null
                // during a Reload, the map from the earlier load is kept.
                publicApis = ServiceLocator.Registry.PublicApis;
            }

            EnforceCertificateValidation = ServiceLocator.Registry.EnforceCertificateValidation;
            // A null or empty registry name falls back to the built-in default name.
            SecurePrinterName = String.IsNullOrEmpty(ServiceLocator.Registry.SecurePrinterName)
                ? "Evritro Secure Printer"
                : ServiceLocator.Registry.SecurePrinterName;

            if (ServiceLocator.Registry.PrintServerHostSecureQueue)
            {
                // Spaces are removed from whichever name was chosen, configured or default, so
                // 'Secure Queue A' becomes 'SecureQueueA'.
                SecurePrinterName = SecurePrinterName?.Replace(" ", "");
                Core.Logger.Log("[Settings.LoadSettings] PrintServerHostSecureQueue detected. For LPD integration, spaces removed from default SecurePrinterName: '{0}'",SecurePrinterName);
            }

            ProxyBypassEnabled = ServiceLocator.Registry.ProxyBypassEnabled;
            ProxyUrl = ServiceLocator.Registry.ProxyUrl;
            if (!String.IsNullOrEmpty(ProxyUrl))
            {
                // Username and password are read only when a proxy URL exists. Otherwise they keep
                // whatever an earlier load set, and WebProxy ignores them because it returns null
                // when there is no URL.
                ProxyUsername = ServiceLocator.Registry.ProxyUsername;
                var encryptedPassword = ServiceLocator.Registry.ProxyPassword;
                if (!String.IsNullOrEmpty(encryptedPassword))
                {
                    try
                    {
                        // The registry holds the password in protected form. If Unprotect fails
                        // for any reason, the raw registry string is used as the password.
                        ProxyPassword = SecurityUtil.Unprotect(encryptedPassword);
                    }
                    catch
                    {
                        Core.Logger.LogError("[Settings] Cannot unencrypt proxy password. Use the original registry string.");
                        ProxyPassword = encryptedPassword;
                    }
                }
            }
        }

        public static string PrintScoutServerUrl
        {
            get
            {
                // A missing key yields null, unlike the other endpoint getters, which return fixed
                // local defaults.
                if (publicApis.ContainsKey("PrintScoutSrApi")) return publicApis["PrintScoutSrApi"];
                return default;
            }
        }

        public static string CloudConnectorServerUrl
        {
            get
            {
                if (publicApis.ContainsKey("CloudConnector")) return publicApis["CloudConnector"];
                return "ws://docker";
            }
        }

        public static string SecurePrintDashboardUrl
        {
            get
            {
                if (publicApis.ContainsKey("SecurePrintDashboardApi")) return publicApis["SecurePrintDashboardApi"];
                return "http://docker";
            }
        }

        public static string SsoHelperUrl
        {
            get
            {
                if (publicApis.ContainsKey("sso-helper")) return publicApis["sso-helper"];
                return "http://docker";
            }
        }

        public static string IdentitySts
        {
            get
            {
                if (publicApis.ContainsKey("identity-sts")) return publicApis["identity-sts"];
                return "http://docker";
            }
        }

        public static bool EnforceCertificateValidation { get; private set; }

        public static void Reload()
        {
            // The registry is reloaded first so that LoadSettings copies the fresh values.
            ServiceLocator.Registry.Reload();
            LoadSettings();
        }

        public static string SecurePrinterName { get; private set; }

        public static string ProxyUrl { get; private set; }
        public static string ProxyUsername { get; private set; }
        public static string ProxyPassword { get; private set; }
        /// <summary>
        /// Builds a new proxy object on every read from the loaded URL and credentials, and returns
        /// null when no proxy URL is configured.
        /// </summary>
        public static System.Net.WebProxy WebProxy
        {
            get
            {
                if (!string.IsNullOrEmpty(ProxyUrl))
                {
                    return new System.Net.WebProxy()
                    {
                        Address = new Uri(ProxyUrl),
                        Credentials = new System.Net.NetworkCredential(ProxyUsername, ProxyPassword)
                    };
                }
                return null;
            }
        }

        public static bool ProxyBypassEnabled { get; private set; }

        public static string AppDataFolder
        {
            get
            {
                // With appSettings AppDataFolder set to D:\Data the result is D:\Data itself.
                // Without it, the result is the registry app data path joined with SpoolerService.
                var legacyLocation = System.Configuration.ConfigurationManager.AppSettings["AppDataFolder"];

                // If overridden in appSettings.config, return it
                if (!String.IsNullOrEmpty(legacyLocation)) return legacyLocation;

                // Otherwise return default
                return System.IO.Path.Combine(ServiceLocator.Registry.PrintScoutAppDataPath, ProductFolderName);
            }
        }

        public static string LogsFolder
        {
            get
            {
                var legacyLocation = System.Configuration.ConfigurationManager.AppSettings["AppDataFolder"];
                // Logs sits directly under the override or the registry path, not under the
                // product folder, so D:\Data gives D:\Data\Logs.
                return System.IO.Path.Combine(String.IsNullOrEmpty(legacyLocation) ? ServiceLocator.Registry.PrintScoutAppDataPath : legacyLocation, "Logs");
            }
        }

        /// <summary>
        /// Read from the registry on each access rather than captured by LoadSettings.
        /// </summary>
        public static bool LogsIncludeVerbose => ServiceLocator.Registry.LogsIncludeVerbose;

        public static string ProductFolderName => "SpoolerService";

        public static PrinterConnectionSettings PrinterConnectionSettings
        {
            get
            {
                // Starts from the defaults of a fresh PrinterConnectionSettings and replaces only
                // the timeouts that appear in appSettings.
                var settings = new JobManager.PrinterConnectionSettings();
                settings.ConnectTimeout = ReadPrinterConnectionTimeoutSetting("PrinterConnection.ConnectTimeout", settings.ConnectTimeout);
                settings.SendTimeout = ReadPrinterConnectionTimeoutSetting("PrinterConnection.SendTimeout", settings.SendTimeout);
                settings.ReceiveTimeout = ReadPrinterConnectionTimeoutSetting("PrinterConnection.ReceiveTimeout", settings.ReceiveTimeout);
                settings.CloseTimeout = ReadPrinterConnectionTimeoutSetting("PrinterConnection.CloseTimeout", settings.CloseTimeout);

                return settings;
            }
        }

        private static TimeSpan ReadPrinterConnectionTimeoutSetting(string settingKey, TimeSpan defaultTimeout)
        {
            var timeoutAsStr = System.Configuration.ConfigurationManager.AppSettings[settingKey];
            if (timeoutAsStr == null) return defaultTimeout;

            // Values are milliseconds, so "5000" becomes five seconds. A value that is present but
            // not an integer makes int.Parse throw FormatException out of the
            // PrinterConnectionSettings getter.
            return TimeSpan.FromMilliseconds(int.Parse(timeoutAsStr));
        }
    }
}
