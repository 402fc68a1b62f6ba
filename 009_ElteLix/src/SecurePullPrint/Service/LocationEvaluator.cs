/*
 * Works out which configured location the machine is at by comparing its current network
 * interfaces against location rules. Configurations are tried in ascending LocationType order, and
 * the first whose SSIDs, gateways or IP ranges match any current network decides the result. A
 * LocationInfo is always returned with AutoDetect set; when nothing matches, its Id, Name and
 * MatchedRules are null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ElteLix.SecurePullPrint.Core;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Service.Utils;

namespace ElteLix.SecurePullPrint.Service
{
    public class LocationEvaluator : ILocationEvaluator
    {
        /// <summary>
        /// A shared default instance. The public constructor still allows separate instances, and
        /// the class holds no state.
        /// </summary>
        public static ILocationEvaluator Instance { get; } = new LocationEvaluator();
        public LocationEvaluator() { }

        public LocationInfo EvaluateCurrentLocation(LocationConfigurations locationConfigurations, LocalNetworkInfoProvider.LocalNetworkInfo[] currentNetworks)
        {
            if (locationConfigurations?.Configurations == null)
            {
                // With no configurations at all, the result has no Name or MatchedRules, unlike
                // the unmatched case below, which sets them to null explicitly.
                return new LocationInfo() { Id = null, AutoDetect = true };
            }

            // A null network list gives no match, and no rules are evaluated.
            LocationConfiguration matchedConfiguration = currentNetworks == null
                ? null
                : locationConfigurations.Configurations
                    .OrderBy(config => config.LocationType)
                    .FirstOrDefault(config => MatchLocation(currentNetworks, config));

            LocationInfo result = new LocationInfo() { Id = matchedConfiguration?.LocationGuid, AutoDetect = true, MatchedRules = matchedConfiguration, Name = matchedConfiguration?.LocationName };
            Logger.Log($"[LocationEvaluator.EvaluateCurrentLocation] Result: {result.Id?.ToString() ?? "null"}");
            return result;
        }

        private static bool MatchLocation(IEnumerable<LocalNetworkInfoProvider.LocalNetworkInfo> currentNetworks, LocationConfiguration config)
        {
            StringComparer stringComparer = StringComparer.InvariantCultureIgnoreCase;

            // For each network, SSIDs are checked first, then gateways, then IP ranges. The first
            // hit returns immediately, and any null rule list is skipped through the "== true"
            // test.
            foreach (var network in currentNetworks)
            {
                // The SSID comparison ignores case, so "Office" matches "OFFICE".
                if (config.WiFiSsids?.Any(x => stringComparer.Equals(x, network.WifiSsid)) == true)
                {
                    Logger.Log($"[LocationEvaluator.MatchLocation] Matched local network: {network}");
                    Logger.Log($"[LocationEvaluator.MatchLocation] Matched to {(LocationTypeDisplay)config.LocationType}:'{config.LocationName}', ssids {JoinWithComma(config.WiFiSsids)}");
                    return true;
                }
                // Gateway entries that don't parse as IP addresses are skipped rather than failing
                // the whole match.
                if (config.NetworkGateways?.Any(x => IPAddress.TryParse(x, out var address) && IpEquals(address, network.Gateway)) == true)
                {
                    Logger.Log($"[LocationEvaluator.MatchLocation] Matched local network: {network}");
                    Logger.Log($"[LocationEvaluator.MatchLocation] Matched to {(LocationTypeDisplay)config.LocationType}:'{config.LocationName}', gateways {JoinWithComma(config.NetworkGateways)}");
                    return true;
                }
                if (config.IpRanges?.Any(x => IpAddressExtension.IpRangeContains(x, network.LocalIpAddress)) == true)
                {
                    Logger.Log($"[LocationEvaluator.MatchLocation] Matched local network: {network}");
                    Logger.Log($"[LocationEvaluator.MatchLocation] Matched to {(LocationTypeDisplay)config.LocationType}:'{config.LocationName}', ip-ranges {JoinWithComma(config.IpRanges)}");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Equality is defined by IPAddressComparer.Default returning zero.
        /// </summary>
        private static bool IpEquals(IPAddress x, IPAddress y) => IPAddressComparer.Default.Compare(x, y) == 0;
        private static string JoinWithComma(string[] strings) => strings == null ? null : string.Join(", ", strings);

        /// <summary>
        /// Used only to print LocationType values as names in log messages, where 0 is Region
        /// through 4 is Area. Values outside this range are logged as numbers.
        /// </summary>
        enum LocationTypeDisplay
        {
            Region,
            Site,
            Building,
            Floor,
            Area,
        }
    }
}
