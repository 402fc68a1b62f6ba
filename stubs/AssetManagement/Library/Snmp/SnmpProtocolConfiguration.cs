// Stand-in for the maker's ElteLix.AssetManagement library: an SNMP protocol configuration for
// either a community (v1/v2c) or SNMPv3 credentials, known by its name only (no SNMP is sent).
namespace ElteLix.AssetManagement.Library.Snmp
{
    public class SnmpProtocolConfiguration : ISnmpProtocolConfiguration
    {
        /// <summary>
        /// An SNMPv3 configuration; its Name is the v3 configuration's name.
        /// </summary>
        public SnmpProtocolConfiguration(V3SnmpProtocolConfiguration v3Configuration)
        {
            Name = v3Configuration?.Name;
        }

        private SnmpProtocolConfiguration(string community)
        {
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
    }
}
