/*
 * Lines kept only as verbatim text, comments and blank lines, which write back exactly as read.
 */
namespace Evritro.Mps.PpdParser
{
    public abstract class PpdInsignificant : IPpdLine
    {
        protected PpdInsignificant(string lineBlock)
        {
            LineBlock = lineBlock;
        }

        /// <summary>
        /// The line-break argument is ignored: the stored text is returned unchanged, including any
        /// breaks it already holds.
        /// </summary>
        public string GetString(string c) => this.LineBlock;
        public override string ToString() => this.LineBlock;

        #region Data Members

        protected string LineBlock;

        #endregion
    }

    public class PpdComment : PpdInsignificant
    {
        public PpdComment(string comment) : base(comment)
        {
        }

        public string Comment => LineBlock;
    }

    public class PpdBlankLine : PpdInsignificant
    {
        public PpdBlankLine(string line = "") : base(line)
        {
        }
    }
}
