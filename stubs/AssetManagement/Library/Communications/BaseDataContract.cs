// Stand-in for the maker's ElteLix.AssetManagement library: the base class of the data
// contracts exchanged with the server. It carries no members; it is marked [DataContract] so
// DataContractSerializer accepts the [DataContract] classes derived from it.
using System.Runtime.Serialization;

namespace ElteLix.AssetManagement.Library.Communications
{
    [DataContract]
    public abstract class BaseDataContract
    {
    }
}
