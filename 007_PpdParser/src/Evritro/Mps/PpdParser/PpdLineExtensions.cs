/*
 * Lookup helpers over PPD lines that match by main keyword or by predicate. Keyword matches
 * consider only PpdStatement entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritro.Mps.PpdParser
{
    public static class PpdLineExtensions
    {
        public static PpdStatement Find(this IEnumerable<IPpdLine> lines, PpdKeyword mainKeyword) 
            => lines.OfType<PpdStatement>().FirstOrDefault(x => x.MainKey == mainKeyword);

        public static IEnumerable<PpdStatement> FilterStatements(this IEnumerable<IPpdLine> lines, Func<PpdStatement, bool> predicate)
            => lines.OfType<PpdStatement>().Where(predicate);

        /// <summary>
        /// Returns the index of the first line the predicate accepts, or -1. PpdFile.SetDefault
        /// uses the keyword overload to update a *Default statement in place.
        /// </summary>
        public static int IndexOf(this IReadOnlyList<IPpdLine> lines, Func<IPpdLine, bool> predicate)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (predicate(lines[i]))
                    return i;
            }
            return -1;
        }

        public static int IndexOf(this IReadOnlyList<IPpdLine> lines, PpdKeyword mainKeyword)
            => lines.IndexOf(x => x is PpdStatement stm && stm.MainKey == mainKeyword);
    }
}
