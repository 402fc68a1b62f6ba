using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using Evritro.Mps.SecurePullPrint.Data;
using Evritro.Mps.SecurePullPrint.Interfaces;
using Evritro.RestClient;
using SecurePullPrint.Service;

namespace ElteLix.SecurePullPrint.Service.OpenId
{
    /// <summary>
    /// Obtains and caches user access tokens for spooler users.
    /// </summary>
    public interface IUserTokenManager
    {
        /// <summary>
        /// This will first check for the validity of the existing user access token and if invalid tries to login using the username and password stored in the Spooler Service.
        /// In case the username and password are NULL, it will try to login as a Guest user.
        /// </summary>
        /// <param name="user">User</param>
        /// <returns>User access token</returns>
        Task<string> GetUserAccessTokenAsync(IUser user);

        /// <summary>
        /// This provides existing user access token without checking the validity
        /// </summary>
        /// <param name="user">User</param>
        /// <returns>User access token</returns>
        Task<string> GetExistingUserAccessTokenAsync(IUser user);

        /// <summary>
        /// Logs in with the given credentials and returns the user's information.
        /// </summary>
        ElteLix.SecurePullPrint.Core.Common.UserInfo UserLogin(IUser user, string username, string password);
    }
}
