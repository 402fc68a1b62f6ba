/*
 * Accepts WebSocket connections through an HttpListener and hands each accepted socket to a
 * session manager. Start builds a listener prefix from the URI, then launches the accept loop in
 * the background without awaiting it. Stop sets a flag before stopping the listener, so the loop
 * reads the exception from its pending accept as a shutdown rather than an error. Each request is
 * either rejected (when it is not a WebSocket request or the manager refuses it) or upgraded and
 * wrapped.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class WebSocketServer
    {
        private readonly IWebSocketSessionManager _websocketSessionManager;
        private readonly Uri _listeningUri;
        private HttpListener _listener;
        private bool _listenerStopRequested;

        public WebSocketServer(IWebSocketSessionManager websocketSessionManager, Uri listeningUri)
        {
            this._websocketSessionManager = websocketSessionManager
                ?? throw new ArgumentNullException(nameof(websocketSessionManager));

            this._listeningUri = listeningUri
                ?? throw new ArgumentNullException(nameof(listeningUri));
        }

        public void Start()
        {
            var httpListenerPrefix = (_listeningUri.Scheme == Uri.UriSchemeHttps || _listeningUri.Scheme == "wss" ? "https://" : "http://") +
                _listeningUri.Authority + _listeningUri.LocalPath + "/";

            httpListenerPrefix = httpListenerPrefix.Replace("://localhost:", "://*:");

            _listener = new HttpListener();
            _listener.Prefixes.Add(httpListenerPrefix);
            _listener.Start();

#pragma warning disable CS4014 // fire & forget, run on background
            ListenerRoutine();
#pragma warning restore CS4014
        }

        public void Stop()
        {
            // The flag is set before the listener stops so that the loop's catch blocks already
            // see it when the pending accept fails.
            _listenerStopRequested = true;
            _listener?.Stop();
        }

        private async Task ListenerRoutine()
        {
            while (true)
            {
                try
                {
                    HttpListenerContext ctx = await _listener.GetContextAsync();
                    if (ctx.Request.IsWebSocketRequest)
                    {
                        // A refusal defaults to 503 when the manager supplies no status, and the
                        // message is sent as a plain-text body only when it is non-empty.
                        if (!_websocketSessionManager.AllowConnection(out HttpStatusCode? httpStatusCode, out string errorMessage))
                        {
                            ctx.Response.StatusCode = (int)(httpStatusCode ?? HttpStatusCode.ServiceUnavailable);

                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                ctx.Response.ContentType = "text/plain";
                                var outBuffer = Encoding.UTF8.GetBytes(errorMessage);
                                ctx.Response.ContentLength64 = outBuffer.Length;
                                await ctx.Response.OutputStream.WriteAsync(outBuffer, 0, outBuffer.Length);
                            }
                            ctx.Response.Close();
                            continue;//skip, close the connection           
                        }

                        // No subprotocol is requested, and the keep-alive interval is one minute.
                        HttpListenerWebSocketContext wsContext = await ctx.AcceptWebSocketAsync(null, TimeSpan.FromMinutes(1));
                        // The handover is not awaited, so the loop goes straight back to
                        // accepting.
                        this._websocketSessionManager.HandOverAsync(new WebSocketWrapper(wsContext.WebSocket));
                    }
                    else
                    {
                        ctx.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        ctx.Response.Close();
                    }
                }
                catch (HttpListenerException lsEx)
                {
                    // The loop exits only when a stop was requested; other failures are logged and
                    // accepting continues.
                    if (_listenerStopRequested)
                    {
                        Logger.Info("[WebSocketSessionManager.ListenerRoutine] Stopped");
                        break;
                    }
                    else
                    {
                        Logger.Error("[WebSocketSessionManager.ListenerRoutine] HttpListenerException. {0}", lsEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    if (_listenerStopRequested)
                    {
                        Logger.Info("[WebSocketSessionManager.ListenerRoutine] Stopped");
                        break;
                    }
                    Logger.Error("[WebSocketSessionManager.ListenerRoutine] exception. {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Adapts an accepted socket to WebSocketBase, atomically marking it connected and starting
        /// its receiver in the constructor.
        /// </summary>
        private class WebSocketWrapper : WebSocketBase
        {
            public WebSocketWrapper(WebSocket webSocket)
            {
                this._innerWebSocket = webSocket;
                System.Threading.Interlocked.Exchange(ref this._state, (int)(WebSocketBaseState.Connected));
                StartReceiver();
            }
        }
    }
}
