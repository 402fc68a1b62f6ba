namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    /// <summary>
    /// Install state of a direct printer queue on this machine.
    /// </summary>
    public enum DirectPrinterQueueStatus
    {
        NotInstalled,
        Installing,
        Installed,
        NotSupported,
        Available
    }
}
