using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Evritro.Mps.JsonRpc
{
    internal static class Utilities
    {
        /// <summary>
        /// The local address this machine uses to reach the server: a TCP connection to the server's
        /// host and port is opened and its local end read. Null when it cannot connect in time.
        /// </summary>
        public static IPAddress GetLocalEndpoint(string serverUri, int timeoutMilliseconds)
        {
            try
            {
                Uri uri = new Uri(serverUri);
                int port = uri.Port > 0 ? uri.Port : (uri.Scheme == "wss" || uri.Scheme == Uri.UriSchemeHttps ? 443 : 80);
                using (var client = new TcpClient(uri.HostNameType == UriHostNameType.IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
                {
                    if (!client.ConnectAsync(uri.DnsSafeHost, port).Wait(timeoutMilliseconds))
                    {
                        return null;
                    }
                    return ((IPEndPoint)client.Client.LocalEndPoint).Address;
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("[Utilities.GetLocalEndpoint] {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// First IPv4 address of an interface that is up, not loopback when another exists.
        /// </summary>
        public static IPAddress GetLocalIpAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        /// <summary>
        /// The IPv4 address of the network interface that holds the given address; the address
        /// itself when it is IPv4 already, null when no interface holds it.
        /// </summary>
        public static IPAddress GetIPv4FromNetworkInterfaces(IPAddress localAddress)
        {
            if (localAddress == null)
            {
                return null;
            }

            if (localAddress.IsIPv4MappedToIPv6)
            {
                localAddress = localAddress.MapToIPv4();
            }

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                var addresses = networkInterface.GetIPProperties().UnicastAddresses.Select(a => a.Address).ToList();
                if (addresses.Contains(localAddress))
                {
                    return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
            }

            return null;
        }

        /// <summary>
        /// The subnet of an interface address as network/prefix-length, e.g. "192.168.1.0/24".
        /// </summary>
        public static string GetSubnetFromLocalAddress(IPAddress localAddress)
        {
            UnicastIPAddressInformation info = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.Equals(localAddress));
            if (info == null || localAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }

            int prefixLength = info.PrefixLength;
            uint mask = prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);
            byte[] bytes = localAddress.GetAddressBytes();
            uint address = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]) & mask;
            var network = new IPAddress(new[] { (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address });
            return network + "/" + prefixLength;
        }
    }
}
