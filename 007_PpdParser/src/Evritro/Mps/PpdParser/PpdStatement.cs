using System.Text.RegularExpressions;

namespace Evritro.Mps.PpdParser
{
    /// <summary>
    /// "*MainKeyword Option/Translation: Value". A parsed statement keeps the text around its
    /// value as read, so an unchanged statement writes back exactly what was read.
    /// </summary>
    public class PpdStatement : IPpdLine
    {
        public PpdStatement(PpdKeyword mainKey, PpdKeyword option, string translation, PpdValue value)
            : this(mainKey, option, translation, value, null, null)
        {
        }

        internal PpdStatement(PpdKeyword mainKey, PpdKeyword option, string translation, PpdValue value, string head, string tail)
        {
            this.MainKey = mainKey;
            this.Option = option;
            this.Translation = translation;
            this.Value = value;
            this._head = head;
            this._tail = tail;
        }

        public PpdKeyword MainKey { get; }

        /// <summary>
        /// Null when the statement has no option keyword, as in "*DefaultPageSize: Letter".
        /// </summary>
        public PpdKeyword Option { get; }

        public string Translation { get; }

        /// <summary>
        /// Null when the statement has no colon, as in "*End".
        /// </summary>
        public PpdValue Value { get; }

        /// <summary>
        /// A copy holding the new value; the keywords and the text before the value stay.
        /// </summary>
        public PpdStatement WithValue(PpdValue value)
        {
            var head = this._head != null && this._head.Contains(":") ? this._head : null;
            return new PpdStatement(this.MainKey, this.Option, this.Translation, value, head, this._tail);
        }

        public PpdStatement WithValue(string value) => WithValue(PpdValue.StringValue(value));

        public string GetString(string lineBreakOverride = null)
        {
            var text = (this._head ?? BuildHead()) + this.Value?.ValueToken + this._tail;
            // Breaks inside a multi-line quoted value follow the override when one is given.
            return lineBreakOverride == null ? text : Regex.Replace(text, "\r\n|\r|\n", lineBreakOverride);
        }

        public override string ToString() => GetString();

        #region Implementation

        private string BuildHead()
        {
            var head = this.MainKey.Key;
            if (this.Option != null)
                head += " " + this.Option.Key;
            if (this.Translation != null)
                head += "/" + this.Translation;
            return this.Value == null ? head : head + ": ";
        }

        #endregion

        #region Data Members

        private readonly string _head;
        private readonly string _tail;

        #endregion
    }
}
