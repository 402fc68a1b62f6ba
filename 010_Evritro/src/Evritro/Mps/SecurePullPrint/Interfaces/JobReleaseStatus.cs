namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    /// <summary>
    /// Outcome of one job release reported to the cloud; Error may be attempted again, Failed not.
    /// </summary>
    public enum JobReleaseStatus
    {
        Released,
        Error,
        Failed
    }
}
