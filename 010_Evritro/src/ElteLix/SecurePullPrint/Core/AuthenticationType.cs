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
        Kerberos,
        /// <summary>
        /// The name e-mail users are saved and checked under: the Email authentication.
        /// </summary>
        Open = Email,
        /// <summary>
        /// The name users signed in on the identity server's login page are saved under: the
        /// OpenId authentication.
        /// </summary>
        Cloud = OpenId
    }
}
