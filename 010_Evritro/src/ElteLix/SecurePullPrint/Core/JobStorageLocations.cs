namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// Where job data is kept; parsed by name from the SecureReleaseSettings string.
    /// </summary>
    public enum JobStorageLocations
    {
        Cloud,
        CloudMandatory,
        OnPremiseOnly
    }
}
