namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    /// <summary>
    /// The kind of queue a direct printer is installed as.
    /// </summary>
    public enum DirectPrinterQueueType
    {
        Windows,
        Ipp,
        SpoolWin,
        IPPOverHTTP,
        IPPOverHTTPS,
        Direct,
        Sandbox,
        SecureRelease,
        DirectRelease,
        SecureDirect
    }
}
