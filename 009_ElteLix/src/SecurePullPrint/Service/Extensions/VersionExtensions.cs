/*
 * Parses a version leniently: a full parse first, then only the leading run of digits and dots
 * with trailing dots trimmed, so "10.2.1 beta" gives 10.2.1 and null input or an unusable prefix
 * gives null.
 */
using System;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service.Extensions
{
    internal static class VersionExtensions
    {
        public static Version TryExtractVersion(this string versionString)
        {
            if (versionString == null)
            {
                return null;
            }

            if (Version.TryParse(versionString, out var parsedVersion))
            {
                return parsedVersion;
            }

            // The prefix stops at the first other character, so "v1.2" gives an empty string and
            // null, and "7.x" gives "7", which also fails because at least two parts are needed.
            var versionChars = versionString.TakeWhile(c => Char.IsDigit(c) || c == '.').ToArray();
            return Version.TryParse(new string(versionChars).Trim('.'), out parsedVersion)
                ? parsedVersion
                : null;
        }
    }
}
