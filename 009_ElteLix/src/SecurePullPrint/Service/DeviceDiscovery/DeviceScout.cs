/*
 * Scans the network for SNMP devices, maps each collected asset to a Device and raises
 * DeviceDiscovered, while reporting progress to the cloud gateway under the scout's ticket. The
 * static constructor points the asset library at a data directory and routes its logging through
 * AssetManagementLoggerAdapter before any instance is used. Scan attaches handlers to the
 * discovery's events, chooses the range from NetworkRange or the local adapters, and blocks until
 * discovery ends. The caller's token is linked to a local source so external cancellation stops
 * the discovery task. Status updates are best-effort: gateway failures are swallowed so reporting
 * never interrupts the scan.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.AssetManagement.Library.Networking;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Snmp;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using static ElteLix.SecurePullPrint.Core.Logger;

namespace ElteLix.SecurePullPrint.Service.DeviceDiscovery
{
    internal class DeviceScout
    {
        /// <summary>
        /// Runs once, before the first DeviceScout is created, so the library configuration is in
        /// place for every scan.
        /// </summary>
        static DeviceScout()
        {
            SetupRuntimeEnvironment();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceScout" /> class.
        /// </summary>
        /// <param name="ticket">Ticket for this discovery</param>
        /// <param name="networkRange">Network range for this discovery (could be null).</param>
        /// <param name="cloudApiGateway">CloudApiGateway instance</param>
        /// <exception cref="ArgumentNullException">cloudApiGateway is null</exception>
        public DeviceScout(Guid ticket, string networkRange, ICloudApiGateway cloudApiGateway)
        {
            Ticket = ticket;
            NetworkRange = networkRange;
            // Ticket identifies every status update sent for this scan; a null gateway throws
            // here.
            CloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
        }

        protected ICloudApiGateway CloudApiGateway { get; private set; }

        public class DeviceDiscoveredEventArgs : EventArgs
        {
            public Device Device { get; set; }
        }

        /// <summary>
        /// Raised once per collected asset, after it has been mapped to a Device.
        /// </summary>
        public event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;

        public Guid Ticket { get; private set; }

        public String NetworkRange { get; private set; }

        public void Scan(CancellationToken cancellationToken)
        {
            Log("[DeviceScout.Scan] Start device scanning...");
            var config = AssetManagementConfiguration.Default.Clone();

            var profile = AssetDataCollectorProfileFactory.Factory.Profile("PrintScout Discovery");
            // Only the "public" community is tried during discovery.
            var discovery = new SnmpAssetDiscoveryPing(config, profile, new[] { "public" }, false);

            // Progress is logged for every item but sent to the cloud only on every 500th one.
            const int statusUpdateSample = 500;

            discovery.AssetPingingCompleted += (obj, e) =>
            {
                Log("[DeviceScout.Scan] Scan Completed");
            };

            discovery.OperationCompleted += (obj, e) =>
            {
                Log("[DeviceScout.Scan] Operation {0} Completed", e.Operation as string);
                // Completion always reports progress 100; a gateway exception is ignored so it
                // cannot escape the event.
                try { CloudApiGateway.UpdateTaskStatus(Ticket, new TaskStatusRequest { Id = Ticket, Status = "Completed", Progress = 100 }); } catch { }
            };

            discovery.OperationCancelled += (obj, e) =>
            {
                Log("[DeviceScout.Scan] Operation {0} Cancelled", e.Operation as string);
                // A cancelled scan is reported with progress -1.
                try { CloudApiGateway.UpdateTaskStatus(Ticket, new TaskStatusRequest { Id = Ticket, Status = "Cancelled", Progress = -1 }); } catch { }
            };

            discovery.OperationProgress += (obj, e) =>
            {
                Log("[DeviceScout.Scan] Progress {0} of {1}.", e.Current, e.Total);
                // Only items whose count is a multiple of 500 send an update; with 4000 items,
                // item 1000 reports 100 * 1000 / 4000 = 25.
                if (e.Current % statusUpdateSample == 0)
                {
                    // Math.Max keeps a zero total from dividing by zero; integer division
                    // truncates, so 500 of 1200 reports 41.
                    try { CloudApiGateway.UpdateTaskStatus(Ticket, new TaskStatusRequest { Id = Ticket, Status = "Running", Progress = 100 * e.Current / Math.Max(1, e.Total) }); } catch { }
                }
            };

            int devicesCollected = 0;

            discovery.AssetDataCollected += (obj, e) =>
            {
                devicesCollected++;

                var device = AssetDeviceMapper.ToDevice(e.AssetData);
                DeviceDiscovered?.Invoke(this, new DeviceDiscoveredEventArgs { Device = device });
            };

            var scanStartTime = DateTime.Now;
            using (var cancellationTokenSource = new CancellationTokenSource())
            using (cancellationToken.Register(() => cancellationTokenSource.Cancel()))
            {
                SnmpAssetProvider scanRange;
                // A null or empty range scans the ranges of the local network adapters; otherwise
                // the single given range string is scanned.
                if (string.IsNullOrEmpty(NetworkRange))
                {
                    var addressRange = NetworkHelper.GetIPRangesFromLocalAdaptors();
                    scanRange = new SnmpAssetProvider(addressRange);
                }
                else
                {
                    scanRange = new SnmpAssetProvider(new string[] { NetworkRange });
                }

                // The task is created but not started; Start followed by WaitAll blocks this
                // thread until discovery ends.
                var task = discovery.CreateTaskWithCancellationTokenSource(cancellationTokenSource,
                    () => discovery.Discover(scanRange));

                try
                {
                    task.Start();
                    Task.WaitAll(task);
                }
                catch (AggregateException e)
                {
                    LogError("[DeviceScout.Scan] Discovery task failed with exception: {0}", e);
                }
            }
            Log("[DeviceScout.Scan] Finished. Time elapsed: {0}", DateTime.Now - scanStartTime);
        }

        /// <summary>
        /// Calls to this method are compiled only when DEBUG_LOCAL is defined; it writes each key
        /// and value of the asset data to the console.
        /// </summary>
        [Conditional("DEBUG_LOCAL")]
        private void DebugDumpDevice(string asset, IAssetData assetData)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Device found @ {0}{1}", asset, Environment.NewLine);
            foreach (var item in assetData)
            {
                sb.AppendFormat("    {0} = {1}{2}", item.Key, item.Value, Environment.NewLine);
            }

            Console.WriteLine(sb.ToString());
        }

        private static void SetupRuntimeEnvironment()
        {
            // The temp path is kept if reading or resolving the app data folder throws.
            string rootFolder = Path.GetTempPath();
            try
            {
                rootFolder = Path.GetFullPath(Path.Combine(Settings.AppDataFolder, ".."));
                // The parent of the app data folder is used only when its name ends with
                // PrintScout, ignoring case; otherwise the app data folder itself is the root.
                if (!rootFolder.EndsWith("PrintScout", StringComparison.InvariantCultureIgnoreCase))
                {
                    rootFolder = Settings.AppDataFolder;
                }
            }
            catch
            {
            }

            // The library stores its data in an AssetManagement folder under the chosen root.
            AssetManagementConfiguration.ApplicationDataDirectory = Path.Combine(rootFolder, "AssetManagement");
            ElteLix.AssetManagement.Library.Logging.Logger.SetLogger(new AssetManagementLoggerAdapter());
        }
    }

    /// <summary>
    /// Forwards asset-library logging to the service Logger, but only when the "assessmanagement"
    /// switch is enabled; its default value "0" leaves it off unless configured.
    /// </summary>
    internal sealed class AssetManagementLoggerAdapter : ElteLix.AssetManagement.Library.Logging.ILogger
    {
        private static BooleanSwitch Switch = new BooleanSwitch("assessmanagement", "assess management", "0");

        public void LogVerbose(string messageFormat, params object[] args)
        {
            if (Switch.Enabled)
            {
                Logger.LogVerbose(messageFormat, args);
            }
        }

        public void Log(string messageFormat, params object[] args)
        {
            if (Switch.Enabled)
            {
                Logger.Log(messageFormat, args);
            }
        }

        /// <summary>
        /// The message and the exception are written as two separate error entries, both gated by
        /// the same switch.
        /// </summary>
        public void LogError(Exception exception, string messageFormat, params object[] args)
        {
            if (Switch.Enabled)
            {
                Logger.LogError(messageFormat, args);
            }

            if (Switch.Enabled)
            {
                Logger.LogError("exception: \r\n{0}", exception);
            }
        }

        public void LogError(string messageFormat, params object[] args)
        {
            if (Switch.Enabled)
            {
                Logger.LogError(messageFormat, args);
            }
        }

        /// <summary>
        /// Reports the service logger's verbose setting; assignments are ignored.
        /// </summary>
        public bool IncludeVerbose { get => Logger.IncludeVerbose; set { } }

        public string SourceName => "SecurePrint";
    }
}
