// Stand-in for the maker's ElteLix.AssetManagement library: the SNMP part of the settings.
using ElteLix.AssetManagement.Library.Snmp;

namespace ElteLix.AssetManagement.Configuration
{
    public class SnmpConfiguration
    {
        internal SnmpConfiguration()
        {
        }

        /// <summary>
        /// The protocol configurations (communities / v3 credentials) a collection may use; none by default.
        /// </summary>
        public SnmpProtocolConfigurations ProtocolConfigurations { get; set; } = new SnmpProtocolConfigurations();

        internal SnmpConfiguration Clone()
        {
            return new SnmpConfiguration
            {
                ProtocolConfigurations = ProtocolConfigurations == null ? null : new SnmpProtocolConfigurations(ProtocolConfigurations)
            };
        }
    }
}
