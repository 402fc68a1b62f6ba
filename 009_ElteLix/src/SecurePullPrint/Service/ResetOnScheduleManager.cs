/*
 * Periodically resets direct-print queues whose configured reset interval has run out. A timer
 * fires every interval, five minutes by default, and each tick lists the direct-print queues,
 * picks those that are due and calls the injected reset callback for each. A tick that finds an
 * earlier one still running is dropped.
 */
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Utils;
using System;
using System.Linq;
using System.Threading;
using System.Timers;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using Timer = System.Timers.Timer;

namespace ElteLix.SecurePullPrint.Service
{
    /// <inheritdoc />
    public sealed class ResetOnScheduleManager : IResetOnScheduleManager, IDisposable
    {
        private readonly IPrinters _printersSupport;
        /// <summary>
        /// Callback that resets one queue; its bool result is ignored here.
        /// </summary>
        private readonly Func<Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinter, bool> _resetQueueConfiguration;

        private readonly Timer _scheduleTimer;
        private readonly object _inProgressLock = new object();

        internal ResetOnScheduleManager(IPrinters printersSupport,
            Func<Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinter, bool> resetQueueConfiguration,
            int intervalMiliseconds = 5 * 60 * 1000)
        {
            this._printersSupport = printersSupport;
            this._resetQueueConfiguration = resetQueueConfiguration;

            // The default is 5 * 60 * 1000 = 300000 ms, and System.Timers.Timer repeats by
            // default, so ticks continue until the timer is stopped.
            this._scheduleTimer = new Timer(intervalMiliseconds);
            // Elapsed runs on thread-pool threads, so a slow run can overlap the next tick; the
            // singleton wrapper handles that.
            this._scheduleTimer.Elapsed += (sender, args) => ResetQueuesOnScheduleSingleton();
        }


        /// <inheritdoc />
        public void StartResetOnSchedule()
        {
            Logger.LogVerbose("[ResetOnScheduleManager.StartResetOnSchedule]");
            this._scheduleTimer.Start();
        }

        /// <inheritdoc />
        public void StopResetOnSchedule()
        {
            Logger.LogVerbose("[ResetOnScheduleManager.StopResetOnSchedule]");
            this._scheduleTimer.Stop();
        }

        /// <summary>
        /// Only one call to ResetQueuesOnSchedule is allowed at a time.
        /// </summary>
        internal void ResetQueuesOnScheduleSingleton()
        {
            // TryEnter without a timeout returns at once, so an overlapping tick is skipped, not
            // queued.
            var taken = Monitor.TryEnter(this._inProgressLock);

            if (!taken)
            {
                return;
            }

            try
            {
                ResetQueuesOnSchedule();
            }
            finally
            {
                Monitor.Exit(this._inProgressLock);
            }
        }

        internal void ResetQueuesOnSchedule()
        {
            Logger.LogVerbose(
                $"[ResetOnScheduleManager.ResetQueuesOnSchedule] Reset schedule check started (on every {this._scheduleTimer.Interval / 1000d / 60d} minutes)");

            var directPrintQueues = this._printersSupport.ListDirectPrintQueues();
            var printersRequiringReset = directPrintQueues.Where(IsResetRequired);
            foreach (var directPrinter in printersRequiringReset)
            {
                Logger.LogVerbose(
                    $"[ResetOnScheduleManager.ResetQueuesOnSchedule] Resetting queue {directPrinter.OsQueueName}.");
                // NoThrow keeps one failing queue from stopping the rest.
                NoThrow.Run(() => this._resetQueueConfiguration(directPrinter));
            }
        }

        private static bool IsResetRequired(Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinter directPrinter)
        {
            // Queues without an interval are never reset.
            if (directPrinter.ApplyConfigIntervalMinutes.HasValue)
            {
                var resetInterval = directPrinter.ApplyConfigIntervalMinutes.GetValueOrDefault();
                var resetRequired = IsResetExpired(directPrinter.ConfigurationLastResetTime, resetInterval);
                return resetRequired;
            }
            return false;
        }
        private static bool IsResetExpired(DateTime lastReset, int resetInterval)
        {
            // A last reset at 10:00 with a 30 minute interval gives 10:30, so the queue is due
            // from 10:30 on; the stored time is compared with UtcNow and is therefore read as UTC.
            return DateTime.UtcNow >= NextResetTime(lastReset, resetInterval);
        }
        
        private static DateTime NextResetTime(DateTime lastReset, int resetInterval)
        {
            return lastReset + TimeSpan.FromMinutes(resetInterval);
        }

        public void Dispose()
        {
            // Disposing the timer stops further ticks.
            _scheduleTimer.Dispose();
        }
    }
}
