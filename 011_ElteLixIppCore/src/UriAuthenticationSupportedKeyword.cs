/*
 * Authentication methods numbered 0 to 6, with None as the zero default.
 */
namespace ElteLix.IppCore
{
    public enum UriAuthenticationSupportedKeyword
    {
        None = 0,
        RequestingUserName = 1,
        Basic = 2,
        Digest = 3,
        Certificate = 4,
        Negotiate = 5,
        Oauth = 6
    }
}
