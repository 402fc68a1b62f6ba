using System.Threading.Tasks;
using ElteLix.SecurePullPrint.Core.Common;

namespace ElteLix.SecurePullPrint.Service.OpenId
{
    /// <summary>
    /// The identity server's OAuth2 / OpenID endpoints as the service uses them.
    /// </summary>
    public interface IOAuth2Client
    {
        /// <summary>
        /// Exchanges an authorization code (PKCE); null when the server rejects it.
        /// </summary>
        Task<Token> GetAccessTokenAsync(string authCode, string authCodeVerifier, string redirectUri);

        /// <summary>
        /// Renews the tokens; null when the server rejects the refresh token (invalid_grant).
        /// </summary>
        Task<Token> GetAccessTokenAsync(string refreshToken);

        Task<UserInfo> GetUserInfoAsync(string accessToken);

        /// <summary>
        /// The user's PIN code, a new one when createNew; null when the user has none.
        /// </summary>
        Task<PinCodeResponse> GetPinCodeAsync(string accessToken, bool createNew = false);
    }
}
