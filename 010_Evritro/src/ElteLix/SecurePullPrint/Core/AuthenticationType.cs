namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// How a user proves identity; SecureReleaseSettings derives it from the provider, UserInfo
    /// records the type a user was saved with (Unspecified: not recorded).
    /// </summary>
    public enum AuthenticationType
    {
        Unspecified,
        Unknown,
        None,
        Email,
        ActiveDirectory,
        OpenId,
        Sso,
        Open,
        Kerberos,
        Cloud
    }
}
