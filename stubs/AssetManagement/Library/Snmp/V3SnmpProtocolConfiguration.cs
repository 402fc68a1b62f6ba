// Stand-in for the maker's ElteLix.AssetManagement library: SNMPv3 credentials, known by their
// name (the stand-in sends no SNMP requests, so it keeps nothing else of them).
namespace ElteLix.AssetManagement.Library.Snmp
{
    public class V3SnmpProtocolConfiguration
    {
        public V3SnmpProtocolConfiguration(string name, string contextName, string username, string authenticationProtocol,
            string authenticationPassword, string privacyProtocol, string privacyPassword)
        {
            Name = name;
        }

        internal string Name { get; private set; }
    }
}
