// Stand-in for the maker's ElteLix.AssetManagement library: an SNMP protocol configuration
// (v1/v2c community or v3 credentials), known by its Name.
namespace ElteLix.AssetManagement.Library.Snmp
{
    public interface ISnmpProtocolConfiguration
    {
        string Name { get; }
    }
}
