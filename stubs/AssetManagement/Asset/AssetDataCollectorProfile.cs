// Stand-in for the maker's ElteLix.AssetManagement library: a named data-collection profile.
// The stand-in holds no collection rules and sends no SNMP requests: a collection finds nothing.
using System.Threading;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Asset
{
    public class AssetDataCollectorProfile
    {
        internal AssetDataCollectorProfile(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }

        /// <summary>
        /// Collects the asset's data: always empty here (nothing found), without network traffic.
        /// </summary>
        public IAssetData Collect(Asset asset, AssetManagementConfiguration configuration, CancellationTokenSource cancellationTokenSource)
        {
            Logger.LogVerbose("[AssetDataCollectorProfile.Collect] Profile '{0}', target '{1}': no data collected.", Name, asset?.Address?.Address);
            return new AssetData();
        }
    }
}
