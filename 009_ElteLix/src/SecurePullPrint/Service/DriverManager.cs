/*
 * Manages printer driver packages and their configurations for the print service, keeping a copy
 * of the cloud driver catalogue and a local folder of downloaded files. Cloud lookups go through a
 * dictionary keyed by driver id; it is filled on first use, replaced whenever a refresh is
 * requested, and set to null after any upload so the next lookup fetches again. Download methods
 * reuse a file already in the persist folder when its SHA-256 checksum matches, otherwise they
 * fetch it from the cloud gateway and check it again. Upload methods compute the checksum, write
 * it onto the caller's objects and stream the file to the gateway. Whether V4 drivers are
 * included, both locally and in the cloud query, follows a feature flag from the last known good
 * settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Interfaces;
using ElteLix.SecurePullPrint.Service.OsSpecific;

namespace ElteLix.SecurePullPrint.Service
{
    internal class DriverManager : IDriverManager
    {
        private readonly IPrinters _printersSupport;
        private readonly ISettingsManager _settingsManager;
        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly string _persistFolderPath;
        /// <summary>
        /// Null means the catalogue has not been loaded or was invalidated by an upload. Refreshes
        /// assign a new dictionary instead of changing the existing one, so a caller enumerating an
        /// older copy is unaffected.
        /// </summary>
        private ConcurrentDictionary<Guid, DriverInfo> _cloudDriverCache;

        public DriverManager(string persistFolderPath, ICloudApiGateway cloudApiGateway,
            ISettingsManager settingsManager, IPrinters printersSupport)
        {
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            _printersSupport = printersSupport ?? throw new ArgumentNullException(nameof(printersSupport));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));

            if (string.IsNullOrEmpty(persistFolderPath))
            {
                throw new ArgumentException("[DriverManager] persistFolderPath is null or empty");
            }

            _persistFolderPath = persistFolderPath;

            // Creates the folder and any missing parents; this does nothing if the folder already
            // exists. Every download path below depends on the folder being there.
            Directory.CreateDirectory(_persistFolderPath);
            Logger.Log($"[DriverManager.ctor] Constructed with persist folder '{_persistFolderPath}'");
        }

        public IEnumerable<DriverInfo> ListCloudDriverInfo()
        {
            if (_cloudDriverCache == null)
            {
                _cloudDriverCache = ListDriverInfoFromCloud();
            }
            // Returns a snapshot array, so later cache replacements don't change what the caller
            // holds.
            return _cloudDriverCache.Values.ToArray();
        }

        public IEnumerable<DriverInfo> ListLocalDriverInfo()
        {
            if (IsV4Enabled())
            {
                return _printersSupport.ListPrintDrivers();
            }
            else
            {
                // With V4 disabled, only drivers whose Type is exactly "V3" are returned, so
                // drivers of any other type are hidden.
                return _printersSupport.ListPrintDrivers().Where(x => x.Type == "V3");
            }
        }

        public bool IsV4Enabled()
        {
            // Missing flags mean V4 is off, but a flag set without this key means V4 is on.
            if(_settingsManager.LastKnownGood.FeatureFlags== null)
            {
                return false;
            }
            // Examples: no entry gives true, "TRUE" or "true" gives true, and "false", "1" or an
            // empty value gives false.
            return !_settingsManager.LastKnownGood.FeatureFlags.TryGetValue("direct-print-manufacturer-v4-printer-drivers-enabled", out var value) ||
                value.ToLowerInvariant() == "true";
        }

        public DriverInfo GetCloudDriverInfo(Guid? nullableDriverId, bool refresh = false)
        {
            // A null id returns null straight away, without loading the cache.
            if (!nullableDriverId.HasValue) return null;
            Guid driverId = nullableDriverId.GetValueOrDefault();
            if (_cloudDriverCache == null || refresh)
            {
                _cloudDriverCache = ListDriverInfoFromCloud();
            }
            if (!_cloudDriverCache.TryGetValue(driverId, out var value)) return null;

            return value;
        }

        public DriverInfo GetLocalDriverInfo(Guid? nullableDriverId)
        {
            // Driver ids are Guids, so a null id never matches and the result is null. Each call
            // lists local drivers again and nothing is cached.
            return ListLocalDriverInfo().FirstOrDefault(d => d.Id == nullableDriverId);
        }

        public void RefreshDriverInfoCache()
        {
            _cloudDriverCache = ListDriverInfoFromCloud();
        }

        public string EnsureDriverDownloaded(DriverInfo driver, IOperationContext context = null)
        {
            // The file is "<driverId>.zip" in the persist folder, so each driver id maps to a
            // single cached file.
            string driverFileName = GetDriverFileName(driver.Id);
            bool driverFileExists = File.Exists(driverFileName);
            if (driverFileExists)
            {
                // ValidateChecksum returns null when no expected checksum is supplied. Only a true
                // result reuses the file, so a cached file with no checksum is deleted and
                // downloaded again.
                bool? downloadedSuccessfully = ValidateChecksum(driver.ChecksumSHA256, driverFileName);
                if (downloadedSuccessfully == true)
                {
                    Logger.Log($"[DriverManager.EnsureDriverDownloaded] Use cached driver.");
                    return driverFileName;
                }

                Logger.LogError(
                    $"[DriverManager.EnsureDriverDownloaded] Checksum validation failed for driver {driver.Id}. Will delete file.");
                File.Delete(driverFileName);
            }

            Logger.Log($"[DriverManager.EnsureDriverDownloaded] Downloading driver {driver.Name}...");
            context?.Progress($"Downloading driver {driver.Name}...", false);

            // File.Create overwrites any existing file. The gateway stream is copied fully before
            // the checksum is checked.
            using (var driverFile = File.Create(driverFileName))
            {
                _cloudApiGateway.DownloadDriver(driver.Id).CopyTo(driverFile);
            }

            // Only an explicit mismatch counts as a failure here. A download with no expected
            // checksum (null) is kept and returned.
            if (ValidateChecksum(driver.ChecksumSHA256, driverFileName) == false)
            {
                Logger.LogError(
                    $"[DriverManager.EnsureDriverDownloaded] Checksum validation failed for downloaded driver {driver.Id}. Will delete file.");
                File.Delete(driverFileName);
                throw new OperationManager.OperationException("Driver download failed. Checksum validation failed.");
            }

            Logger.Log($"[DriverManager.EnsureDriverDownloaded] Driver downloaded.");
            context?.Progress("Driver downloaded.", true);

            return driverFileName;
        }

        public string EnsureDriverConfigDownloaded(DriverInfo driverInfo, DriverConfig config,
            IOperationContext context = null)
        {
            // A null configuration is valid input and gives a null path rather than an exception.
            if (config == null)
            {
                Logger.Log($"[DriverManager.EnsureDriverConfigDownloaded] driverConfig is null, returning null.");
                return null;
            }

            Guid driverId = driverInfo.Id;

            // The file is named "<driverId>#<configId>.configuration", so each configuration of a
            // driver is cached separately.
            string driverConfigFileName = GetDriverConfigFileName(driverId, config.Id);
            bool driverConfigFileExists = File.Exists(driverConfigFileName);
            if (driverConfigFileExists)
            {
                // As with drivers, a missing expected checksum makes the cached file count as
                // invalid, so it is deleted and fetched again.
                bool? downloadedSuccessfully = ValidateChecksum(config.ChecksumSHA256, driverConfigFileName);
                if (downloadedSuccessfully == true)
                {
                    Logger.Log($"[DriverManager.EnsureDriverConfigDownloaded] Use cached configuration '{config.Name}'.");
                    return driverConfigFileName;
                }

                Logger.LogError(
                    $"[DriverManager.EnsureDriverConfigDownloaded] Checksum validation failed for configuration {config.Id}. Will delete file.");
                File.Delete(driverConfigFileName);
            }

            Logger.Log($"[DriverManager.EnsureDriverConfigDownloaded] Downloading configuration {config.Name}...");
            context?.Progress($"Downloading configuration {config.Name}...", false);

            using (var driverConfigFile = File.Create(driverConfigFileName))
            {
                _cloudApiGateway.DownloadDriverConfiguration(driverId, config.Id).CopyTo(driverConfigFile);
            }

            // A null result, meaning no expected checksum was supplied, is accepted. Only a real
            // mismatch deletes the file and throws.
            if (ValidateChecksum(config.ChecksumSHA256, driverConfigFileName) == false)
            {
                Logger.LogError(
                    $"[DriverManager.EnsureDriverConfigDownloaded] Checksum validation failed for downloaded configuration {config.Id}. Will delete file.");
                File.Delete(driverConfigFileName);
                throw new OperationManager.OperationException("Configuration download failed. Checksum validation failed.");
            }

            Logger.Log($"[DriverManager.EnsureDriverConfigDownloaded] Configuration downloaded.");
            context?.Progress("Configuration downloaded.", true);

            return driverConfigFileName;
        }

        public void UploadDriver(string driverFile, DriverInfo driver, string driverUploadToken,
            IOperationContext context = null)
        {
            if (!File.Exists(driverFile))
            {
                Logger.Log($"[DriverManager.UploadDriver] Driver upload failed Driver File doesn't exist.");
                throw new OperationManager.OperationException("Driver upload failed. Driver File doesn't exist.");
            }

            // Forces a fresh cloud listing before the check, so an upload by someone else since
            // the last load is seen and no duplicate is sent.
            if (GetCloudDriverInfo(driver.Id, refresh: true) != null)
            {
                Logger.Log($"[DriverManager.UploadDriver] Driver upload not needed. Driver already exists in cloud.");
                context?.Progress("Driver upload not needed. Driver already exists in cloud.", false);
                return;
            }

            Logger.Log($"[DriverManager.UploadDriver] Uploading driver");
            context?.Progress("Uploading driver", false);

            // Writes the computed checksum onto the caller's DriverInfo, which is then sent with
            // the upload.
            driver.ChecksumSHA256 = CreateChecksum(driverFile);

            using (FileStream driverFileStream = File.OpenRead(driverFile))
            {
                UploadDriverAllowDuplicate(driver, driverUploadToken, driverFileStream);
            }

            Logger.Log($"[DriverManager.UploadDriver] Driver uploaded.");
            context?.Progress("Driver uploaded.", true);

            // Drops the cache so the next lookup includes the newly uploaded driver.
            _cloudDriverCache = null;
        }

        public void UploadDriverConfig(string configFile, DriverInfo driver, string cloudPrintDriversToken, IOperationContext context = null)
        {
            if (!File.Exists(configFile))
            {
                Logger.Log($"[DriverManager.UploadDriverConfig] Configuration upload failed Configuration File doesn't exist.");
                throw new OperationManager.OperationException("Configuration upload failed Configuration File doesn't exist.");
            }

            Logger.Log($"[DriverManager.UploadDriverConfig] Uploading configuration");
            context?.Progress("Uploading configuration", false);

            // Only the first configuration of the driver is handled. First() throws if
            // Configurations is empty, and the computed checksum is written back onto that
            // configuration object.
            driver.Configurations.First().ChecksumSHA256 = CreateChecksum(configFile);

            using (FileStream driverFileStream = File.OpenRead(configFile))
            {
                _cloudApiGateway.UploadDriverConfiguration(driver.Id, driver.Configurations.First().Id, driver.Configurations.First().Name, driver.Configurations.First().Description, driver.Configurations.First().ChecksumSHA256, cloudPrintDriversToken, driverFileStream);
            }

            Logger.Log($"[DriverManager.UploadDriverConfig] Configuration uploaded.");
            context?.Progress("Configuration uploaded.", true);

            // Drops the cache so the next lookup reflects the new configuration.
            _cloudDriverCache = null;
        }

        private void UploadDriverAllowDuplicate(DriverInfo driver, string cloudPrintDriversToken, Stream stream)
        {
            try
            {
                _cloudApiGateway.UploadDriver(driver.Id, driver.Name, driver.Version, driver.Manufacturer, driver.Description,
                    driver.ChecksumSHA256, cloudPrintDriversToken, driver.Type, stream);
            }
            catch (MpsWebException ex) when (ex.Message.StartsWith("Driver already exists"))
            {
                Logger.Log($"[DriverManager.UploadDriverAllowDuplicate] Driver already exists. {driver}");
            }
        }

        /// <summary>
        /// Three-valued result: true means the hashes match, false means they differ, and null
        /// means no expected checksum was given, so the result is inconclusive.
        /// </summary>
        private static bool? ValidateChecksum(string checksumSha256, string driverFile)
        {
            if (string.IsNullOrEmpty(checksumSha256))
            {
                Logger.Log($"[DriverManager.ValidateChecksum] Return inconclusive since checksum not provided");
                return null;
            }

            string calculatedChecksumSha256 = CreateChecksum(driverFile);
            // Ordinal, case-sensitive comparison, so the expected value must be the exact Base64
            // text produced by CreateChecksum.
            if (checksumSha256 == calculatedChecksumSha256)
            {
                return true;
            }

            Logger.Log($"[DriverManager.ValidateChecksum] No match - checksum:{checksumSha256}, calculated:{calculatedChecksumSha256}, file:{driverFile}");
            return false;
        }

        private static string CreateChecksum(string file)
        {
            using (var sha256 = SHA256.Create())
            {
                using (FileStream driverFileStream = File.OpenRead(file))
                {
                    // The hash is 32 bytes, which gives a 44-character Base64 string ending in
                    // "=".
                    return Convert.ToBase64String(sha256.ComputeHash(driverFileStream));
                }
            }
        }

        private ConcurrentDictionary<Guid, DriverInfo> ListDriverInfoFromCloud()
        {
            // The V4 flag is passed to the gateway so the cloud list is filtered the same way as
            // the local one.
            DriverInfo[] cloudDrivers = _cloudApiGateway.ListDriverInfo(IsV4Enabled());
            var cloudDictionary = new ConcurrentDictionary<Guid, DriverInfo>();
            foreach (var cloudDriver in cloudDrivers)
            {
                // Uses indexer assignment, so if the cloud returns two entries with the same id,
                // the later one replaces the earlier without an error.
                cloudDictionary[cloudDriver.Id] = cloudDriver;
            }
            Logger.Log($"[DriverManager.ListDriverInfoFromCloud] Got {cloudDictionary.Count} drivers.");
            return cloudDictionary;
        }

        public string GetDriverFileName(Guid driverId)
        {
            return Path.Combine(_persistFolderPath, $"{driverId}.zip");
        }

        public string GetDriverConfigFileName(Guid driverId, Guid configurationId)
        {
            // Guids use their default hyphenated format, and the '#' separates the driver id from
            // the configuration id.
            return Path.Combine(_persistFolderPath, $"{driverId}#{configurationId}.configuration");
        }
    }
}
