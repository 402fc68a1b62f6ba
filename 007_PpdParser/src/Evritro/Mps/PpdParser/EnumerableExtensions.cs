/*
 * Flattens a sequence of option strings so that any comma-joined entry yields its parts
 * separately. It works lazily and keeps the input order.
 */
using System.Collections.Generic;

namespace Evritro.Mps.PpdParser
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<string> ExpandCommaSeparatedKeywords(this IEnumerable<string> items)
        {
            foreach (var item in items)
            {
                if (item.IndexOf(',') < 0)
                {
                    yield return item;
                }
                else
                {
                    // Empty pieces are dropped and the rest are trimmed, so "Tabloid, 11x17,"
                    // gives "Tabloid" and "11x17". Items without a comma pass through untrimmed.
                    foreach (var part in item.Split(",".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        yield return part.Trim();
                    }
                }
            }
        }
    }
}
