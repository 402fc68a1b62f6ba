/*
 * Declares how a User is built from a name and domain, optionally checked against an identity
 * reader, normalized in place, and reduced to an id hash.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Creates normalized users (SppUserFactory, UserFactory.Default).
    /// </summary>
    public interface IUserFactory
    {
        User UserFrom(string username, string domain, bool? isLocal = null);

        User UserFrom(string username, string domain, IUserIdentityReader userIdentityReader, bool? isLocal = null);

        void NormalizeUser(User user);

        string IdHash(User user);
    }
}
