// Stand-in for the maker's ElteLix.AssetManagement library: SNMP discovery over address ranges.
// The stand-in sends no network traffic: a discovery that is given addresses finds no devices,
// then reports the pinging and the operation as completed (or cancelled when asked to stop).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Snmp
{
    public class SnmpAssetDiscoveryPing
    {
        private const string DiscoverOperation = "Discover";

        private CancellationTokenSource cancellationTokenSource;

        public SnmpAssetDiscoveryPing(AssetManagementConfiguration configuration, AssetDataCollectorProfile profile, IEnumerable<string> communities, bool pingOnly)
        {
        }

        public event EventHandler AssetPingingCompleted;

        public event EventHandler<OperationEventArgs> OperationCompleted;

        public event EventHandler<OperationEventArgs> OperationCancelled;

        // Never raised here: no address is probed and no device is found.
#pragma warning disable CS0067
        public event EventHandler<OperationProgressEventArgs> OperationProgress;

        public event EventHandler<AssetDataCollectedEventArgs> AssetDataCollected;
#pragma warning restore CS0067

        /// <summary>
        /// An unstarted task running the operation; cancelling the source stops a discovery, which
        /// then raises OperationCancelled instead of OperationCompleted.
        /// </summary>
        public Task CreateTaskWithCancellationTokenSource(CancellationTokenSource cancellationTokenSource, Action operation)
        {
            this.cancellationTokenSource = cancellationTokenSource;
            return new Task(operation);
        }

        public void Discover(SnmpAssetProvider assetProvider)
        {
            if (cancellationTokenSource?.IsCancellationRequested == true)
            {
                Logger.Log("[SnmpAssetDiscoveryPing.Discover] Cancelled before start.");
                OperationCancelled?.Invoke(this, new OperationEventArgs(DiscoverOperation));
                return;
            }

            Logger.Log("[SnmpAssetDiscoveryPing.Discover] {0} range(s) given: {1}. No devices found.",
                assetProvider.Ranges.Count, string.Join(", ", assetProvider.Ranges));

            AssetPingingCompleted?.Invoke(this, EventArgs.Empty);
            OperationCompleted?.Invoke(this, new OperationEventArgs(DiscoverOperation));
        }
    }
}
