/*
 * Decides whether a collected device is kept, rejecting it for a missing or unparsable IP address,
 * no MAC address, no model details at all, or an identifier, checksum, IP address or MAC address
 * already seen. Every check runs on each device, so a rejected device carries every reason that
 * applied. The duplicate checks share per-collection sets, and the first device with a given value
 * is the one kept. CollectionStarted, CollectionCompleted and Reset all empty those sets, so
 * duplicates are only detected among devices passed in between.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using ElteLix.SecurePullPrint.Core;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing
{
    public sealed class DeviceAcceptanceFilter : BaseDeviceProcessFilter
    {
        /// <summary>
        /// Values seen so far in the current collection, one set per property; string comparison
        /// here is exact and case-sensitive, so "AA-BB" and "aa-bb" count as different MAC
        /// addresses.
        /// </summary>
        private HashSet<string> duplicateChecksums = new HashSet<string>();
        private HashSet<string> duplicateHostnames = new HashSet<string>();
        private HashSet<string> duplicateIdentifiers = new HashSet<string>();
        private HashSet<string> duplicateIPAddresses = new HashSet<string>();
        private HashSet<string> duplicateMacAddresses = new HashSet<string>();

        /// <summary>
        /// Returns true only when no check fired. Checks are not short-circuited, so a device with
        /// no MAC address and a repeated identifier is tagged with both reasons. The duplicate
        /// checks still record the values of a device rejected for another reason, so a later
        /// device sharing its identifier is rejected as a duplicate.
        /// </summary>
        public override bool AcceptDevice(Device device)
        {
            var filtered = false;

            if (this.FilteredByInvalidIPAddress(device.IPAddress))
            {
                AssignFilteredReason(device, DeviceFilteredReason.InvalidIPAddress);
                filtered = true;
            }

            if (this.FilteredByInvalidMacAddress(device.MacAddress))
            {
                AssignFilteredReason(device, DeviceFilteredReason.InvalidMacAddress);
                filtered = true;
            }

            if (this.FilteredByMissingModelDetails(device))
            {
                AssignFilteredReason(device, DeviceFilteredReason.MissingModelDetails);
                filtered = true;
            }

            // The duplicate checks come last and record each new value as a side effect, so their
            // order decides only which reasons are logged, not which device is kept.
            if (this.FilteredByDuplicateIdentifier(device.Identifier))
            {
                AssignFilteredReason(device, DeviceFilteredReason.DuplicateIdentifier);
                filtered = true;
            }

            if (this.FilteredByDuplicateChecksum(device.DeviceChecksum))
            {
                AssignFilteredReason(device, DeviceFilteredReason.DuplicateChecksum);
                filtered = true;
            }

            if (this.FilteredByDuplicateIPAddress(device.IPAddress))
            {
                AssignFilteredReason(device, DeviceFilteredReason.DuplicateIPAddress);
                filtered = true;
            }

            if (this.FilteredByDuplicateMacAddress(device.MacAddress))
            {
                AssignFilteredReason(device, DeviceFilteredReason.DuplicateMacAddress);
                filtered = true;
            }

            return !filtered;
        }

        /// <summary>
        /// A null or empty value is never recorded and never counts as a duplicate. The first
        /// non-empty value is added and passes. Any later equal value is logged and rejected.
        /// </summary>
        private bool FilteredByDuplicateChecksum(string checksum)
        {
            if (string.IsNullOrEmpty(checksum))
            {
                return false;
            }

            if (this.duplicateChecksums.Contains(checksum))
            {
                Logger.Log("[DeviceAcceptanceFilter] (FilteredByDuplicateChecksum) Device ignored as it has the duplicate checksum '{0}'.", checksum);
                return true;
            }

            this.duplicateChecksums.Add(checksum);
            return false;
        }

        private bool FilteredByDuplicateHostname(string hostname)
        {
            if (string.IsNullOrEmpty(hostname))
            {
                return false;
            }

            if (this.duplicateHostnames.Contains(hostname))
            {
                Logger.Log("[DeviceAcceptanceFilter] (FilteredByDuplicateHostname) Device ignored as it has the duplicate hostname '{0}'.", hostname);
                return true;
            }

            this.duplicateHostnames.Add(hostname);
            return false;
        }

        private bool FilteredByDuplicateIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                return false;
            }

            if (this.duplicateIdentifiers.Contains(identifier))
            {
                Logger.Log("[DeviceAcceptanceFilter] (FilteredByDuplicateIdentifier) Device ignored as it has the duplicate identifier '{0}'.", identifier);
                return true;
            }

            this.duplicateIdentifiers.Add(identifier);
            return false;
        }

        private bool FilteredByDuplicateIPAddress(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return false;
            }

            if (this.duplicateIPAddresses.Contains(ipAddress))
            {
                Logger.Log("[DeviceAcceptanceFilter] (FilteredByDuplicateIPAddress) Device ignored as it has the duplicate IP address '{0}'.", ipAddress);
                return true;
            }

            this.duplicateIPAddresses.Add(ipAddress);
            return false;
        }

        private bool FilteredByDuplicateMacAddress(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress))
            {
                return false;
            }

            if (this.duplicateMacAddresses.Contains(macAddress))
            {
                Logger.Log("[DeviceAcceptanceFilter] (FilteredByDuplicateMacAddress) Device ignored as it has the duplicate MAC address '{0}'.", macAddress);
                return true;
            }

            this.duplicateMacAddresses.Add(macAddress);
            return false;
        }

        /// <summary>
        /// IPAddress.TryParse fails for null, empty or malformed text. Any address it accepts
        /// passes, IPv6 included, so only unparsable addresses are rejected here.
        /// </summary>
        private bool FilteredByInvalidIPAddress(string ipAddress)
        {
            if (!IPAddress.TryParse(ipAddress, out var ip))
            {
                Logger.Log("[DeviceAcceptanceFilter] (FilteredByInvalidIPAddress) Device ignored as it has no IP address @ {0}.", ipAddress);
                return true;
            }
            return false;
        }

        private bool FilteredByInvalidMacAddress(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress))
            {
                Logger.Log("[DeviceAcceptanceFilter] (FilteredByInvalidMacAddress) Device ignored as it has no MAC address.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// The device is rejected only when all four descriptive fields are null or empty; any one
        /// of them being set is enough to pass.
        /// </summary>
        private bool FilteredByMissingModelDetails(Device device)
        {
            if (string.IsNullOrEmpty(device.Make) &&
                string.IsNullOrEmpty(device.Model) &&
                string.IsNullOrEmpty(device.SystemDescription) &&
                string.IsNullOrEmpty(device.DeviceDescription))
            {
                Logger.Log("[DeviceAcceptanceFilter] (FilteredByMissingModelDetails) Device ignored as it has no model details @ {0}.", device.IPAddress);
                return true;
            }
            return false;
        }

        private static bool IsIPv4Address(string ipAddress)
        {
            return IPAddress.TryParse(ipAddress, out var ip) &&
                ip != IPAddress.None &&
                ip.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Clearing at both ends of a collection keeps values from one run from marking devices in
        /// the next run as duplicates.
        /// </summary>
        public override void CollectionCompleted()
        {
            this.Reset();
        }

        public override void CollectionStarted()
        {
            this.Reset();
        }

        public override void Reset()
        {
            this.duplicateChecksums.Clear();
            this.duplicateHostnames.Clear();
            this.duplicateIdentifiers.Clear();
            this.duplicateIPAddresses.Clear();
            this.duplicateMacAddresses.Clear();
        }
    }
}
