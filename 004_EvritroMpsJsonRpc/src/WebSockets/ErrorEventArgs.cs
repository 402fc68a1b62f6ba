/*
 * Error event data. WebSocketBase builds Message from a context text, a colon and the exception's
 * message, and keeps the exception itself.
 */
using System;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message, Exception exception)
        {
            this.Message = message;
            this.Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }
}
