/*
 * Event data carrying the reason a session was rejected, fixed at construction.
 */
using System;

namespace Evritro.Mps.JsonRpc
{
    public class SessionRejectedEventArgs : EventArgs
    {
        public SessionRejectedEventArgs(SessionRejectionReason reason)
        {
            this.Reason = reason;
        }

        public SessionRejectionReason Reason { get; }
    }
}
