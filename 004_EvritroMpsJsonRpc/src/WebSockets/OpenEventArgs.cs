/*
 * Empty event data raised through WebSocketBase.RaiseOpenEvent.
 */
using System;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class OpenEventArgs : EventArgs
    {
    }
}
