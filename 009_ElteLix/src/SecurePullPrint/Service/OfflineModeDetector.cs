/*
 * Decides whether the service should run in offline failover mode by asking a cloud health
 * service, and caches the answer for a configurable number of seconds. DetectOfflineMode and the
 * InOfflineMode getter both lead to CheckOfflineHealth, which runs at most one background check at
 * a time through a shared pending task guarded by a lock. ReportIssue and network-change events
 * reset the last-check timestamp to DateTime.MinValue, which makes the next call query again. A
 * cloud exception counts as offline, and failover disabled in settings forces online.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.RetryHelper;
using ElteLix.SecurePullPrint.Service.Communication;
using ElteLix.SecurePullPrint.Service.LocalNetworkInfoProvider;

namespace ElteLix.SecurePullPrint.Service
{
    class OfflineModeDetector : IOfflineModeDetector
    {
        private readonly int _checkCacheTimeoutSecs;

        private readonly ICloudHealthService _cloudHealthService;
        private readonly ISettingsManager _settingsManager;

        private readonly object _lockObj = new object();
        
        /// <summary>
        /// DateTime.MinValue means no check has completed or the cache was marked dirty, and both
        /// InOfflineMode and DetectOfflineMode treat it as stale.
        /// </summary>
        private DateTime _lastCheckTime = DateTime.MinValue;
        private bool _inOfflineMode = false;
        /// <summary>
        /// Non-null while a background check runs; callers that arrive meanwhile reuse this task
        /// instead of starting another.
        /// </summary>
        private Task _pendingDetectionTask = null;

        public OfflineModeDetector(
            Uri cloudHealthApiUri,
            ISettingsManager settingsManager,
            ISecurePullPrintIdentity sppIdentity,
            IWebProxyProvider webProxyProvider,
            ILocalNetworkInfoProvider localNetworkInfoProvider)
        {
            cloudHealthApiUri = cloudHealthApiUri ?? throw new ArgumentNullException(nameof(cloudHealthApiUri));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));

            _checkCacheTimeoutSecs = ServiceLocator.Registry.OfflineModeCacheTimeoutOverrideSecs;
            // A zero override means none is configured, so the 120-second default applies.
            if (_checkCacheTimeoutSecs == 0)
            {
                _checkCacheTimeoutSecs = 120;
            }
            
            Logger.Log($"[{nameof(OfflineModeDetector)}.ctor] Cache timeout: {_checkCacheTimeoutSecs} seconds");


            var channelManager = new ChannelManager<ICloudHealthService>(cloudHealthApiUri, sppIdentity, webProxyProvider, !Settings.EnforceCertificateValidation);
            _cloudHealthService = channelManager.GetChannel();

            // Removing before adding keeps the handler from being attached twice to the same
            // provider.
            localNetworkInfoProvider.NetworkChanged -= OnNetworkChange;
            localNetworkInfoProvider.NetworkChanged += OnNetworkChange;

            Logger.Log($"[{nameof(OfflineModeDetector)}.ctor] Constructed. Service Uri:{cloudHealthApiUri}");
        }

        public bool InOfflineMode
        {
            // Check at least once
            get
            {
                // A read after the cache is cleared starts a check without waiting for it, so this
                // read can still return the previous value, initially false.
                if (_lastCheckTime == DateTime.MinValue)
                {
                    CheckOfflineHealth(true);
                }

                return _inOfflineMode;
            }
        }


        public bool DetectOfflineMode(bool nowait = false)
        {
            // With a 120 s timeout, a check that finished at time t is reused for every call until
            // t + 120 s.
            if (DateTime.Now > _lastCheckTime.AddSeconds(_checkCacheTimeoutSecs))
            {
                CheckOfflineHealth(nowait);
            }

            return _inOfflineMode;
        }


        public void ReportIssue()
        {
            // Marks the cache dirty only when online and no check is running; while offline,
            // staleness comes from the timeout and network changes instead.
            if (_pendingDetectionTask == null && !_inOfflineMode)
            {
                _lastCheckTime = DateTime.MinValue;
                Logger.LogVerbose($"[{nameof(OfflineModeDetector)}.{nameof(ReportIssue)}] Mark dirty.");
            }
        }

        private void CheckOfflineHealth(bool nowait = false)
        {
            // If SecurePrintFailoverAllowed disabled in local settings,
            // set detection result to false.
            if (!_settingsManager.HasSettings)
            {
                // Without settings neither the state nor the timestamp changes, so the next caller
                // tries again.
                return;
            }

            if (_settingsManager.LastKnownGood.SecureReleaseSettings?.SecurePrintFailoverAllowed != true)
            {
                // Disabled failover forces online and stamps the time, so this result is cached
                // like a real check.
                _inOfflineMode = false;
                _lastCheckTime = DateTime.Now;
                return;
            }

            Task checkTask;

            lock (_lockObj)
            {
                // The lock makes concurrent callers share one task, and the task clears the field
                // under the same lock so a later stale check can start a new one.
                checkTask = _pendingDetectionTask ?? (_pendingDetectionTask = Task.Run(() =>
                {
                    _inOfflineMode = CheckOfflineNoThrow();
                    _lastCheckTime = DateTime.Now;

                    lock (_lockObj)
                    {
                        _pendingDetectionTask = null;
                    }
                }));
            }

            if (nowait)
            {
                return;
            }

            // If the previous state was offline, callers wait at most 2 seconds and keep the
            // offline answer when the check is slower; if it was online, they wait until the check
            // finishes.
            var waitMs = _inOfflineMode ? 2000 : Timeout.Infinite;

            if (!checkTask.Wait(waitMs))
            {
                Logger.LogVerbose($"[{nameof(OfflineModeDetector)}.{nameof(CheckOfflineHealth)}] " +
                    $"Detection task did not finish in {waitMs}ms while previous state was offline. Assume offline.");
            }
        }

        private void OnNetworkChange(object sender, EventArgs e)
        {
            Logger.LogVerbose($"[{nameof(OfflineModeDetector)}.{nameof(OnNetworkChange)}] Network change detected.");

            // Only an offline result is invalidated on a network change, so returning connectivity
            // is noticed without waiting for the cache timeout.
            if (_inOfflineMode)
            {
                _lastCheckTime = DateTime.MinValue;
                Logger.LogVerbose($"[{nameof(OfflineModeDetector)}.{nameof(OnNetworkChange)}] Marked Cache timeout dirty due to network change and offline mode.");
            }
        }

        private bool CheckOfflineNoThrow()
        {
            try
            {
                Logger.Log($"[{nameof(OfflineModeDetector)}.{nameof(CheckOfflineNoThrow)}] Checking with cloud health service...");
                // Wraps the cloud call in RetryHelper.ExecuteWithRetry with 1 and a 250 ms delay;
                // the boolean it returns becomes the offline flag.
                var offlineModeStatus = RetryHelper.ExecuteWithRetry(_cloudHealthService.GetUseSecurePrintFailover, 1, TimeSpan.FromMilliseconds(250));

                Logger.Log($"[{nameof(OfflineModeDetector)}.{nameof(CheckOfflineNoThrow)}] Cloud returned failover mode:{offlineModeStatus}");

                return offlineModeStatus;
            }
            catch (Exception ex)
            {
                Logger.LogError($"[{nameof(OfflineModeDetector)}.{nameof(CheckOfflineNoThrow)}] Offline mode detected due to exception: {ex.Message}");
                // Any failure reaching the cloud is treated as offline.
                return true;
            }
        }
    }
}
