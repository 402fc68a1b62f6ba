/*
 * Lists this machine's live IPv4 network connections and relays the platform's address and
 * availability change events as a single NetworkChanged event. The constructor subscribes to the
 * static NetworkChange events and Dispose removes both handlers, so an instance that is never
 * disposed stays referenced by those static events and keeps relaying them.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service.LocalNetworkInfoProvider
{
    /// <summary>
    /// Reads the operational network interfaces (IPv4 address and gateway) and raises NetworkChanged
    /// when the system reports an address or availability change.
    /// </summary>
    public class NetworkInterfaceInfoProvider : ILocalNetworkInfoProvider
    {
        public NetworkInterfaceInfoProvider()
        {
            NetworkChange.NetworkAddressChanged += OnNetworkChange;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChange;
        }

        public event EventHandler NetworkChanged;

        public LocalNetworkInfo[] GetLocalNetworkInfo()
        {
            // Down and loopback interfaces are skipped; of the rest only the first IPv4 unicast
            // address and the first IPv4 gateway are kept. An interface with no IPv4 address is
            // dropped, so an IPv6-only adapter never appears, while Gateway can be null.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(x => new { Interface = x, Properties = x.GetIPProperties() })
                .Select(x => new LocalNetworkInfo
                {
                    InterfaceName = x.Interface.Name,
                    LocalIpAddress = x.Properties.UnicastAddresses.Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork),
                    Gateway = x.Properties.GatewayAddresses.Select(g => g.Address).FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork)
                })
                .Where(x => x.LocalIpAddress != null)
                .ToArray();
        }

        private void OnNetworkChange(object sender, EventArgs e)
        {
            Logger.LogVerbose("[NetworkInterfaceInfoProvider.OnNetworkChange] Network change reported.");
            // Both kinds of change raise the same argument-less event; listeners must call
            // GetLocalNetworkInfo again to see what changed.
            NetworkChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChange;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChange;
        }
    }
}
