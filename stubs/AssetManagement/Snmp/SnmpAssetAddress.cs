// Stand-in for the maker's ElteLix.AssetManagement library: the SNMP address of a device; the
// stand-in sends no SNMP, so it keeps only the host (for its log), not the port or protocol configuration.
using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Snmp
{
    public class SnmpAssetAddress
    {
        public SnmpAssetAddress(string address, int port, ISnmpProtocolConfiguration protocolConfiguration)
        {
            Address = address;
        }

        internal string Address { get; private set; }
    }
}
