using System;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Keeps the identities of users and tells when one is added, removed or validated.
    /// </summary>
    public interface IUserIdentityManager : IUserIdentityReader
    {
        void SetUserInfo(IUser user, UserInfo userInfo);
        void SetUserPinCreated(IUser user);
        void SetRefreshToken(IUser user, string refreshToken);
        void RemoveUser(IUser user);
        void RemoveUsersOfEmail(string emailAddress);

        event EventHandler<IdentityAddedEventArgs> IdentityAdded;
        event EventHandler<IdentityRemovedEventArgs> IdentityRemoved;
        event EventHandler<IdentityValidatingEventArgs> IdentityValidating;
    }
}
