/*
 * Holds a location's matching rules and compares two configurations by value.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Linq;

    public class LocationConfiguration
    {
        public Guid LocationGuid { get; set; }

        public int LocationType { get; set; }

        public string LocationName { get; set; }

        public string[] IpRanges { get; set; }

        public string[] NetworkGateways { get; set; }

        public string[] WiFiSsids { get; set; }
    }

    public static class LocationConfigurationExtensions
    {
        /// <summary>
        /// Two configurations are equivalent when the identifier, type, name and all three arrays
        /// match. As an extension method it also accepts a null receiver.
        /// </summary>
        public static bool IsEquivalent(this LocationConfiguration self, LocationConfiguration other)
        {
            // Covers both being null and both being the same instance.
            if (self == other)
            {
                return true;
            }

            if (other == null || self == null)
            {
                return false;
            }

            return self.LocationGuid.Equals(other.LocationGuid) &&
                self.LocationType == other.LocationType &&
                self.LocationName == other.LocationName &&
                SequentialEqual(self.IpRanges, other.IpRanges) &&
                SequentialEqual(self.NetworkGateways, other.NetworkGateways) &&
                SequentialEqual(self.WiFiSsids, other.WiFiSsids);

            // Arrays match if both are null or if they hold equal strings in the same order, so
            // ["a","b"] and ["b","a"] do not match.
            bool SequentialEqual(string[] x, string[] y) =>
                x == y || (x != null && y != null && x.SequenceEqual(y));
        }
    }
}
