/*
 * Checks three service parts with Fake proxies standing in for their dependencies. QueueManager
 * turns a cloud print queue deployment into a real CUPS queue and deletes it once it is no longer
 * deployed. JobReleaseMonitor raises release pulses on a timer, and DataPrivacyManager serves the
 * regions it cached in a folder without asking the cloud again.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using Evritro.Mps.SecurePullPrint.Interfaces;
using SecurePullPrint.Service.Mac;
using Xunit;

namespace SecurePullPrint.Tests.Queues
{
    [Collection("Service")]
    public class QueueManagerTests
    {
        /// <summary>
        /// Runs lpstat -v and returns everything it prints, so a check sees the CUPS queues as they
        /// stand now.
        /// </summary>
        static string Lpstat() => Process.Start(new ProcessStartInfo("lpstat", "-v") { RedirectStandardOutput = true }).StandardOutput.ReadToEnd();

        [Fact]
        public void QueueManager_SyncCreatesDeployedPrinterAsCupsQueueAndDeletesItWhenNoLongerDeployed()
        {
            // Registers fakes for the service locator; the registry points the app data path at
            // the temp folder.
            ServiceLocator.Register(Fake<IRegistry>.Create(f => f.Returns["get_PrintScoutAppDataPath"] = Path.GetTempPath()), Fake<IServices>.Create(), Fake<IUsers>.Create(), Fake<IPrinters>.Create(),
                Fake<IRenderer>.Create(), Fake<IUserScopeStorage>.Create());
            var printer = new DirectPrinter
            {
                QueueId = Guid.NewGuid(), QueueName = "Finisher Desk", QueueType = DirectPrinterQueueType.IPPOverHTTP, AutoInstall = true,
                IpAddress = "127.0.0.1", IppUrl = "ipp://127.0.0.1:631/printers/TestPrinter"
            };
            // The fake cloud answers GetPrintQueueDeployment with the one printer, set to install
            // automatically.
            var cloud = Fake<ICloudApiGateway>.Create(f => f.Returns["GetPrintQueueDeployment"] = new[] { printer });
            var queues = new QueueManager(Fake<IDriverManager>.Create(), cloud, new Printers(), Fake<ILocationManager>.Create(),
                Fake<IDesktopUserManager>.Create(f => f.Returns["ListLoggedOnUsers"] = new IUser[0]),
                Fake<IUserTokenManager>.Create(f => f.Returns["get_UserIdentityManager"] = Fake<IUserIdentityManager>.Create()),
                Fake<IFeatureFlagsProvider>.Create(f => f.Returns["get_DirectPrintEnabled"] = true), () => null, resetOnScheduleManager: Fake<IResetOnScheduleManager>.Create());

            queues.SyncAndResetQueues();
            var installed = Assert.Single(queues.ListInstalledQueues(), q => q.QueueId == printer.QueueId);
            // The CUPS queue name is the display name without its space, "Finisher Desk" becoming
            // "FinisherDesk".
            Assert.Equal(("FinisherDesk", "Finisher Desk", "127.0.0.1"), (installed.OsQueueName, installed.DisplayName, installed.IpAddress));
            // The queue's device is the paagent port with a tag file named after the queue id.
            Assert.Contains($"device for FinisherDesk: paagent://SecureDeliveryPort/?tagFile={printer.QueueId}.tag", Lpstat());

            // Of reaches the same proxy the manager holds, so the next sync sees an empty
            // deployment.
            Fake<ICloudApiGateway>.Of(cloud).Returns["GetPrintQueueDeployment"] = new DirectPrinter[0];
            queues.SyncAndResetQueues();
            Assert.DoesNotContain("FinisherDesk", Lpstat());
            // Only the deployed queue is deleted; the existing TestPrinter queue stays.
            Assert.Contains("device for TestPrinter:", Lpstat());
        }

        [Fact]
        public void JobReleaseMonitor_PulsesAwaitingUntilAJobIsInProgressThenOk()
        {
            // A one-second pulse interval keeps the waits below short.
            var settings = Fake<ISettingsManager>.Create(f => f.Returns["get_LastKnownGood"] =
                new CustomerSettings { SecureReleaseSettings = new SecureReleaseSettings { JobReleasePulseIntervalSeconds = 1 } });
            var monitor = new JobReleaseMonitor(settings) { Enabled = true };
            var pulses = new BlockingCollection<JobReleasePulse.JobReleaseStatus>();
            // Single fails if a pulse carries anything but one status.
            monitor.JobReleasePulseRaised += (s, e) => pulses.Add(e.JobReleasePulse.JobReleaseStatuses.Single());
            var release = Guid.NewGuid();
            var job = Guid.NewGuid();

            monitor.StartMonitoring(release);
            monitor.StartMonitoring(Guid.Empty); // a direct release is not monitored
            // The first pulse reports the release as Awaiting with no job in progress.
            Assert.True(pulses.TryTake(out var first, 5000));
            Assert.Equal((release, JobReleasePulse.JobReleaseState.Awaiting, (Guid?)null), (first.JobReleaseId, first.JobReleaseState, first.JobIdInProgress));

            // Once a job of the release is in progress the next pulse reports Ok with that job's
            // id.
            monitor.UpdateJobRelease(release, job);
            Assert.True(pulses.TryTake(out var second, 5000));
            Assert.Equal((JobReleasePulse.JobReleaseState.Ok, (Guid?)job), (second.JobReleaseState, second.JobIdInProgress));

            monitor.StopMonitoring(release);
            // Drains pulses until none arrives for 2.5 seconds, then checks that the pulse task
            // has stopped.
            while (pulses.TryTake(out _, 2500)) { }
            Assert.False(monitor.PulseTaskIsRunning);
        }

        [Fact]
        public void DataPrivacyManager_RegionsFetchedOnceAreReadFromTheCacheFolderAfterARestart()
        {
            var folder = Directory.CreateTempSubdirectory("privacy").FullName;
            var regions = new[] { new DataPrivacyRegionForScout { RegionCode = "EU" }, new DataPrivacyRegionForScout { RegionCode = "US", IsDefault = true } };
            var cloud = Fake<ICloudApiGateway>.Create(f => f.Returns["GetDataPrivacyRegions"] = regions);
            // US is returned because it is marked IsDefault, not EU, which the delegate supplies.
            Assert.Equal("US", new DataPrivacyManager(cloud, Fake<IUserTokenManager>.Create(), () => "EU", folder).GetCustomerDefaultRegion());

            // This fake cloud has no return values set, so any call it got would be recorded.
            var offline = Fake<ICloudApiGateway>.Create();
            var restarted = new DataPrivacyManager(offline, Fake<IUserTokenManager>.Create(), () => "EU", folder);
            Assert.Equal(new[] { "EU", "US" }, restarted.GetRegions().Select(r => r.RegionCode));
            Assert.Equal("US", restarted.GetCustomerDefaultRegion());
            // No call reached the offline cloud; the regions came from the folder written by the
            // first manager.
            Assert.Empty(Fake<ICloudApiGateway>.Of(offline).Calls);
            Directory.Delete(folder, true);
        }
    }
}
