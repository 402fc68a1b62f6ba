/*
 * Authentication providers a user's identity can come from, numbered zero to six.
 */
namespace ElteLix.SecurePullPrint.Core
{
    public enum AuthenticationProvider
    {
        Internal,
        OpenIdCustom,
        Default,
        Sso,
        AdAuthentication,
        ActiveDirectory,
        OIDC
    }
}
