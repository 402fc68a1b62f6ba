/*
 * Event data for a failed token request, carrying the user, the access token that was used and the
 * web exception.
 */
using System;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Interfaces;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    public class UserTokenErrorArgs : EventArgs
    {
        /// <summary>
        /// The user and the exception must be non-null, while the access token may be null.
        /// </summary>
        public UserTokenErrorArgs(IUser user, string accessToken, MpsWebException exception)
        {
            User = user ?? throw new ArgumentNullException(nameof(user));
            AccessToken = accessToken;
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        public IUser User { get; }
        public string AccessToken { get; }
        public MpsWebException Exception { get; }
    }
}
