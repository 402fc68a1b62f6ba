namespace Evritro.Mps.PpdParser
{
    /// <summary>
    /// One top-level unit of a PPD file: a statement, a comment, a blank line, a UI block or a
    /// deleted line. The text is given without its final line break.
    /// </summary>
    public interface IPpdLine
    {
        string GetString(string lineBreakOverride = null);
    }
}
