/*
 * Keeps a removed PPD line in its place but writes it out as comment lines, each prefixed with
 * DeletionMark.
 */
using System;
using System.Linq;

namespace Evritro.Mps.PpdParser
{
    public class PpdDeleted : IPpdLine
    {
        public const string DeletionMark = "*%" + " -delete- "; // Whitespace related formatting warnings, if you use: "*% -delete- "

        public PpdDeleted(IPpdLine line)
        {
            this.Deleted = line;
        }

        public string GetString(string lineBreakOverride = null)
        {
            // Splitting on CR or LF and dropping empty entries lets a multi-line block be marked
            // line by line. Blank lines vanish.
            var lines = Deleted.GetString(lineBreakOverride).Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            return string.Join(lineBreakOverride ?? Environment.NewLine, lines.Select(x => DeletionMark + x));
        }

        public IPpdLine Deleted { get; }
    }
}
