/*
 * Contracts between the socket transport and the session layer: a socket raises open, close,
 * message and error events and sends text or bytes, while the manager admits connections and then
 * takes over each accepted socket.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public interface IWebSocket
    {
        event EventHandler<OpenEventArgs> OnOpen;
        event EventHandler<CloseEventArgs> OnClose;
        event EventHandler<MessageEventArgs> OnMessage;
        event EventHandler<ErrorEventArgs> OnError;

        WebSocketBaseState State { get; }

        Task SendAsync(string message);
        Task SendAsync(byte[] data);
        Task CloseAsync(string reason = null);
    }

    public interface IWebSocketSessionManager
    {
        /// <summary>
        /// Returning false rejects the connection, and the out values carry the HTTP status and
        /// message to report.
        /// </summary>
        bool AllowConnection(out HttpStatusCode? httpStatusCode, out string errorMessage);

        Task HandOverAsync(IWebSocket websocket);
    }

    public enum WebSocketBaseState
    {
        Idle,
        Connecting,
        Connected,
        Disconnecting,
        Disconnected,
        Disposed,
    }
}
