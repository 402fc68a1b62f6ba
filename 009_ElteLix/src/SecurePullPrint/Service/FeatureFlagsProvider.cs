/*
 * Reads three feature flags from a protected JSON settings cache file that other processes share,
 * and derives two more from the registry. Every flag getter first tries a reload, which parses the
 * file again only when its last-write time differs from the one seen last. Reload errors are
 * logged and swallowed, so callers keep the previous flags. LoadLatest wraps the same reload in a
 * timed retry loop for callers that must wait for the first successful load.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using ElteLix.SecurePullPrint.Service.Utils;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ElteLix.SecurePullPrint.Service
{

    /// <summary>
    /// Handles the central settings shared by SpoolerService and the config ui
    /// </summary>
    /// <inheritdoc />
    internal class FeatureFlagsProvider : IFeatureFlagsProvider
    {
        public const string SettingsCacheFilename = "Settings.cache";

        private readonly string _beaconSettingCacheFile;
        private readonly IRegistry _registry;

        /// <summary>
        /// Last-write time of the cache file as of the last parse attempt; a different value is
        /// what triggers a new parse.
        /// </summary>
        private DateTime _cacheLastModified;
        private bool _securePullPrintEnabled, _policyPrintEnabled, _directPrintEnabled, _wfhModeEnabled, _blueprintServerlessMode;
        /// <summary>
        /// Guards the timestamp check and the three file-backed flags against concurrent getters.
        /// </summary>
        private readonly object _lockObj = new object();

        public FeatureFlagsProvider(string beaconSettingFolder, IRegistry registry)
        {
            if (string.IsNullOrEmpty(beaconSettingFolder))
            {
                throw new ArgumentNullException(nameof(beaconSettingFolder));
            }

            this._beaconSettingCacheFile = Path.Combine(beaconSettingFolder, SettingsCacheFilename);
            this._registry = registry ?? throw new ArgumentNullException(nameof(registry));
            Logger.Log($"[{nameof(FeatureFlagsProvider)}.ctor] Constructed with cache file '{_beaconSettingCacheFile}'.");
            // Loads once up front; a missing or unreadable file does not fail construction, it
            // only leaves Loaded false.
            LoadLatestNoThrow();
        }

        /// <summary>
        /// Becomes true after the first successful parse and is never set back to false.
        /// </summary>
        public bool Loaded { get; private set; }

        public bool SecurePullPrintEnabled
        {
            get
            {
                LoadLatestNoThrow();
                return _securePullPrintEnabled;
            }
        }

        public bool DirectPrintEnabled
        {
            get
            {
                LoadLatestNoThrow();
                return _directPrintEnabled;
            }
        }
        public bool PolicyPrintEnabled
        {
            get
            {
                LoadLatestNoThrow();
                return _policyPrintEnabled;
            }
        }

        public bool WfhModeEnabled
        {
            get
            {
                LoadLatestNoThrow();
                return _wfhModeEnabled;
            }
        }

        public bool BlueprintServerlessMode
        {
            get
            {
                LoadLatestNoThrow();
                return _blueprintServerlessMode;
            }
        }

        private bool LoadLatestNoThrow()
        {
            try
            {
                LoadLatestInternal();
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"[{nameof(FeatureFlagsProvider)}.{nameof(FeatureFlagsProvider.LoadLatestNoThrow)}] Will use existing feature flags.");
                LogFlags();
            }

            // Reports whether any parse has ever succeeded, not whether this attempt did.
            return Loaded;
        }

        public bool LoadLatest(TimeSpan timeout, CancellationToken ct = default, int retryInterval = 1000)
        {
            // The deadline is in UTC; a 5 second timeout with the default 1000 ms interval gives
            // about five attempts.
            var retryLimit = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < retryLimit && !ct.IsCancellationRequested)
            {
                if (LoadLatestNoThrow())
                    return true;

                // Thread.Sleep is not woken by the token, so cancellation is noticed only after
                // the current interval ends.
                Thread.Sleep(retryInterval);
                Logger.Log($"[{nameof(FeatureFlagsProvider)}.{nameof(LoadLatest)}] Retrying FeatureFlag settings ...");
            }

            //timeout
            return Loaded;
        }

        /// <summary>
        /// This allows SpoolerService and config ui apps to share and synchronize global settings, set from MPS
        /// </summary>
        private void LoadLatestInternal()
        {
            bool hasChanged = false;
            var beaconSettingCacheModifiedDatetime = File.GetLastWriteTimeUtc(_beaconSettingCacheFile);
            lock (_lockObj)
            {
                // File.GetLastWriteTimeUtc reports the file-time zero date for a missing file, so
                // this branch means no cache file exists, and the flags keep their earlier values.
                if (beaconSettingCacheModifiedDatetime == DateTime.FromFileTimeUtc(0))
                {
                    Logger.Log($"[{nameof(FeatureFlagsProvider)}.{nameof(FeatureFlagsProvider.LoadLatestInternal)}] " +
                        $"Warning: Beacon settings cache not found '{_beaconSettingCacheFile}'");
                }
                else if (beaconSettingCacheModifiedDatetime != _cacheLastModified)
                {
                    // The timestamp is stored before the file is read, so if decryption or parsing
                    // throws, the same file is not tried again until its write time changes.
                    _cacheLastModified = beaconSettingCacheModifiedDatetime;
                    var dataBytes = File.ReadAllBytes(_beaconSettingCacheFile);
                    // The raw bytes go through SecurityUtil.Unprotect before UTF-8 decoding.
                    var unprotectedbytes = SecurityUtil.Unprotect(dataBytes);
                    var filedata = Encoding.UTF8.GetString(unprotectedbytes);
                    var obj = JsonConvert.DeserializeObject<JObject>(filedata) ??
                              throw new InvalidOperationException("null beacon settings cache");

                    // A missing section yields false; for example, a cache with no DirectPrint
                    // object turns direct printing off.
                    _securePullPrintEnabled = obj["SecurePullPrint"]?.Value<bool>("Enabled") ?? false;
                    _directPrintEnabled = obj["DirectPrint"]?.Value<bool>("Enabled") ?? false;
                    _policyPrintEnabled = obj["PolicyPrint"]?.Value<bool>("Enabled") ?? false;
                    Loaded = true;
                    hasChanged = true;
                }
            }
            // Recomputed on every call and outside the lock, so registry changes show up even when
            // the file is unchanged; work-from-home mode also needs direct printing enabled.
            _wfhModeEnabled = _directPrintEnabled && _registry.WfhModeEnabled;
            _blueprintServerlessMode = _registry.IsBlueprintServerlessMode;
            
            // The flags are logged only after a fresh parse, not on every getter call.
            if (hasChanged)
            {
                LogFlags();
            }
        }

        private void LogFlags()
        {
            Logger.Log(
                $"[{nameof(FeatureFlagsProvider)}.{nameof(LogFlags)}] " +
                $"{nameof(SecurePullPrintEnabled)}:{_securePullPrintEnabled}, " +
                $"{nameof(DirectPrintEnabled)}:{_directPrintEnabled}, " +
                $"{nameof(PolicyPrintEnabled)}:{_policyPrintEnabled}, " +
                $"{nameof(WfhModeEnabled)}:{_wfhModeEnabled}, " +
                $"{nameof(BlueprintServerlessMode)}:{_blueprintServerlessMode}")
                ;
        }
    }
}
