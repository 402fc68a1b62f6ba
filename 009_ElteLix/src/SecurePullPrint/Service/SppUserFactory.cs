/*
 * Exposes the static UserFactory methods and the user hashing and domain normalization extensions
 * through the IUserFactory interface, so callers can depend on an injectable instance instead of
 * static helpers.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    class SppUserFactory : IUserFactory
    {
        public User UserFrom(string username, string domain, bool? isLocal = null) =>
            UserFactory.UserFrom(username, domain, isLocal);

        public User UserFrom(string username, string domain, IUserIdentityReader userIdentityReader, bool? isLocal = null) =>
            UserFactory.UserFrom(username, domain, userIdentityReader, isLocal);

        public void NormalizeUser(User user) => user.NormalizeLocalUserDomain();

        public string IdHash(User user) => user.IdHash();
    }
}
