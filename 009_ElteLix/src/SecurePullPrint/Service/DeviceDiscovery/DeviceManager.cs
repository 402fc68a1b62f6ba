/*
 * Reads a printer's MAC address over SNMP within a two-second limit, and runs network discovery
 * scans one at a time in the background. GetMacAddress looks for an SNMPv3 configuration whose
 * name matches the printer's configuration guid, falls back to a community-based configuration,
 * and collects asset data on a separate task it can abandon. RunDeviceDiscoveryTask records the
 * ticket under a lock and queues DeviceDiscoveryTask on the thread pool. That task collects
 * accepted devices from DeviceScout's event and posts them to the cloud gateway in batches. The
 * cancellation token given to the constructor is shared by the timeout wait and the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CancellationToken = System.Threading.CancellationToken;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using Device = ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation.Device;
using DeviceAcceptanceFilter = ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing.DeviceAcceptanceFilter;
using ThreadPool = System.Threading.ThreadPool;
using WaitCallback = System.Threading.WaitCallback;
using static ElteLix.SecurePullPrint.Core.Logger;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Networking;
using ElteLix.AssetManagement.Library.Snmp;
using ElteLix.AssetManagement.Snmp;
using ElteLix.SecurePullPrint.JobManager;

namespace ElteLix.SecurePullPrint.Service.DeviceDiscovery
{
    internal class DeviceManager : IDeviceManager
    {
        /// <summary>
        /// The token is kept for the object's lifetime and applies to every later call; a null
        /// gateway or configuration provider throws immediately.
        /// </summary>
        public DeviceManager(CancellationToken cancellationToken, ICloudApiGateway cloudApiGateWay, ISnmpV3ConfigurationsProvider snmpV3ConfigurationsProvider)
        {
            this.cancellationToken = cancellationToken;
            this.cloudApiGateWay = cloudApiGateWay ?? throw new ArgumentNullException(nameof(cloudApiGateWay));
            this.snmpV3ConfigurationsProvider = snmpV3ConfigurationsProvider ?? throw new ArgumentNullException(nameof(snmpV3ConfigurationsProvider));
        }

        public string GetMacAddress(Printer printer, Guid operationId)
        {
            if (printer == null) { throw new ArgumentNullException(nameof(printer)); }

            // The selected address wins over the printer's plain address when both are set.
            var ipAddress = printer.AddressSelected ?? printer.Address;
            var snmpCommunity = printer.SnmpCommunity;
            var snmpConfigurationGuid = printer.SnmpConfigurationGuid?.ToString();

            // A null, empty or whitespace community is replaced by "public" before it is used for
            // the fallback configuration.
            if (string.IsNullOrWhiteSpace(snmpCommunity))
            {
                snmpCommunity = "public";
            }

            // Materialized once because the list is used twice, for the name lookup and as the
            // configuration's protocol list; each enumeration of the iterator re-reads the
            // provider.
            var snmpProtocols = GetSnmpV3ProtocolConfigurations().ToList();
            // The name match ignores case; when no configuration matches, a configuration derived
            // from the community string is used instead, so snmpProtocol is never taken from an
            // empty lookup.
            var snmpProtocol
                = snmpProtocols.FirstOrDefault(x => String.Equals(x?.Name, snmpConfigurationGuid, StringComparison.OrdinalIgnoreCase))
                  ?? SnmpProtocolConfiguration.GetConfigurationFromCommunity(snmpCommunity);

            Log($"[DeviceManager.GetMacAddress] Will use snmp configuration {snmpProtocol.Name}");

            // SnmpPort is nullable, and a null compared with > 0 is false, so null, 0 or a
            // negative port all fall back to 161.
            var snmpPort = printer.SnmpPort > 0
                ? printer.SnmpPort.Value
                : 161;

            var config = AssetManagementConfiguration.Default.Clone();
            // The discovered v3 protocol list is set on the result of Clone, not on
            // AssetManagementConfiguration.Default itself.
            config.SnmpConfiguration.ProtocolConfigurations = new SnmpProtocolConfigurations(snmpProtocols);

            var profile = AssetDataCollectorProfileFactory.Factory.Profile("PrintScout Pre-Release Check");
            var asset = new Asset(new SnmpAssetAddress(ipAddress, snmpPort, snmpProtocol));

            using (var ctsForCollection = new CancellationTokenSource())
            {
                // Collection runs on its own task so a slow or unresponsive device can be given up
                // on without blocking this method indefinitely.
                var collectionTask = Task.Run(() =>
                {
                    var assetData = profile.Collect(asset, config, ctsForCollection);

                    return assetData.HasValueFor("Asset.MacAddress")
                        ? ((object) assetData["Asset.MacAddress"]).ToString()
                        : null;
                    
                }, ctsForCollection.Token);
                const int timeoutMs = 2000;
                // WhenAny returns whichever finishes first; if the 2000 ms delay completes first,
                // or the shared token cancels the delay, the returned task is not collectionTask
                // and the method gives up.
                if (collectionTask != Task.WhenAny(collectionTask, Task.Delay(timeoutMs, cancellationToken)).GetAwaiter().GetResult())
                {
                    // Signals the abandoned collection to stop; the method returns null rather
                    // than waiting for it.
                    ctsForCollection.Cancel();
                    Log($"[DeviceManager.GetMacAddress] Timed out after {timeoutMs} ms. Target:{ipAddress}.");
                    return null;
                }

                // GetResult rethrows a collection exception as itself rather than wrapped in an
                // AggregateException; a device without a MAC value yields null.
                return collectionTask.GetAwaiter().GetResult();
            }
        }

        public void RunDeviceDiscoveryTask(string networkRange, Guid discoveryTicket)
        {
            // Checking and setting the ticket under one lock keeps two concurrent calls from both
            // starting a scan.
            lock (lockObj)
            {
                if (runningDiscoveryTicket != null)
                {
                    Log("[DeviceManager.RunDeviceDiscoveryTask] There is already a discovery task running: '{0}'", runningDiscoveryTicket.Value);
                    Log("[DeviceManager.RunDeviceDiscoveryTask] Skip the new discovery instruction: '{0}'", discoveryTicket);
                    // The rejected ticket is not recorded, so the running scan keeps its ticket.
                    throw new InvalidOperationException("A discovery task is already running");
                }
                runningDiscoveryTicket = discoveryTicket;
            }

            // Execute discovery task in threadpool because network calls may be blocking for long durations.
            ThreadPool.QueueUserWorkItem((_) =>
            {
                try
                {
                    DeviceDiscoveryTask(discoveryTicket, networkRange);
                }
                catch (Exception e)
                {
                    LogError("[DeviceManager.RunDeviceDiscoveryTask] Unhandled exception: {0}", e.Message);
                }
                finally
                {
                    // Cleared in finally so a failed or thrown scan still allows the next
                    // discovery request.
                    lock (lockObj)
                    {
                        runningDiscoveryTicket = null;
                    }
                }
            });
        }

        /// <summary>
        /// Yields lazily and produces nothing when the provider or its list is null.
        /// </summary>
        private IEnumerable<ISnmpProtocolConfiguration> GetSnmpV3ProtocolConfigurations()
        {
            var snmpV3Configurations = snmpV3ConfigurationsProvider?.SnmpV3ConfigurationList;
            if (snmpV3Configurations is null)
            {
                yield break;
            }

            foreach (var config in snmpV3Configurations)
            {
                var protocol = new V3SnmpProtocolConfiguration(config.ConfigurationGuid, config.ContextName, config.Username, 
                    config.AuthenticationProtocol, config.AuthenticationPassword, config.PrivacyProtocol, config.PrivacyPassword);
                yield return new SnmpProtocolConfiguration(protocol);
            }
        }

        private void DeviceDiscoveryTask(Guid discoveryTicket, string networkRange)
        {
            // Filled by the event handler during Scan; posting starts only after Scan returns,
            // since Scan blocks until discovery ends.
            var devices = new Queue<Device>();
            var deviceFilter = new DeviceAcceptanceFilter();
            var scout = new DeviceScout(discoveryTicket, networkRange, cloudApiGateWay);
            scout.DeviceDiscovered += (_, e) =>
            {
                if (deviceFilter.AcceptDevice(e.Device))
                {
                    devices.Enqueue(e.Device);
                }
            };

            scout.Scan(cancellationToken);

            try
            {
                // Post devices in chunks since there may be many devices.
                while (devices.Count > 0)
                {
                    // Batches hold at most 100 devices; 250 queued devices are posted as 100, 100
                    // and 50.
                    var bulk = new Device[Math.Min(100, devices.Count)];
                    for (int i = 0; i < bulk.Length; i++)
                    {
                        bulk[i] = devices.Dequeue();
                    }

                    cloudApiGateWay.PostDevices(discoveryTicket, bulk);
                }
            }
            catch (Exception e)
            {
                // A failed post ends the loop, so devices still in the queue are not posted.
                LogError("[DeviceManager.DeviceDiscoveryTask] Failed posting devices with exception: {0}", e.Message);
            }
        }

        private readonly object lockObj = new object();
        private readonly CancellationToken cancellationToken;
        /// <summary>
        /// Non-null exactly while a scan is queued or running; read and written only under lockObj.
        /// </summary>
        private Guid? runningDiscoveryTicket;
        private readonly ICloudApiGateway cloudApiGateWay;
        private readonly ISnmpV3ConfigurationsProvider snmpV3ConfigurationsProvider;
    }
}
