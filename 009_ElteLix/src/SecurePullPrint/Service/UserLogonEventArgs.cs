/*
 * Event data carrying the IUser that logged on, exactly as passed to the constructor.
 */
using System;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    public class UserLogonEventArgs : EventArgs
    {
        public UserLogonEventArgs(IUser user)
        {
            User = user;
        }

        public IUser User { get; }
    }
}
