using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritro.Mps.PpdParser
{
    /// <summary>
    /// The lines from "*OpenUI *Feature" to "*CloseUI: *Feature", both included.
    /// </summary>
    public class PpdUiBlock : IPpdLine
    {
        public PpdUiBlock(List<IPpdLine> lines)
        {
            this._lines = lines;
        }

        public IReadOnlyList<IPpdLine> Lines => this._lines;

        /// <summary>
        /// The feature keyword of the OpenUI line, for example "*PageSize".
        /// </summary>
        public string Name => (this._lines.FirstOrDefault() as PpdStatement)?.Option?.Key;

        /// <summary>
        /// The value of "*Default&lt;Feature&gt;" inside the block. Setting null marks that line deleted;
        /// setting a value where there is none adds the line after the OpenUI line.
        /// </summary>
        public string Default
        {
            get => this._lines.OfType<PpdStatement>().FirstOrDefault(IsDefault)?.Value?.ValueToken;
            set
            {
                var index = PpdLineExtensions.IndexOf(this._lines, x => x is PpdStatement stm && IsDefault(stm));
                if (index != -1)
                {
                    this._lines[index] = value == null
                        ? (IPpdLine) new PpdDeleted(this._lines[index])
                        : ((PpdStatement) this._lines[index]).WithValue(value);
                }
                else if (value != null)
                {
                    this._lines.Insert(Math.Min(1, this._lines.Count),
                        new PpdStatement(new PpdKeyword(DefaultKey), null, null, PpdValue.StringValue(value)));
                }
            }
        }

        /// <summary>
        /// Option keywords of the feature's own statements, in file order.
        /// </summary>
        public IEnumerable<string> Options => this._lines
            .OfType<PpdStatement>()
            .Where(x => x.MainKey.Key == this.Name && x.Option != null)
            .Select(x => x.Option.Key)
            .ToList();

        /// <summary>
        /// The feature's statements for these options are marked deleted; other lines stay.
        /// </summary>
        public void RemoveOptions(params string[] options)
        {
            var name = this.Name;
            for (int i = 0; i < this._lines.Count; i++)
            {
                if (this._lines[i] is PpdStatement stm && stm.MainKey.Key == name && stm.Option != null && options.Contains(stm.Option.Key))
                    this._lines[i] = new PpdDeleted(stm);
            }
        }

        public string GetString(string lineBreakOverride = null)
            => string.Join(lineBreakOverride ?? Environment.NewLine, this._lines.Select(x => x.GetString(lineBreakOverride)));

        public override string ToString() => GetString();

        #region Implementation

        private string DefaultKey => "*Default" + this.Name?.TrimStart('*');

        private bool IsDefault(PpdStatement stm) => stm.MainKey.Key == DefaultKey;

        #endregion

        #region Data Members

        private readonly List<IPpdLine> _lines;

        #endregion
    }
}
