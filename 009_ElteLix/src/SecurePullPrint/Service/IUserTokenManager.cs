/*
 * Contract for per-user access tokens and logins. Both token getters are asynchronous and take a
 * force flag that defaults to false. Pooling a token reports a bool. Users log in either with a
 * username and password, getting UserInfo back, or asynchronously through OpenID using an
 * authorization code, a code verifier and a redirect URI.
 */
using ElteLix.SecurePullPrint.Core;
using System.Threading.Tasks;
using UserInfo = ElteLix.SecurePullPrint.Core.Common.UserInfo;

namespace ElteLix.SecurePullPrint.Service
{
    public interface IUserTokenManager
    {
        IUserIdentityManager UserIdentityManager { get; }

        Task<string> GetUserAccessTokenAsync(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, bool force = false);
        Task<string> GetExistingUserAccessTokenAsync(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, bool force = false);
        bool PoolToken(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, Token token);
        UserInfo UserLogin(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, string username, string password);
        Task<bool> OpenIdUserLoginAsync(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, string authCode, string authCodeVerifier, string redirectUri);
    }

}
