/*
 * Close event data. WebSocketBase fills Reason with the peer's close description, which may be
 * null.
 */
using System;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(string reason)
        {
            this.Reason = reason;
        }

        public string Reason { get; }
    }
}
