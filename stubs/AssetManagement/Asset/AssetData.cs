// Stand-in for the maker's ElteLix.AssetManagement library: key/value data collected for one asset.
using System.Collections;
using System.Collections.Generic;

namespace ElteLix.AssetManagement.Asset
{
    internal class AssetData : IAssetData
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool HasValueFor(string key)
        {
            return key != null && values.ContainsKey(key);
        }

        /// <summary>
        /// Reading a key without a value throws KeyNotFoundException (check HasValueFor first).
        /// </summary>
        public object this[string key]
        {
            get { return values[key]; }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
