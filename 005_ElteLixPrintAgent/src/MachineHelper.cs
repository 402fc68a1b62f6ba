/*
 * Fills an Agent with the details that identify the running machine. The guid comes from
 * LocalConfig.Current, and the network details come from the first interface that is up, is not
 * loopback and has an IPv4 unicast address.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ElteLix.Library;
using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent
{
    public static class MachineHelper
    {
        /// <summary>
        /// Fills in what identifies this machine: name, guid, operating system and its first
        /// working IPv4 interface (address and MAC).
        /// </summary>
        public static void SetLocalMachineProperties(Agent agent)
        {
            agent.MachineName = Environment.MachineName;
            agent.MachineGuid = LocalConfig.Current.PrepareMachineGuid();
            agent.OperatingSystem = PCInfo.OSPlatformString;

            // Interfaces are checked in the order the system lists them, so an up, non-loopback
            // adapter with only IPv6 addresses is skipped.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
            // When no interface matches, IPAddress and MacAddress keep whatever values they
            // already had.
            if (nic != null)
            {
                agent.IPAddress = nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
                // Each MAC byte becomes two upper-case hex digits and the digits are joined by
                // colons, so bytes 0x00 0x1A 0x2B give "00:1A:2B".
                agent.MacAddress = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }
        }
    }
}
