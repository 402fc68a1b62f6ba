// Stand-in for the maker's ElteLix.AssetManagement library: a device to collect data from,
// given by its SNMP address.
using ElteLix.AssetManagement.Snmp;

namespace ElteLix.AssetManagement.Asset
{
    public class Asset
    {
        public Asset(SnmpAssetAddress address)
        {
            Address = address;
        }

        internal SnmpAssetAddress Address { get; private set; }
    }
}
