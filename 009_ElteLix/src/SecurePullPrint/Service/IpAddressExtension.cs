/*
 * IPv4 subnet tests and inclusive address-range checks, written as extension methods. IsInSubnet
 * derives the network address through GetNetworkAddress and compares it, and IpRangeContains
 * parses a "start-end" string and orders addresses with IPAddressComparer.
 */
using System;
using System.Linq;
using System.Net;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Utils;

namespace ElteLix.SecurePullPrint.Service
{
	public static class IpAddressExtension
	{
		public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnetMask)
		{
			if (address?.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
			{
				//Yes this method is heavily dependent on the IPV4 address system.
				return null;
			}

			var ipAdressBytes = address.GetAddressBytes();
			var subnetMaskBytes = subnetMask.GetAddressBytes();

			if (ipAdressBytes.Length != subnetMaskBytes.Length)
				throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

			var broadcastAddress = new byte[ipAdressBytes.Length];
			for (var i = 0; i < broadcastAddress.Length; i++)
			{
				broadcastAddress[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
			}
			return new IPAddress(broadcastAddress);
		}

		public static bool IsInSubnet(this IPAddress address, IPAddress subnetMask, IPAddress networkAddress)
		{
			// A null network address from a non-IPv4 input makes the result false.
			return address.GetNetworkAddress(subnetMask)?.Equals(networkAddress) ?? false;
		}

		// 10.0.0.1-10.0.0.4
		public static bool IpRangeContains(this string ipRange, IPAddress ipAddress)
		{
			if (ipAddress == null)
			{
				Logger.LogVerbose("[IpAddressExtension.IpRangeContains] IPAddress is null, return false.");
				return false;
			}

			// The split happens at the first '-' only. A single address with no '-' leaves one
			// element, so First and Last are the same and the range covers just that address. A
			// null range becomes "", which fails to parse and returns false.
			var ips = (ipRange ?? "").Split("-".ToCharArray(), 2);
			if (!IPAddress.TryParse(ips.First(), out IPAddress start))
			{
				Logger.LogVerbose($"[IpAddressExtension.IpRangeContains] Range '{ips.First()}-...' not a valid ip, return false.");
				return false;
			}
			if (!IPAddress.TryParse(ips.Last(), out IPAddress end))
			{
				Logger.LogVerbose($"[IpAddressExtension.IpRangeContains] Range '...-{ips.Last()}' not a valid ip, return false.");
				return false;
			}
			if (start.AddressFamily != end.AddressFamily)
			{
				Logger.LogVerbose($"[IpAddressExtension.IpRangeContains] Range '{start.AddressFamily}-{end.AddressFamily}' inconsistent addresses in range, return false.");
				return false;
			}

			// Both bounds are inclusive.
			return IPAddressComparer.Default.Compare(start, ipAddress) <= 0 && IPAddressComparer.Default.Compare(ipAddress, end) <= 0;   // (ipAddress >= start) && (ipAddress <= end)
		}
	}
}
