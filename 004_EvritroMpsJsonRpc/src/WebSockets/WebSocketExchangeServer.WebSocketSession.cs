/*
 * Sets up the server's per-connection session: a new GUID string as ID, a pending authentication
 * result and an empty concurrent property map. It then subscribes the session to its socket's
 * message, close and error events.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public partial class WebSocketExchangeServer
    {
        private sealed partial class WebSocketSession
        {
            public WebSocketSession(WebSocketExchangeServer server, IWebSocket webSocket)
            {
                this._server = server;
                this._webSocket = webSocket;
                this.ID = Guid.NewGuid().ToString();
                // RunContinuationsAsynchronously keeps awaiters of this task from running inline
                // on the thread that sets its result.
                this._authenticateClientTask = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                this._properties = new ConcurrentDictionary<string, string>();

                this._webSocket.OnMessage += this.OnMessage;
                this._webSocket.OnClose += this.OnClose;
                this._webSocket.OnError += this.OnError;
            }
        }
    }
}
