/*
 * Event data carrying one IConnectionSession, set once at construction and read-only afterwards.
 */
using System;

namespace Evritro.Mps.JsonRpc
{
    public class ConnectionSessionEventArgs : EventArgs
    {
        public ConnectionSessionEventArgs(IConnectionSession session)
        {
            this.Session = session;
        }

        public IConnectionSession Session { get; }
    }
}
