/*
 * Defines event arguments that carry a required user for identity additions, removals and
 * validation. During validation, handlers can replace the refresh token or mark the identity
 * revoked.
 */
namespace ElteLix.SecurePullPrint.Core
{
    using System;
    using Evritro.Mps.SecurePullPrint.Interfaces;

    public class IdentityEventArgs : EventArgs
    {
        public IdentityEventArgs(IUser user)
        {
            // Every derived argument type therefore guarantees a non-null User.
            this.User = user ?? throw new ArgumentNullException(nameof(user));
        }

        public IUser User { get; }
    }

    public class IdentityAddedEventArgs : IdentityEventArgs
    {
        public IdentityAddedEventArgs(IUser user) : base(user)
        {
        }
    }

    public class IdentityRemovedEventArgs : IdentityEventArgs
    {
        public IdentityRemovedEventArgs(IUser user) : base(user)
        {
        }
    }

    public class IdentityValidatingEventArgs : IdentityEventArgs
    {
        public IdentityValidatingEventArgs(IUser user, string refreshToken) : base(user)
        {
            this.RefreshToken = refreshToken;
        }

        /// <summary>
        /// Settable so that a handler can hand back a different token.
        /// </summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// False until a handler sets it.
        /// </summary>
        public bool Revoked { get; set; }
    }
}
