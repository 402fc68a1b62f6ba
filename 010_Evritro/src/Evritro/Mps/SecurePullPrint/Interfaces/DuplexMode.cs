namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    /// <summary>
    /// Simplex is one-sided; LongEdge and ShortEdge name the flip edge of two-sided output.
    /// </summary>
    public enum DuplexMode
    {
        Simplex,
        LongEdge,
        ShortEdge
    }
}
