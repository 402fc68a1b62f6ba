// Stand-in for the maker's ElteLix.AssetManagement library: the SNMP address of a device: host,
// port and the protocol configuration to talk to it with.
using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Snmp
{
    public class SnmpAssetAddress
    {
        public SnmpAssetAddress(string address, int port, ISnmpProtocolConfiguration protocolConfiguration)
        {
            Address = address;
            Port = port;
            ProtocolConfiguration = protocolConfiguration;
        }

        public string Address { get; private set; }

        public int Port { get; private set; }

        public ISnmpProtocolConfiguration ProtocolConfiguration { get; private set; }
    }
}
