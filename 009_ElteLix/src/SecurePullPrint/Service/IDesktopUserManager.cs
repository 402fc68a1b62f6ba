/*
 * Contract for tracking interactive desktop users: logon and logoff callbacks by session ID, a
 * logon event, a read-only list of logged-on users, and a refresh taking a dontThrow flag.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service
{
    public interface IDesktopUserManager
    {
        event EventHandler<UserLogonEventArgs> UserLoggedOn;
        void OnSessionLogon(int sessionId);
        void OnSessionLogoff(int sessionId);

        IReadOnlyCollection<IUser> ListLoggedOnUsers();

        void Refresh(bool dontThrow);
    }
}
