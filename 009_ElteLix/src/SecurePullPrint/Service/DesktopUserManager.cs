/*
 * Tracks which user is logged on to each desktop session, keyed by session id. Session logon and
 * logoff notifications add or remove one entry. Refresh rebuilds the whole map from the sessions
 * that IUsers currently reports, and ListLoggedOnUsers hands out a snapshot. IUserFactory builds
 * each user object from the session's name and domain plus the identity reader, and a successful
 * logon raises UserLoggedOn.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service
{
    internal class DesktopUserManager : IDesktopUserManager
    {
        /// <summary>
        /// Maps session id to user. A session id holds at most one user, and a later logon for the
        /// same id overwrites the earlier entry.
        /// </summary>
        private readonly ConcurrentDictionary<int, IUser> _users = new ConcurrentDictionary<int, IUser>();
        private readonly IUsers _usersSupport;
        private readonly IUserFactory _userFactory;
        private readonly IUserIdentityReader _userIdentityReader;
        /// <summary>
        /// Starts with an empty handler, so raising the event needs no null check.
        /// </summary>
        public event EventHandler<UserLogonEventArgs> UserLoggedOn = (a, b) => { };

        public DesktopUserManager(IUsers usersSupport, IUserFactory userFactory, IUserIdentityReader userIdentityReader)
        {
            _usersSupport = usersSupport ?? throw new ArgumentNullException(nameof(usersSupport));
            _userFactory = userFactory ?? throw new ArgumentNullException(nameof(userFactory));
            _userIdentityReader = userIdentityReader ?? throw new ArgumentNullException(nameof(userIdentityReader));
        }

        public void OnSessionLogon(int sessionId)
        {
            Logger.LogVerbose($"[DesktopUserManager.OnSessionLogon] Session {sessionId}");

            try
            {
                var desktopUser = _usersSupport.QueryUserSession(sessionId);
                var user = _userFactory.UserFrom(desktopUser.Name, desktopUser.Domain, _userIdentityReader);
                _users[sessionId] = user;

                Logger.Log($"[DesktopUserManager.OnSessionLogon] Session {sessionId}. User '{user}'");

                // Raised after the map is updated, so a handler that throws still leaves the user
                // recorded; its exception lands in the catch below.
                UserLoggedOn(this, new UserLogonEventArgs(user));
            }
            catch (Exception ex)
            {
                Logger.LogError($"[DesktopUserManager.OnSessionLogon] Ignore exception " + ex.Message);
            }
        }

        public void OnSessionLogoff(int sessionId)
        {
            Logger.LogVerbose($"[DesktopUserManager.OnSessionLogoff] Session {sessionId}");

            // A session with no entry leaves user null, and the log line below then shows an empty
            // name.
            _users.TryRemove(sessionId, out IUser user);

            Logger.Log($"[DesktopUserManager.OnSessionLogoff] Session {sessionId}. User '{user}'");
        }

        public IReadOnlyCollection<IUser> ListLoggedOnUsers()
        {
            // ToList copies the values, so later changes to the map do not alter the list the
            // caller gets.
            return _users.Values.ToList();
        }

        public void Refresh(bool dontThrow)
        {
            Logger.LogVerbose("[DesktopUserManager.Refresh]");

            try
            {
                // Users are all made before _users is cleared, so a failure there leaves the map as it was.
                var users = _usersSupport.ListDesktopUsers()
                    .Select(x => new { user = _userFactory.UserFrom(x.Name, x.Domain, _userIdentityReader), sessionId = x.SessionId }).ToList(); ;

                // Copy of the entries before the rebuild. Whatever is still left after the loop
                // belongs to sessions that are no longer reported.
                var pending = new Dictionary<int, IUser>(_users);
                _users.Clear();

                foreach (var item in users)
                {
                    _users[item.sessionId] = item.user;
                    pending.Remove(item.sessionId);
                }

                foreach (var user in pending.Values)
                {
                    Logger.Log($"[DesktopUserManager.Refresh] Remove user '{user}'. No OnSessionLogoff event for this user.");
                }
            }
            catch (Exception ex) when (dontThrow)
            {
                // With dontThrow false, the exception propagates to the caller instead.
                Logger.LogError("[DesktopUserManager.Refresh] Ignore exception: " + ex.Message);
            }
        }
    }
}
