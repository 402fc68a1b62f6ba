// Stand-in for the maker's ElteLix.AssetManagement library: an SNMP protocol configuration
// holding either a community (v1/v2c) or SNMPv3 credentials.
namespace ElteLix.AssetManagement.Library.Snmp
{
    public class SnmpProtocolConfiguration : ISnmpProtocolConfiguration
    {
        /// <summary>
        /// An SNMPv3 configuration; its Name is the v3 configuration's name.
        /// </summary>
        public SnmpProtocolConfiguration(V3SnmpProtocolConfiguration v3Configuration)
        {
            V3Configuration = v3Configuration;
            Name = v3Configuration?.Name;
        }

        private SnmpProtocolConfiguration(string community)
        {
            Community = community;
            Name = community;
        }

        /// <summary>
        /// A community-based (v1/v2c) configuration named after the community.
        /// </summary>
        public static SnmpProtocolConfiguration GetConfigurationFromCommunity(string community)
        {
            return new SnmpProtocolConfiguration(community);
        }

        public string Name { get; private set; }

        public string Community { get; private set; }

        public V3SnmpProtocolConfiguration V3Configuration { get; private set; }
    }
}
