/*
 * Hosts WebSocket clients as routable JSON-RPC peers. AllowConnection admits a connection only
 * under the connection and worker-thread limits. HandOverAsync then wraps the socket in a
 * WebSocketSession, which asks for a routing key and waits up to 30 s for a binary "RoutingKey:"
 * reply carrying an optional auth line and JSON properties. Authorized sessions live in
 * webSocketSessions, keyed by routing key. A route's RoutableJsonRpcExchange either broadcasts to
 * every matching session, or sends to one chosen session and blocks until OnResponseArrive matches
 * a text reply by Id or SendTimeout passes. Stop relies on the server object that Start creates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public partial class WebSocketExchangeServer : IConnectionSessionHost, IWebSocketSessionManager
    {
        private WebSocketServer webSocketServer;
        private IAuthorizationValidator authorizationValidator;
        /// <summary>
        /// Holds authorized sessions only, keyed by the text after "RoutingKey:"; sockets still
        /// authenticating are not in here and are not counted by SessionCount.
        /// </summary>
        private ConcurrentDictionary<string, WebSocketSession> webSocketSessions = new ConcurrentDictionary<string, WebSocketSession>();
        /// <summary>
        /// Shared by every session and keyed only by request Id, so outstanding requests need
        /// distinct Ids; a second entry with the same Id replaces the first.
        /// </summary>
        private ConcurrentDictionary<int, RpcMessageEntry> pendingRequests = new ConcurrentDictionary<int, RpcMessageEntry>();
        private SessionSelector localSessionSelector = new SessionSelector();
        private TimeSpan sendTimeOut = TimeSpan.FromSeconds(15);

        public Uri ListeningUri { get; private set; }
        public int ListeningPort { get { return this.ListeningUri.Port; } }
        public string ListeningPath { get { return this.ListeningUri.AbsolutePath; } }
        public TimeSpan SendTimeout
        {
            get { return this.sendTimeOut; }
            // Zero or negative values are ignored and the previous timeout is kept.
            set { if (value > TimeSpan.Zero) { this.sendTimeOut = value; } }
        }
        public int ConnectionLimit { get; }
        public int WorkerThreadLimit { get; set; } // 0 for Not partitially used
        public TimeSpan WaitTime { get; }

        /// <summary>
        /// Defaults are 250 connections and a 1 s WaitTime; an unparsable URI string makes the Uri
        /// constructor throw here.
        /// </summary>
        public WebSocketExchangeServer(string listeningUri, IAuthorizationValidator validator = null, int connectionLimit = 250, TimeSpan? waitTime = null)
        {
            this.ListeningUri = new Uri(listeningUri);
            this.authorizationValidator = validator;
            this.ConnectionLimit = connectionLimit;
            this.WaitTime = waitTime ?? TimeSpan.FromSeconds(1);
        }

        public void Start()
        {
            // The server hands itself over as the IWebSocketSessionManager, so the listener can
            // call back into AllowConnection and HandOverAsync.
            this.webSocketServer = new WebSocketServer(this, this.ListeningUri);
            this.webSocketServer.Start();
            Logger.Info("[WebSocketExchangeServer.Start] Websocket started. Listening on {0}", this.ListeningUri);
        }

        public void Stop()
        {
            // Throws NullReferenceException if Start was never called, because webSocketServer is
            // only assigned there.
            this.webSocketServer.Stop();
            Logger.Info("[WebSocketExchangeServer.Stop] Websocket stopped");
        }

        public event EventHandler<ConnectionSessionEventArgs> SessionAdded;

        public event EventHandler<ConnectionSessionEventArgs> SessionRemoved;

        public event EventHandler<SessionRejectedEventArgs> SessionRejected;

        public int SessionCount
        {
            get { return this.webSocketSessions.Count; }
        }

        public IEnumerable<string> ListSessions()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so later session changes are not
            // reflected in the returned collection.
            return this.webSocketSessions.Keys;
        }

        public IEnumerable<IConnectionSession> ListSessionDetails()
        {
            return this.webSocketSessions.Values;
        }

        public IConnectionSession GetSession(string sessionId)
        {
            return this.GetSessionInternal(sessionId);
        }

        public bool ContainsSession(string sessionId)
        {
            return this.webSocketSessions.ContainsKey(sessionId);
        }

        public void CloseSession(string sessionId)
        {
            // An unknown id leaves session null and does nothing, while a null id makes
            // ConcurrentDictionary throw ArgumentNullException.
            this.webSocketSessions.TryGetValue(sessionId, out WebSocketSession session);
            session?.Close();
        }

        public string FindSessionId(string route, RouteSelection routeSelection)
        {
            // Passes the whole server to the selector and returns the key it picks; SendToRemote
            // then resolves that key through GetSessionInternal.
            return this.localSessionSelector.SelectSession(this, route, routeSelection);
        }

        public IJsonRpcExchange GetJsonRpcExchange(string routingKey, RouteSelection routeSelection)
        {
            // No session is resolved here, so an exchange can be created before any client with
            // that route connects. The AnyMatched default applies only when the call goes through
            // IConnectionSessionHost.
            return new RoutableJsonRpcExchange(this, routingKey, routeSelection);
        }

        public bool AllowConnection(out HttpStatusCode? httpStatusCode, out string errorMessage)
        {
            httpStatusCode = null;
            errorMessage = null;

            SessionRejectionReason? rejectReason = null;
            // The connection limit is checked first. With a limit of 250 and 250 authorized
            // sessions, the reason is AtConnectionLimit whatever the thread count.
            if (this.SessionCount >= this.ConnectionLimit)
            {
                rejectReason = SessionRejectionReason.AtConnectionLimit;
            }
            else if (this.WorkerThreadLimit > 0 && WebSocketExchangeServer.GetWorkerThreadCount() > this.WorkerThreadLimit)
            {
                // Only reached when the limit is positive, and GetWorkerThreadCount may return a
                // value up to about 2 s old.
                rejectReason = SessionRejectionReason.AtWorkerThreadLimit;
            }

            if (rejectReason != null)
            {
                // Handlers run synchronously on the thread that is admitting the connection,
                // before the rejection is returned.
                this.SessionRejected?.Invoke(this, new SessionRejectedEventArgs(rejectReason.Value));
                httpStatusCode = HttpStatusCode.ServiceUnavailable;
                // The message is the enum name, such as "AtWorkerThreadLimit", sent with HTTP 503.
                errorMessage = rejectReason.ToString();
                return false;
            }

            return true;
        }

        public async Task HandOverAsync(IWebSocket websocket)
        {
            // The returned task completes only when authentication succeeds, is refused, or hits
            // the 30 s timeout.
            WebSocketSession newSession = new WebSocketSession(this, websocket);

            // the session registers itself with the server once authorized
            await newSession.AuthenticateClientAynsc();
        }

        private WebSocketSession GetSessionInternal(string routingKey)
        {
            WebSocketSession session = null;
            // Null is mapped to "" because ConcurrentDictionary rejects null keys. A null key from
            // the selector therefore yields a null session instead of an exception.
            this.webSocketSessions.TryGetValue(routingKey ?? "", out session);
            return session;
        }
		
        private void OnResponseArrive(JsonRpcResponse response)
        {
            // TryRemove releases at most one waiter per Id. A reply arriving after SendToRemote's
            // timeout removal lands in the else branch.
            if(this.pendingRequests.TryRemove(response.Id, out RpcMessageEntry messageEntry))
            {
                // Response is stored before Set, so the waiter reads it as soon as Wait returns
                // true.
                messageEntry.Response = response;
                messageEntry.ReadyEvent.Set();
            }
            else
            {
                Logger.Error("[WebSocketExchangeServer.OnResponseArrive] Unsolicited response received. Id:{0}", response.Id);
            }
        }
		
        private void AddWebSocketSession(WebSocketSession session)
        {
            // The indexer replaces any existing session with the same key, and the replaced socket
            // stays open but is no longer reachable by key.
            this.webSocketSessions[session.RoutingKey] = session;
            this.SessionAdded?.Invoke(this, new ConnectionSessionEventArgs(session));
            Logger.Info($"[WebSocketExchangeServer.AddWebSocketSession] Authenticated session count:{this.webSocketSessions.Count}");
        }
		
        private void RemoveWebSocketSession(WebSocketSession session)
        {
            // A session that never sent a valid routing key has a null RoutingKey.
            if(session.RoutingKey == null)
            {
                return;//not even joined the internal map, ignore
            }
            this.webSocketSessions.TryRemove(session.RoutingKey ?? "", out WebSocketSession removedValue);
            if (removedValue != null)
            {
                // double check
                if (removedValue.ID == session.ID)
                {
                    Logger.Info("[WebSocketExchangeServer] Session removed : " + session.RoutingKey);
                    this.SessionRemoved?.Invoke(this, new ConnectionSessionEventArgs(removedValue));
                }
                else
                {
                    // The removed entry belonged to a newer session with the same key, so it is
                    // put back. For example, A registers "x", B registers "x" and replaces A, then
                    // A closes: B is removed, the Ids differ, and B is restored.
                    this.webSocketSessions.TryAdd(removedValue.RoutingKey, removedValue);
                }
            }
            else
            {
                // Reached on a second removal for the same session, as when both OnError and
                // OnClose run, or when a newer session was already removed under that key.
                Logger.Warning("[WebSocketExchangeServer.RemoveWebSocketSession] '{0}' already removed.", session.RoutingKey);
            }
        }
        
        private void BroadCast(string route, string request)
        {
            int connectionCount = 0;

            // A prefix match using String.StartsWith: route "plant1" matches "plant1", "plant1/a"
            // and also "plant10", and "" matches every session. Enumerating a ConcurrentDictionary
            // does not throw when sessions change meanwhile.
            foreach (var session in this.webSocketSessions.Where(x => x.Key.StartsWith(route)).Select(x => x.Value))
            {
                try
                {
                    // SendString starts an unawaited send, so the count reflects sends started,
                    // and the catch sees only exceptions thrown synchronously.
                    session.SendString(request);
                    connectionCount++;
                }
                catch
                {
                }                
            }

            Logger.Info("[WebSocketExchangeServer.BroadCast] Message posted to {0}, Connection count:{1}", route, connectionCount);
        }

        /// <summary>
        /// Static cache shared by all server instances; TickCount is in milliseconds.
        /// </summary>
        private static int lastThreadCountUpdate = Environment.TickCount;
        private static int lastWorkerThreadCount = 0;

        private static int GetWorkerThreadCount()
        {
            // Int subtraction keeps the elapsed time correct across TickCount wraparound. Calls
            // within 2 s of type initialization return the initial 0.
            if ((Environment.TickCount - lastThreadCountUpdate) > 2000) // this is for most cases, <2s, and cheap
            {
                // Docs says: The "Available" functions retrieve the difference between the maximum number and the currently active number.
                ThreadPool.GetMaxThreads(out var m, out var n);
                ThreadPool.GetAvailableThreads(out var mAvail, out var nAvail);
                // Busy workers equal maximum minus available, so a maximum of 100 with 60
                // available gives 40.
                lastWorkerThreadCount = m - mAvail;
                lastThreadCountUpdate = Environment.TickCount;
            }

            return lastWorkerThreadCount;
        }

        private sealed class RpcMessageEntry : IDisposable
        {
            public DateTime Timestamp;
            public JsonRpcRequest Request;
            public JsonRpcResponse Response;
            /// <summary>
            /// Set by OnResponseArrive and waited on by SendToRemote; disposing the entry disposes
            /// this event.
            /// </summary>
            public ManualResetEventSlim ReadyEvent = new ManualResetEventSlim();

            public RpcMessageEntry(JsonRpcRequest request)
            {
                this.Timestamp = DateTime.UtcNow;
                this.Request = request;
            }

            public void Dispose()
            {
                this.ReadyEvent.Dispose();
            }
        }

        private sealed class RoutableJsonRpcExchange : IJsonRpcExchange
        {
            private readonly WebSocketExchangeServer _server;
            private readonly string _routingKey;
            private readonly RouteSelection _routeSelection;

            public RoutableJsonRpcExchange(WebSocketExchangeServer server, string routingKey, RouteSelection routeSelection)
            {
                this._server = server;
                this._routingKey = routingKey;
                this._routeSelection = routeSelection;

                this.Name = routingKey;
            }
            public string Name { get; private set; }

            public JsonRpcResponse SendToRemote(JsonRpcRequest request)
            {
                Logger.Info("[RoutableJsonRpcExchange.SendToRemote] method:{0}, routingKey:{1}, strategy:{2}", request.Method, this._routingKey, this._routeSelection);

                if (this._routeSelection == RouteSelection.Broadcast)
                {
                    // broadcast don't care possible responses
                    request.Id = 0;
                    // Overwrites the caller's request Id with 0. Any client reply with Id 0 finds
                    // no pending entry and is logged as unsolicited.
                    _server.BroadCast(this._routingKey, JsonConvert.SerializeObject(request));
                    // The result carries only Id 0, with no result or error.
                    return new JsonRpcResponse { Id = 0 }; // empty
                }
                else //target connected remote
                {
                    var targetSessionId = _server.FindSessionId(this._routingKey, this._routeSelection);

                    // If no session fits the route, the key may be null or stale, and both cases
                    // give a null session here.
                    WebSocketSession session = _server.GetSessionInternal(targetSessionId);

                    if (session == null)
                    {
                        string reason = "The specified session is not found: " + this._routingKey;
                        Logger.Info("[RoutableJsonRpcExchange.SendToRemote] {0}", reason);
                        // Code 1 marks the not-found case, while the timeout exception below sets
                        // no Code.
                        throw new JsonRpcException(reason, new KeyNotFoundException()) { Code = 1 };
                    }

                    string json = JsonConvert.SerializeObject(request);

                    using (var msg = new RpcMessageEntry(request))
                    {
                        // Registered before sending, so a reply that arrives immediately still
                        // finds its entry.
                        this._server.pendingRequests[request.Id] = msg;
                        session.SendString(json);

                        // Blocks the calling thread for up to SendTimeout, 15 s by default.
                        if (msg.ReadyEvent.Wait(this._server.SendTimeout))
                        {
                            // The using block disposes the entry's event after Response has been
                            // read.
                            return msg.Response;
                        }
                        else
                        {
                            // Removing the entry on timeout means a later reply is logged as
                            // unsolicited instead of being delivered.
                            this._server.pendingRequests.TryRemove(request.Id, out RpcMessageEntry useless);
                            string reason = "Timed out waiting for client to respond: " + this._routingKey;
                            Logger.Info("[RoutableJsonRpcExchange.SendToRemote] {0}", reason);
                            throw new JsonRpcException(reason, new TimeoutException());
                        }
                    }

                }  
            }

            public void AddRemoteRequestHandler(IJsonRequestHandler handler)
            {
                // Server-side exchanges only send requests outward, so registering a handler
                // always throws.
                throw new NotSupportedException();
            }

        }

        private sealed partial class WebSocketSession : IConnectionSession
        {
            private bool _authorized;
            private WebSocketExchangeServer _server;
            private IWebSocket _webSocket;
            private TaskCompletionSource<bool> _authenticateClientTask;
            private IDictionary<string, string> _properties;

            /// <summary>
            /// Through the interface, SessionId exposes the routing key and Tag exposes the
            /// internal ID.
            /// </summary>
            string IConnectionSession.SessionId { get { return this.RoutingKey; } }
            string IConnectionSession.Tag { get { return this.ID; } }
            DateTime IConnectionSession.StartTimeUtc { get; }
            IDictionary<string, string> IConnectionSession.Properties { get { return this._properties; } }

            public string RoutingKey { get; private set; }
            public string ID { get; }

            private void SetAdditionalInfo(string json)
            {
                try
                {
                    if (string.IsNullOrEmpty(json))
                    {
                        return;
                    }

                    // Each top-level JSON property becomes a string: {"site":"A","n":3} yields "A"
                    // and "3", and a nested object becomes its JSON text.
                    foreach (var property in JObject.Parse(json))
                    {
                        // A repeated key overwrites the earlier value.
                        this._properties[property.Key] = Convert.ToString(property.Value);
                    }
                }
                catch (Exception ex)
                {
                    // A parse failure keeps any properties already stored, and the session stays
                    // authorized.
                    Logger.Warning("[WebSocketSession.SetProperties] Failed parsing client's additional info. Exception:{0}", ex.Message);
                }
            }

            public async Task<bool> AuthenticateClientAynsc()
            {
                // The prompt goes out as a binary frame and is not awaited; the client must answer
                // in binary.
                this._webSocket.SendAsync(Encoding.UTF8.GetBytes(Constants.RoutingKeyPlease));

                int authenticationTimeout = 30000;
                Task<bool> authenticationTask = this._authenticateClientTask.Task;
                // If the auth task wins, its result is returned: true when OnMessage authorized
                // the client, false when it refused it.
                if (await Task.WhenAny(authenticationTask, Task.Delay(authenticationTimeout)) == authenticationTask)
                {
                    return authenticationTask.Result;
                }

                Logger.Warning($"[WebSocketSession.AuthenticateClientAynsc] Client authentication timed out in {authenticationTimeout} ms");
                // On timeout the socket is closed with reason "Forbidden".
                this._webSocket.CloseAsync(Constants.Forbidden);
                return false;
            }

            private void OnMessage(object sender, MessageEventArgs e)
            {
                // After authorization, every text frame is treated as a JSON-RPC response and
                // routed by Id; text sent before authorization is dropped.
                if (e.IsText)
                {
                    if (this._authorized)
                    {
                        JsonRpcResponse response;
                        try
                        {
                            response = JsonConvert.DeserializeObject<JsonRpcResponse>(e.ReadAsString());
                        }
                        catch (Exception ex)
                        {
                            // An unparsable text frame still becomes a response carrying a
                            // ParserError, so it goes through OnResponseArrive and the pending-Id
                            // lookup.
                            response = new JsonRpcResponse { Error = new JsonRpcError { Code = JsonRpcErrorCode.ParserError, Message = ex.Message } };
                        }
                        this._server.OnResponseArrive(response);
                    }
                    else
                    {
                        Logger.Warning("[WebSocketSession.OnMessage] Skip unauthorized request");
                    }
                }
                else if (e.IsBinary)
                {
                    try
                    {
                        // The payload is split on '\n'.
                        // "RoutingKey:plant1\ntoken\n{\"site\":\"A\"}" gives key "plant1", auth
                        // "token" and additional info {"site":"A"}.
                        string[] lines = Encoding.UTF8.GetString(e.RawData).Split('\n');
                        if (lines[0].StartsWith(Constants.RoutingKeyPrefix))
                        {
                            string auth = lines.Skip(1).FirstOrDefault();
                            // The validator receives the whole first line, prefix included, as its
                            // tag. With no validator, null == false is false, so the client is
                            // accepted; a missing auth line gives null auth.
                            if (this._server.authorizationValidator?.ValidateAuthorization(auth, lines[0]) == false)
                            {
                                throw new UnauthorizedAccessException("Unauthorized session: " + lines[0]);
                            }

                            this._authorized = true;
                            // A bare "RoutingKey:" gives the empty key "".
                            this.RoutingKey = lines[0].Substring(Constants.RoutingKeyPrefix.Length);
                            string additionalInfo = string.Join("\n", lines.Skip(2));
                            this.SetAdditionalInfo(additionalInfo);
                            // The auth task completes before the session is registered.
                            this._authenticateClientTask.TrySetResult(this._authorized);
                            this._server.AddWebSocketSession(this);
                            Logger.Info("[WebSocketSession.OnMessage] Session added. RoutingKey:{0}, AdditionalInfo:{1}", this.RoutingKey, additionalInfo);
                        }
                        else
                        {
                            Logger.Warning("[WebSocketSession.OnMessage] Unsolicited binary message received, length={0}", e.RawData.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("[WebSocketSession.OnMessage] Session Forbidden: {0}", ex.Message);
                        // Completing the task with false makes AuthenticateClientAynsc return
                        // false instead of waiting out the timeout.
                        this._authenticateClientTask.TrySetResult(false);
                        this._webSocket.CloseAsync(Constants.Forbidden);
                    }
                }
            }

            private void OnClose(object sender, CloseEventArgs e)
            {
                // Both close and error go through RemoveWebSocketSession, which tolerates repeated
                // calls.
                this._server.RemoveWebSocketSession(this);
            }

            private void OnError(object sender, ErrorEventArgs e)
            {
                this._server.RemoveWebSocketSession(this);
            }

            public void SendString(string data)
            {
                // Not awaited: returns once the send starts, so failures after that do not surface
                // to the caller.
                this._webSocket.SendAsync(data);
            }

            public void Close()
            {
                // Closes with a null reason, unlike the "Forbidden" used on rejection.
                this._webSocket.CloseAsync(null);
            }
        }
    }
}
