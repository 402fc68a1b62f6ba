// Stand-in for the maker's ElteLix.AssetManagement library: the key/value data collected for
// one asset (keys such as "Asset.MacAddress").
using System.Collections.Generic;

namespace ElteLix.AssetManagement.Asset
{
    public interface IAssetData : IEnumerable<KeyValuePair<string, object>>
    {
        bool HasValueFor(string key);

        object this[string key] { get; }
    }
}
