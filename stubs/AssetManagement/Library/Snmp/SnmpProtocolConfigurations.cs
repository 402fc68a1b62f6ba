// Stand-in for the maker's ElteLix.AssetManagement library: the list of SNMP protocol
// configurations a collection may use.
using System.Collections.Generic;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public class SnmpProtocolConfigurations : List<ISnmpProtocolConfiguration>
    {
        internal SnmpProtocolConfigurations()
        {
        }

        public SnmpProtocolConfigurations(IEnumerable<ISnmpProtocolConfiguration> configurations)
            : base(configurations)
        {
        }
    }
}
