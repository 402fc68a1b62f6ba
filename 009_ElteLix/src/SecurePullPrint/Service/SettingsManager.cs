/*
 * Holds the customer settings fetched from the cloud gateway, with an encrypted copy on disk that
 * seeds the value at startup. The Settings getter refreshes lazily under a lock whenever the
 * instance is invalidated, which is the case at construction. A refresh stores the result as last
 * known good, writes the cache, logs the values and raises SettingsChanged with the new and
 * previous settings. A failed refresh is logged, keeps the old value and leaves the invalidated
 * flag set, so the next read tries again. Reading Settings before any successful fetch or cache
 * load throws InvalidOperationException.
 */
using System;
using System.IO;
using System.Text;
using ElteLix.SecurePullPrint.Core;
using Newtonsoft.Json;

namespace ElteLix.SecurePullPrint.Service
{
    public class SettingsManager : ISettingsManager
    {
        private readonly ICloudApiGateway _cloudApiGateway;
        
        /// <summary>
        /// True when the next Settings read must refresh. Only a successful RefreshSettings clears
        /// it.
        /// </summary>
        private bool _invalidated;
        /// <summary>
        /// Current settings, from the cache file at startup or from the latest successful fetch.
        /// Null until one of those succeeds.
        /// </summary>
        private CustomerSettings _lastKnownGood;
        
        /// <summary>
        /// Guards _invalidated, _lastKnownGood and the cache file. Monitor locks are re-entrant, so
        /// RefreshSettings can take this lock again while Invalidate or Settings already holds it.
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// A null or empty value turns off both reading and writing of the cache.
        /// </summary>
        private readonly string _settingsCacheFolder;
        private const string CacheFileName = "SecureReleaseSettings.cache";

        public SettingsManager(ICloudApiGateway cloudApiGateway, IFeatureFlagsProvider featureFlagsProvider, string settingsCacheFolder = null)
        {
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            FeatureFlagsProvider = featureFlagsProvider ?? throw new ArgumentNullException(nameof(featureFlagsProvider));
            _settingsCacheFolder = settingsCacheFolder;
            // Set so that the first Settings read fetches from the cloud even when the cache
            // supplied a value.
            _invalidated = true;
            // A cached value lets Settings answer reads even when the first cloud fetch fails.
            _lastKnownGood = LoadFromCacheNoThrow();

            // Reset LastKnownGood if data read from cache/backup is invalid/corrupted. No use to save that.
            if (_lastKnownGood?.SecureReleaseSettings == null && _lastKnownGood != null)
            {
                Logger.Log("[SettingsManager.ctor] Reset LastKnownGood - invalid or corrupted data loaded.");
                _lastKnownGood = null;
            }
            Logger.Log($"[SettingsManager.ctor] Constructed with settingsCacheFolder set to '{settingsCacheFolder}'. LastKnownGood loaded:{HasSettings}");
        }

        public event System.EventHandler<SettingsChangedEventArgs> SettingsChanged;

        /// <summary>
        /// Forces a check on the next usage of the customer settings.
        /// </summary>
        public void Invalidate(bool refreshNow)
        {
            Logger.Log($"[SettingsManager.Invalidate] Refresh settings");
            lock (_lockObj)
            {
                _invalidated = true;
                // With refreshNow false, only the flag is set and the fetch waits for the next
                // Settings read. With true, the fetch runs immediately while the lock is held.
                if (refreshNow)
                {
                    RefreshSettings();
                }
            }
        }

        /// <summary>
        /// Indicates that no settings have been retrieved yet. 
        /// Used to prevent caching LastKnownGood settings yet due to failure to refresh settings. 
        /// </summary>
        public bool HasSettings => _lastKnownGood != null;

        /// <summary>
        /// Returns current quasi-immutable settings.
        /// </summary>
        public CustomerSettings Settings
        {
            get
            {
                // The unlocked check lets reads skip the lock once settings are current. After a
                // failed refresh the flag stays set, so every later read takes the lock and
                // retries the fetch.
                if (_invalidated)
                {
                    lock (_lockObj)
                    {
                        //Double check, as lock might have taken a long time to acquire and already be done.
                        if (_invalidated)
                        {
                            RefreshSettings();
                        }
                    }
                }

                // Returned even when the refresh just failed, so callers get the older settings.
                // Throws only when no settings exist at all.
                return LastKnownGood;
            }
        }

