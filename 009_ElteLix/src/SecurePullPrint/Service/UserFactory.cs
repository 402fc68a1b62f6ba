/*
 * Builds User objects from a name and domain and normalizes the domain at once, so later hashing
 * and comparisons see a consistent identity. Its overloads add an Id lookup or take their values
 * from a local user association.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    public static class UserFactory
    {
        public static IUserFactory Default { get; } = new SppUserFactory();

        public static User UserFrom(string username, string domain, bool? isLocal = null)
        {
            var displayName = new User
            {
                Name = username,
                Domain = domain,
                IsLocal = isLocal,
            };
            // Normalization runs before returning, so callers get a user whose domain is already
            // resolved.
            displayName.NormalizeLocalUserDomain();
            return displayName;
        }

        /// <summary>
        /// Creates the user and looks up its Id via the given <see cref="IUserIdentityReader"/>.
        /// </summary>
        public static User UserFrom(string username, string domain, IUserIdentityReader userIdentityReader, bool? isLocal = null)
        {
            var user = UserFrom(username, domain, isLocal);
            // Id stays null when the reader returns no info.
            user.Id = userIdentityReader.GetUserInfo(user)?.Id;
            return user;
        }

        public static User UserFrom(LocalUserAssociation association) =>
            UserFrom(association.UserName, association.DomainName, association.IsLocalUser);
    }
}
