namespace Evritro.Mps.PpdParser
{
    /// <summary>
    /// The value of a statement as it stands in the file: a quoted value keeps its quotes and any
    /// line breaks inside them.
    /// </summary>
    public class PpdValue
    {
        private PpdValue(string valueToken)
        {
            this.ValueToken = valueToken;
        }

        public string ValueToken { get; }

        /// <summary>
        /// Takes the text as written, so "True" stays unquoted and "\"4.3\"" keeps its quotes.
        /// </summary>
        public static PpdValue StringValue(string value) => value == null ? null : new PpdValue(value);

        public override string ToString() => this.ValueToken;
    }
}
