// Stand-in for the maker's ElteLix.AssetManagement library: the address ranges a discovery
// covers (single addresses, "a-b" ranges or "network/prefix").
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.AssetManagement.Snmp
{
    public class SnmpAssetProvider
    {
        public SnmpAssetProvider(IEnumerable<string> ranges)
        {
            Ranges = (ranges ?? Enumerable.Empty<string>()).ToList();
        }

        internal IReadOnlyList<string> Ranges { get; private set; }
    }
}
