namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    /// <summary>
    /// How one item of user or job data is protected: kept, hashed or left out.
    /// </summary>
    public enum DataProtectionLevel
    {
        None,
        Hashed,
        Omitted
    }
}