        /// <summary>
        /// Settings as DownloadSettings, fail fast if null
        /// </summary>
        public CustomerSettings LastKnownGood => _lastKnownGood ?? throw new InvalidOperationException("LastKnownGood should not be null once service initialized.");

        /// <summary>
        /// Feature flags previously obtained from the settings manager and are now immutable.
        /// </summary>
        public IFeatureFlagsProvider FeatureFlagsProvider { get; }

        private void RefreshSettings()
        {
            try
            {
                Logger.Log("[SettingsManager.RefreshSettings] retrieving settings...");
                // Captured before the fetch so that SettingsChanged can report both old and new
                // values. It is null on the first successful fetch when no cache was loaded.
                var previousSettings = _lastKnownGood;
                var settings = _cloudApiGateway.GetCustomerSettings();

                // Exception.
                if (settings.SecureReleaseSettings == null)
                {
                    // Rejecting incomplete settings here means _lastKnownGood and the cache never
                    // receive a value without SecureReleaseSettings from a fetch.
                    throw new InvalidOperationException("null CustomerSettings.SecureReleaseSettings");
                }

                // Overrride JobStorageLocation if in Blueprint Serverless Copy mode
                if (ServiceLocator.Registry.IsBlueprintServerlessCopyMode)
                {
                    Logger.Log("[SettingsManager.RefreshSettings] Overriding JobStorage location to CloudMandatory for Blueprint Serverless Copy mode");
                    // Applied before storing and caching, so both the in-memory and the on-disk
                    // copies carry the CloudMandatory override.
                    settings.SecureReleaseSettings.JobStorageLocations = JobStorageLocations.CloudMandatory;
                }

                // Thread safety. 
                lock (_lockObj)
                {
                    // The invalidated flag is cleared only here, after the new value is in place.
                    _lastKnownGood = settings;
                    _invalidated = false;
                }

                // A failed cache write is logged inside SaveToCacheNoThrow and does not undo the
                // refresh.
                SaveToCacheNoThrow(settings);
                Dump(settings);

                if (!string.IsNullOrEmpty(ServiceLocator.Registry.CustomizedDomain))
                {
                    var secureReleaseSettings = settings.SecureReleaseSettings;
                    // Only logs an error when a customized domain is configured and either the
                    // provider is not AD authentication or email authentication is on. The
                    // settings are still applied.
                    if (secureReleaseSettings.AuthenticationProvider != AuthenticationProvider.AdAuthentication ||
                        secureReleaseSettings.EmailAuthenticationEnabled)
                    {
                        Logger.LogError("[SettingsManager.RefreshSettings] CustomizedDomain being used without AdAuthentication");
                    }
                }

                // Handlers run on the refreshing thread while the caller still holds _lockObj. Any
                // exception they throw is caught below, after the new settings are already stored.
                SettingsChanged?.Invoke(this, new SettingsChangedEventArgs(settings, previousSettings));
            }
            catch (Exception e)
            {
                Logger.LogError("[SettingsManager.RefreshSettings] Exception: {0}", e.Message);
                // Not raising exception as, this function is called within lock.
                // Raising Exception can cause other threads on the same lock to proceed and attempt this call which will lead to exception again.
                // This will continue till all the threads exited due to exception. We need to avoid.
            }
        }

        private CustomerSettings LoadFromCacheNoThrow()
        {
            try
            {
                if (string.IsNullOrEmpty(_settingsCacheFolder))
                    return null;

                if (!File.Exists(GetCacheFilePath()))
                    return null;

                byte[] encrypted;
                // The file is read under the same lock as the cache write, so reads and writes of
                // the file do not overlap.
                lock (_lockObj)
                {
                    encrypted = File.ReadAllBytes(GetCacheFilePath());
                }
                // The file holds UTF-8 JSON protected by SecurityUtil.Protect. Unreadable, corrupt
                // or unprotectable data goes to the catch and yields null.
                var jsonSettingsBytes = SecurityUtil.Unprotect(encrypted);
                var cachedSettings = JsonConvert.DeserializeObject<CustomerSettings>(Encoding.UTF8.GetString(jsonSettingsBytes));
                Logger.LogVerbose("[SettingsManager.LoadFromCacheNoThrow] Secure Release Settings loaded from cache.");
                return cachedSettings;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[SettingsManager.LoadFromCacheNoThrow] Discard cache due to an exception: {0}", ex.Message);
            }

            return null;
        }

