/*
 * Tracks in-flight job releases and raises a pulse event at intervals listing the releases that
 * are due. StartMonitoring adds a release with its first pulse one interval ahead and lazily
 * starts a single background loop. UpdateJobRelease records which job is in progress, and
 * StopMonitoring drops the release. The loop wakes once per interval, and CheckPulse picks the due
 * entries, pushes their next time forward and raises the event on a separate task. Entries are
 * immutable and replaced through compare-and-swap updates; the loop ends itself once no releases
 * remain, clearing the task field under a shared lock.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;

namespace ElteLix.SecurePullPrint.Service
{
    public class JobReleaseMonitor : IJobReleaseMonitor
    {
        private readonly ISettingsManager _settingsManager;
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Keyed by release id. Values are replaced whole and never mutated, so TryUpdate's
        /// comparison against the previously read instance detects concurrent changes.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, MonitoredRelease> _monitoredReleases = new ConcurrentDictionary<Guid, MonitoredRelease>();
        /// <summary>
        /// Guards both starting the loop and its decision to exit. A release added while the loop
        /// is finishing either keeps the loop alive or finds the field null and starts a new one.
        /// </summary>
        private readonly object _pulseTaskLock = new object();
        private volatile Task _pulseTask;

        public JobReleaseMonitor(ISettingsManager settingsManager, Func<DateTime> utcNow = null)
        {
            _settingsManager = settingsManager;
            // The clock can be injected; without one, DateTime.UtcNow is used.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public bool Enabled { get; set; }
        public bool PulseTaskIsRunning { get { lock (_pulseTaskLock) { return _pulseTask != null; } } }
        public event EventHandler<JobReleasePulseEventArgs> JobReleasePulseRaised;

        /// <summary>
        /// Read from the last known good settings on every use, so a setting change takes effect on
        /// the next wait. Values below 1 are raised to 1 second, so a setting of 0 gives a
        /// one-second interval.
        /// </summary>
        private TimeSpan JobReleasePulseInterval
        {
            get { return TimeSpan.FromSeconds(Math.Max(1, _settingsManager.LastKnownGood.SecureReleaseSettings.JobReleasePulseIntervalSeconds)); }
        }

        public void StartMonitoring(Guid jobReleaseId)
        {
            if (!Enabled)
            {
                Logger.LogVerbose("[JobReleaseMonitor.StartMonitoring] Job Monitoring not enabled");
                return;
            }

            // An empty id marks a direct release, which is never tracked.
            if (jobReleaseId == Guid.Empty)
            {
                Logger.LogVerbose("[JobReleaseMonitor.StartMonitoring] Direct release detected by jobReleaseId, skip monitoring");
                return;
            }

            Logger.LogVerbose($"[JobReleaseMonitor.StartMonitoring] Starting monitoring of job release {jobReleaseId}");
            lock (_pulseTaskLock)
            {
                // TryAdd leaves an id that is already monitored, and its schedule, untouched. The
                // first pulse is due one interval from now: a 5-second interval started at
                // 10:00:00 gives 10:00:05.
                _monitoredReleases.TryAdd(jobReleaseId, new MonitoredRelease(jobReleaseId, _utcNow() + JobReleasePulseInterval));
                _pulseTask = _pulseTask ?? Task.Run(() => PulseTask(CancellationToken.None));
            }
        }

        public void StopMonitoring(Guid jobReleaseId)
        {
            Logger.LogVerbose($"[JobReleaseMonitor.StopMonitoring] Stopping monitoring of job release {jobReleaseId}");
            // Removing an unknown id does nothing. The loop notices an empty dictionary after its
            // next pass and ends.
            _monitoredReleases.TryRemove(jobReleaseId, out _);
        }

        public void UpdateJobRelease(Guid jobReleaseId, Guid jobIdInProgress)
        {
            Logger.LogVerbose($"[JobReleaseMonitor.UpdateJobRelease] Updating job release {jobReleaseId}: job {jobIdInProgress} in progress");
            // Ids that are not monitored are ignored.
            _monitoredReleases.TryGetValue(jobReleaseId, out var existing);
            if (existing == null)
            {
                return;
            }

            // Copy keeps the next pulse time and, because a job id is now set, switches the state
            // from Awaiting to Ok.
            var updated = existing.Copy(jobIdInProgress: jobIdInProgress);
            // The swap succeeds only if the entry is still the instance read above. If CheckPulse
            // replaced it in between, the dictionary keeps that newer entry.
            _monitoredReleases.TryUpdate(jobReleaseId, updated, existing);
        }

        private void PulseTask(CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    // Waits the interval unless the token is cancelled first, in which case the
                    // next line throws.
                    cancellationToken.WaitHandle.WaitOne(JobReleasePulseInterval); // pulse at 1Hz or whatever setting says
                    cancellationToken.ThrowIfCancellationRequested();

                    CheckPulse(cancellationToken); // any every second, or whatever setting says, check what job releases are due to get one
                }
                catch (OperationCanceledException)
                {
                    Logger.Log("[JobReleaseMonitor.PulseTask] Pulse task cancelled");
                    // Cancellation clears all releases, so the check below ends the loop.
                    _monitoredReleases.Clear();
                }
                catch (Exception e)
                {
                    // Other errors are logged and the loop continues, so one failing pass does not
                    // stop monitoring.
                    Logger.LogError($"[JobReleaseMonitor.PulseTask] Exception (ignored). {e}");
                }

                // The exit check runs under the same lock that StartMonitoring uses to add a
                // release and start the task.
                lock (_pulseTaskLock)
                {
                    if (_monitoredReleases.Count == 0)
                    {
                        _pulseTask = null;
                        break;
                    }
                }
            }
        }

        private void CheckPulse(CancellationToken cancellationToken)
        {
            // Works on a snapshot, so releases added or removed during the pass are picked up on
            // the next one.
            var current = _monitoredReleases.ToArray();
            if (!current.Any())
            {
                return;
            }

            var utcNow = _utcNow();
            var monitoredReleasesToPulse = current.Where(kv => utcNow >= kv.Value.NextPulseTimeUtc).ToList();
            if (!monitoredReleasesToPulse.Any())
            {
                return;
            }

            var neededUpdates = monitoredReleasesToPulse.Select(kv => kv.Key);
            foreach (var key in neededUpdates)
            {
                if (_monitoredReleases.TryGetValue(key, out var existing))
                {
                    // The next time advances from the previous scheduled time, not from now, so a
                    // late pass keeps the cadence. An entry due at 10:00:05 with a 5-second
                    // interval and checked at 10:00:06 becomes due at 10:00:10.
                    var updated = existing.Copy(nextPulseTimeUtc: existing.NextPulseTimeUtc + JobReleasePulseInterval);
                    // Does nothing if UpdateJobRelease replaced the entry meanwhile. That entry
                    // keeps its old time and is picked again on the next pass.
                    _monitoredReleases.TryUpdate(key, updated, existing);
                }
            }
            Logger.LogVerbose($"[JobReleaseMonitor.CheckPulse] Raising pulse containing {monitoredReleasesToPulse.Count} job release(s)");

            // don't block this thread on whatever the server wants to do
            var ignoredTask = Task.Run(() =>
            {
                // The pulse uses the snapshot values taken before the schedule was advanced.
                var pulse = new JobReleasePulse
                {
                    JobReleaseStatuses = monitoredReleasesToPulse.Select(kv => kv.Value).Select(mr => mr.JobReleaseStatus).ToList()
                };

                RaisePulse(new JobReleasePulseEventArgs(pulse, cancellationToken));
            }, cancellationToken);
        }

        private void RaisePulse(JobReleasePulseEventArgs e)
        {
            try
            {
                // Handler exceptions are logged and swallowed so they cannot fault the raising
                // task.
                JobReleasePulseRaised?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[JobReleaseMonitor.RaisePulse] Exception (ignored). {ex}");
            }
        }

        /// <summary>
        /// Immutable record of one release's status and its next pulse time; every change goes
        /// through Copy.
        /// </summary>
        private class MonitoredRelease
        {
            public MonitoredRelease(Guid jobReleaseId,
                                    DateTime nextPulseTimeUtc,
                                    Guid? jobIdInProgress = null)
            {
                // The state is Awaiting while no job id is known and Ok once one is.
                JobReleaseStatus = new JobReleasePulse.JobReleaseStatus
                {
                    JobReleaseId = jobReleaseId,
                    JobReleaseState = jobIdInProgress == null
                        ? JobReleasePulse.JobReleaseState.Awaiting
                        : JobReleasePulse.JobReleaseState.Ok,
                    JobIdInProgress = jobIdInProgress
                };
                NextPulseTimeUtc = nextPulseTimeUtc;
            }

            public JobReleasePulse.JobReleaseStatus JobReleaseStatus { get; }
            public DateTime NextPulseTimeUtc { get; }

            public MonitoredRelease Copy(DateTime? nextPulseTimeUtc = null,
                                         Guid? jobIdInProgress = null)
            {
                // Null arguments mean "keep the current value", so Copy can never reset the job in
                // progress back to null.
                nextPulseTimeUtc = nextPulseTimeUtc ?? NextPulseTimeUtc;
                jobIdInProgress = jobIdInProgress ?? JobReleaseStatus.JobIdInProgress;
                return new MonitoredRelease(JobReleaseStatus.JobReleaseId, nextPulseTimeUtc.Value, jobIdInProgress);
            }
        }
    }
}
