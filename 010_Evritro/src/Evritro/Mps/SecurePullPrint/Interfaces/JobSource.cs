namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    /// <summary>
    /// The operating system a job was submitted from.
    /// </summary>
    public enum JobSource
    {
        Windows,
        MacOS
    }
}
