using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Reads the identities known for users.
    /// </summary>
    public interface IUserIdentityReader
    {
        AuthenticationType CurrentAuthenticationType { get; }

        /// <summary>
        /// Returns null when no identity is known for the user.
        /// </summary>
        UserInfo GetUserInfo(IUser user);
    }
}
