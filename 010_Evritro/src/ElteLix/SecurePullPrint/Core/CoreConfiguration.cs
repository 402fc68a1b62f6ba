/*
 * Resolves one application data folder through a replaceable locator and builds the other folders
 * from it by path combination. For example, with the default macOS locator, SettingsCacheFolder is
 * "/Library/Application Support/Evritro/PrintScout/AppData/SpoolerService/SettingsCache". The
 * locator has to be injected before the first read of any folder property, because a non-null
 * result is then kept for the rest of the process.
 */
namespace ElteLix.SecurePullPrint.Core
{
    using System;
    using System.IO;

    public static class CoreConfiguration
    {
        /// <summary>
        /// Holds the locator's result after the first resolution, so later reads skip the locator.
        /// </summary>
        private static string _printScoutAppDataFolder;
        private static Func<string> _printScoutAppDataFolderLocator = DefaultPrintScoutAppDataFolderLocator;

        public static string PrintScoutAppDataFolder
        {
            get
            {
                // Until a value is held, each read asks the locator and throws if it yields null
                // or empty.
                return _printScoutAppDataFolder ?? GetPrintScoutAppDataFolder();
            }
        }

        public static string SpoolerServiceAppDataFolder
        {
            get
            {
                return Path.Combine(PrintScoutAppDataFolder, SpoolerServiceProductFolderName);
            }
        }

        public static string LogsFolder
        {
            get
            {
                return Path.Combine(PrintScoutAppDataFolder, "Logs");
            }
        }

        public static string SettingsCacheFolder
        {
            get
            {
                return Path.Combine(SpoolerServiceAppDataFolder, "SettingsCache");
            }
        }

        public static string SpoolerServiceProductFolderName
        {
            get
            {
                return "SpoolerService";
            }
        }

        /// <summary>
        /// Has no effect on PrintScoutAppDataFolder once a value has been kept.
        /// </summary>
        public static void InjectPrintScoutAppDataFolderLocator(Func<string> locator)
        {
            _printScoutAppDataFolderLocator = locator;
        }

        private static string GetPrintScoutAppDataFolder()
        {
            _printScoutAppDataFolder = _printScoutAppDataFolderLocator?.Invoke();
            if (string.IsNullOrEmpty(_printScoutAppDataFolder))
            {
                throw new InvalidOperationException("PrintScoutAppDataFolder is not initialized.");
            }

            return _printScoutAppDataFolder;
        }

        /// <summary>
        /// Only macOS has a built-in location, so other platforms throw until a locator is
        /// injected.
        /// </summary>
        private static string DefaultPrintScoutAppDataFolderLocator()
        {
            if (Utilities.MacOS)
            {
                return "/Library/Application Support/Evritro/PrintScout/AppData";
            }
            else
            {
                throw new InvalidOperationException("PrintScoutAppDataFolderLocator not injected.");
            }
        }
    }
}
