// Stand-in for the maker's ElteLix.AssetManagement library: string helpers.
using System.Text.RegularExpressions;

namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class StringExtensions
    {
        /// <summary>
        /// Wildcard match of the whole string: '*' stands for any run of characters (also none),
        /// '?' for exactly one; everything else matches itself (case-sensitive). A null string
        /// matches nothing. Example: "Asset.SnmpSettings.Port".Like("Asset.*") is true.
        /// </summary>
        public static bool Like(this string value, string pattern)
        {
            if (value == null)
            {
                return false;
            }

            var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(value, regex, RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}