        private void SaveToCacheNoThrow(CustomerSettings settings)
        {
            try
            {
                if (string.IsNullOrEmpty(_settingsCacheFolder))
                    return;

                var jsonSettings = JsonConvert.SerializeObject(settings);
                // Serialized as JSON, encoded as UTF-8 and protected before writing, which is the
                // reverse of LoadFromCacheNoThrow.
                var encrypted = SecurityUtil.Protect(Encoding.UTF8.GetBytes(jsonSettings));
                lock (_lockObj)
                {
                    Utilities.EnsureFolderExists(_settingsCacheFolder, dontThrow: false);
                    File.WriteAllBytes(GetCacheFilePath(), encrypted);
                }
                Logger.LogVerbose("[SettingsManager.SaveToCacheNoThrow] Secure Release Settings saved to cache.");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[SettingsManager.SaveToCacheNoThrow] Exception: {0}", ex.Message);
            }
        }

        private string GetCacheFilePath()
        {
            // Both callers return early when the folder is null or empty, so they do not reach
            // this guard.
            if (_settingsCacheFolder == null)
            {
                throw new InvalidOperationException("null _settingsCacheFolder. Should not reach here.");
            }

            return Path.Combine(_settingsCacheFolder, CacheFileName);
        }

        /// <summary>
        /// Logs each listed secure release setting, then every feature flag key and value, one line
        /// per value. Returns early when SecureReleaseSettings or the flag map is missing or empty.
        /// </summary>
        private void Dump(CustomerSettings customerSettings)
        {
            if (customerSettings.SecureReleaseSettings == null)
            {
                Logger.Log("[SettingsManager.Dump] customerSettings or customerSettings.SecureReleaseSettings is null, nothing to dump");
                return;
            }

            var sr = customerSettings.SecureReleaseSettings;
            Logger.Log("[SettingsManager.Dump] UserPortalUrl:{0}", customerSettings.UserPortalUrl);
            Logger.Log("[SettingsManager.Dump] MobileEnabled:{0}", customerSettings.MobileEnabled);
            Logger.Log("[SettingsManager.Dump] SR.ReleaseType:{0}", sr.ReleaseTypes);
            Logger.Log("[SettingsManager.Dump] SR.PinCodeEnabled:{0}", sr.PinCodeEnabled);
            Logger.Log("[SettingsManager.Dump] SR.ReleaseOptions:{0}", sr.ReleaseOptions);
            Logger.Log("[SettingsManager.Dump] SR.JobLifetime:{0}", sr.JobLifetime);
            Logger.Log("[SettingsManager.Dump] SR.JobStorageLocations:{0}", sr.JobStorageLocations);
            Logger.Log("[SettingsManager.Dump] SR.JobReleasePulseIntervalSeconds:{0}", sr.JobReleasePulseIntervalSeconds);
            Logger.Log("[SettingsManager.Dump] SR.AuthenticationProvider:{0}", sr.AuthenticationProvider);
            Logger.Log("[SettingsManager.Dump] SR.CardRegistrationDisabled:{0}", sr.CardRegistrationDisabled);
            Logger.Log("[SettingsManager.Dump] SR.JobDataEncryptionDisabled:{0}", sr.JobDataEncryptionDisabled);
            Logger.Log("[SettingsManager.Dump] SR.JobNameEncryptionDisabled:{0}", sr.JobNameEncryptionDisabled);
            Logger.Log("[SettingsManager.Dump] SR.CloudIppQueueCreationEnabled:{0}", sr.CloudIppQueueCreationEnabled);
            Logger.Log("[SettingsManager.Dump] SR.SecurePrintFailoverAllowed:{0}", sr.SecurePrintFailoverAllowed);
            Logger.Log("[SettingsManager.Dump] SR.EmailAuthenticationEnabled:{0}", sr.EmailAuthenticationEnabled);
            Logger.Log("[SettingsManager.Dump] SR.DelegatePrintEnabled:{0}", sr.DelegatePrintEnabled);
            Logger.Log("[SettingsManager.Dump] SR.BillingAccountEnabled:{0}", sr.BillingAccountEnabled);
            Logger.Log("[SettingsManager.Dump] SR.DirectPrintCloudEnabled:{0}", sr.DirectPrintCloudEnabled);

            if (customerSettings.FeatureFlags == null || customerSettings.FeatureFlags.Count == 0)
            {
                Logger.Log("[SettingsManager.Dump] Feature Flags is empty or missing, nothing to dump");
                return;
            }

            foreach (var p in customerSettings.FeatureFlags)
            {
                Logger.Log("[SettingsManager.Dump] FF.{0}:{1}", p.Key, p.Value);
            }
        }

    }
}
