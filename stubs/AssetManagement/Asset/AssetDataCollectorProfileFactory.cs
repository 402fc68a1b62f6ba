// Stand-in for the maker's ElteLix.AssetManagement library: hands out collection profiles and
// keeps the downloaded profile-rules package (with its version) under
// AssetManagementConfiguration.ApplicationDataDirectory/Profiles.
using System;
using System.IO;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Asset
{
    public class AssetDataCollectorProfileFactory
    {
        private const string PackageFileName = "DeviceCollectionRules.zip";
        private const string VersionFileName = "version.txt";

        private readonly object syncRoot = new object();
        private string loadedFrom;
        private Version loadedVersion;

        private AssetDataCollectorProfileFactory()
        {
        }

        public static AssetDataCollectorProfileFactory Factory { get; } = new AssetDataCollectorProfileFactory();

        /// <summary>
        /// The version of the saved profile rules, or null when none are saved (or no data folder is set).
        /// Read once per data folder; a save with reload updates it.
        /// </summary>
        public Version LoadedProfilesVersion
        {
            get
            {
                lock (syncRoot)
                {
                    var folder = ProfilesFolder;
                    if (!string.Equals(folder, loadedFrom, StringComparison.Ordinal))
                    {
                        loadedVersion = ReadSavedVersion(folder);
                        loadedFrom = folder;
                    }
                    return loadedVersion;
                }
            }
        }

        public AssetDataCollectorProfile Profile(string name)
        {
            return new AssetDataCollectorProfile(name);
        }

        /// <summary>
        /// Copies the package into the profiles folder and records its version; with reload the
        /// new version is the loaded one at once, otherwise from the next start.
        /// </summary>
        public void SaveDistributionPackage(string packageFileName, Version version, bool reload)
        {
            var folder = ProfilesFolder;
            if (folder == null)
            {
                throw new InvalidOperationException("AssetManagementConfiguration.ApplicationDataDirectory is not set.");
            }

            lock (syncRoot)
            {
                Directory.CreateDirectory(folder);
                File.Copy(packageFileName, Path.Combine(folder, PackageFileName), true);
                File.WriteAllText(Path.Combine(folder, VersionFileName), version.ToString());
                Logger.Log("[AssetDataCollectorProfileFactory.SaveDistributionPackage] Saved profile rules version '{0}' to '{1}'.", version, folder);

                if (reload)
                {
                    loadedVersion = version;
                    loadedFrom = folder;
                }
            }
        }

        private static string ProfilesFolder
        {
            get
            {
                var root = AssetManagementConfiguration.ApplicationDataDirectory;
                return string.IsNullOrEmpty(root) ? null : Path.Combine(root, "Profiles");
            }
        }

        private static Version ReadSavedVersion(string folder)
        {
            if (folder == null)
            {
                return null;
            }

            var versionFile = Path.Combine(folder, VersionFileName);
            Version version;
            return File.Exists(versionFile) && Version.TryParse(File.ReadAllText(versionFile).Trim(), out version) ? version : null;
        }
    }
}
