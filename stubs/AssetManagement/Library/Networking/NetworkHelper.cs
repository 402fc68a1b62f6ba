// Stand-in for the maker's ElteLix.AssetManagement library: reads the local adapters' IPv4
// networks (no network traffic).
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ElteLix.AssetManagement.Library.Networking
{
    public static class NetworkHelper
    {
        /// <summary>
        /// The IPv4 networks of the adapters that are up, as "network/prefix" (e.g. "192.168.1.0/24"),
        /// each once; loopback is left out.
        /// </summary>
        public static IEnumerable<string> GetIPRangesFromLocalAdaptors()
        {
            var ranges = new List<string>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address))
                    {
                        continue;
                    }

                    var prefix = unicast.PrefixLength;
                    var bytes = unicast.Address.GetAddressBytes();
                    uint address = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
                    uint mask = prefix <= 0 ? 0u : prefix >= 32 ? uint.MaxValue : uint.MaxValue << (32 - prefix);
                    uint network = address & mask;
                    var range = string.Format("{0}.{1}.{2}.{3}/{4}", network >> 24, (network >> 16) & 0xFF, (network >> 8) & 0xFF, network & 0xFF, prefix);
                    if (!ranges.Contains(range))
                    {
                        ranges.Add(range);
                    }
                }
            }
            return ranges;
        }
    }
}
