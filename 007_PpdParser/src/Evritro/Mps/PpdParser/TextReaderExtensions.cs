/*
 * Character-level reading helpers for a TextReader that peek before consuming, so the first
 * character that does not fit is left for the next read.
 */
using System;
using System.IO;
using System.Text;

namespace Evritro.Mps.PpdParser
{
    public static class TextReaderExtensions
    {
        /// <summary>
        /// Consumes at most one line ending and returns it: LF, CRLF or a lone CR. Anything else,
        /// including end of input, consumes nothing and returns an empty string.
        /// </summary>
        public static string EatEndLineChars(this TextReader reader)
        {
            switch (reader.Peek())
            {
                case '\n':
                    reader.Read();
                    return "\n";
                case '\r':
                    reader.Read();
                    if (reader.Peek() == '\n')
                    {
                        reader.Read();
                        return "\r\n";
                    }
                    return "\r";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Stops at end of input, at a character isValid rejects, or at one isEndChar accepts; a
        /// null predicate is not checked. For input " \tA", ReadWhiteSpaces returns the space and
        /// tab and leaves A unread.
        /// </summary>
        public static string ReadString(this TextReader reader, Predicate<int> isValid, Predicate<int> isEndChar = null)
        {
            var builder = new StringBuilder();
            for (;;)
            {
                var ch = reader.Peek();
                if (ch == -1 ||
                    (isValid != null && !isValid(ch)) ||
                    (isEndChar != null && isEndChar(ch)))
                    break;
                builder.Append((char) reader.Read());
            }
            return builder.ToString();
        }

        public static string ReadWhiteSpaces(this TextReader reader) => reader.ReadString(PredicateWhiteSpace);

        #region Implementation

        private static bool PredicateWhiteSpace(int c)
        {
            return c == ' ' || c == '\t';
        }

        #endregion
    }
}
