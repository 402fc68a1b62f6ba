namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// Which jobs one release prints; parsed by name from the SecureReleaseSettings string.
    /// </summary>
    public enum ReleaseOptions
    {
        ReleaseAll,
        ReleaseSelected
    }
}
