using System.Collections.Generic;
using System.IO;

namespace Evritro.Mps.PpdParser
{
    /// <summary>
    /// Splits PPD text into lines: statements (a quoted value may span several lines), "*%"
    /// comments and blank lines. Every line is kept with its exact text, without its break.
    /// </summary>
    public static class PpdParser
    {
        public static IEnumerable<IPpdLine> Parse(TextReader reader)
        {
            // A break at the very end of the text closes the last line; it starts no empty one.
            while (reader.Peek() != -1)
            {
                yield return ParseLine(reader);
                reader.EatEndLineChars();
            }
        }

        #region Implementation

        private static IPpdLine ParseLine(TextReader reader)
        {
            if (reader.Peek() != '*')
            {
                // Text outside "*" lines is kept as it is: blank when only white space.
                var text = reader.ReadString(null, IsBreak);
                return text.Trim().Length == 0 ? (IPpdLine) new PpdBlankLine(text) : new PpdComment(text);
            }

            reader.Read();
            if (reader.Peek() == '%')
            {
                return new PpdComment("*" + reader.ReadString(null, IsBreak));
            }

            var mainKey = "*" + reader.ReadString(null, c => IsBreak(c) || c == ' ' || c == '\t' || c == ':');
            var head = mainKey + reader.ReadWhiteSpaces();
            string option = null;
            string translation = null;
            if (reader.Peek() != ':' && !IsBreak(reader.Peek()) && reader.Peek() != -1)
            {
                var optionText = reader.ReadString(null, c => IsBreak(c) || c == '/' || c == ':');
                head += optionText;
                option = optionText.TrimEnd();
                if (reader.Peek() == '/')
                {
                    reader.Read();
                    translation = reader.ReadString(null, c => IsBreak(c) || c == ':');
                    head += "/" + translation;
                }
            }

            if (reader.Peek() != ':')
            {
                // No colon, as in "*End": the whole line is the keyword part.
                return new PpdStatement(new PpdKeyword(mainKey), Keyword(option), translation, null, head, null);
            }

            reader.Read();
            head += ":" + reader.ReadWhiteSpaces();
            string value;
            string tail;
            if (reader.Peek() == '"')
            {
                // The quoted value runs to the closing quote, across line breaks.
                reader.Read();
                value = "\"" + reader.ReadString(null, c => c == '"');
                if (reader.Peek() == '"')
                    value += (char) reader.Read();
                tail = reader.ReadString(null, IsBreak);
            }
            else
            {
                var rest = reader.ReadString(null, IsBreak);
                value = rest.TrimEnd();
                tail = rest.Substring(value.Length);
            }

            return new PpdStatement(new PpdKeyword(mainKey), Keyword(option), translation, PpdValue.StringValue(value), head, tail);
        }

        private static PpdKeyword Keyword(string key) => string.IsNullOrEmpty(key) ? null : new PpdKeyword(key);

        private static bool IsBreak(int c) => c == '\r' || c == '\n';

        #endregion
    }
}
