/*
 * Keeps a JSON-RPC endpoint reachable over a WebSocket connection that it opens, watches and
 * reopens. Start connects and subscribes to network address changes, and Stop unsubscribes,
 * disconnects and drops the reconnect timer; these, the reconnect scheduler and the timer callback
 * all serialize on lockObj and honour the started flag. Socket events drive the rest. A binary
 * "RoutingKeyPlease" message is answered with the routing key, an authorization string and JSON
 * client info. Text messages are parsed as requests on the thread pool, offered to registered
 * handlers in order, and answered unless their id is zero. Errors and closes schedule reconnects
 * with randomized exponential backoff that resets on open, and state changes are reported through
 * ConnectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public sealed class WebSocketExchangeClient : IJsonRpcExchange, IDisposable
    {
        public class ConnectionChangedEventArgs : EventArgs
        {
            public bool Connected { get; set; }
        }

        /// <summary>
        /// Yields a random multiplier below a limit that doubles on each call. With floor 1 and
        /// ceiling 6, as the field uses, the limit runs 2, 4, 8, 16, 32, 64, 64, and Next returns a
        /// value from 0 up to one less than the limit.
        /// </summary>
        private class ExponentialBackoff
        {
            private readonly int _min;
            private readonly int _max;
            private int _current;
            private Random _random = new Random();

            public ExponentialBackoff(int floor = 0, int ceiling = 6)
            {
                // Both exponents must be non-negative; zero is accepted and gives a limit of 1.
                if (floor < 0 || ceiling < 0)
                {
                    throw new ArgumentException("'floor' and 'ceiling' must be positive number.");
                }
                _min = 1 << floor;
                _max = 1 << ceiling;
                Reset();
            }

            public void Reset()
            {
                _current = _min;
            }

            public int Next()
            { 
                // The value is drawn before the limit doubles, so the first call after Reset uses
                // _min. Example: _min 2 and ReconnectDelayInSeconds 2 give a first delay of 0 or 2
                // seconds.
                int selected = _random.Next(_current);
                Logger.Info("[ExponentialBackoff.Next] Select a random value less than {0}. Result: {1}", _current, selected);
                // Capping at _max stops the growth, so a limit of 64 stays 64 on later calls.
                _current = Math.Min(_max, _current * 2);
                return selected;
            }
        }

        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        public string ServerUri { get; private set; }

        public string RoutingKey { get; private set; }

        public WebProxy Proxy
        {
            // The provider is invoked on every read, so proxy changes made elsewhere are picked up
            // by the next Connect.
            get { return proxyProvider != null ? proxyProvider() : null; }
        }

        /// <summary>
        /// Multiplied by the backoff value to get seconds; the constructor sets it to 2.
        /// </summary>
        public int ReconnectDelayInSeconds { get; set; }

        public IAuthorizationProvider AuthorizationProvider { get; set; }

        public Func<IDictionary<string, string>> AdditionalClientInfoProvider { get; set; }

        public Action<IDictionary<string, string>> FilterClientInfo { get; set; }

        public static bool WebSocketSupported
        {
            get
            {
                // True on any non-Windows-NT platform, and on Windows NT only from version 6.2
                // upward.
                return Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version >= new Version(6, 2);
            }
        }

        /// <summary>
        /// When setting proxyProvider to null, it behaves the same as always return a null Proxy.
        /// It's good to have the Proxy be specified with a proxyProvider lambda rather than a value.
        /// This allows to dynamically handle any proxy changes configured from outside of this class.
        /// </summary>
        public WebSocketExchangeClient(string serverUri, String routingKey, 
            Func<WebProxy> proxyProvider = null, bool? bypassServerCertificateCheck = null,
            int? clientChannel = null)
        {
            // An empty string is rejected with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(serverUri))
            {
                throw new ArgumentNullException("serverUri");
            }

            if (string.IsNullOrEmpty(routingKey))
            {
                throw new ArgumentNullException("routingKey");
            }

            // Substituting a lambda that returns null means Proxy never has to check the provider
            // itself.
            this.proxyProvider = proxyProvider ?? (() => { return null; });
            this.bypassServerCertificateCheck = bypassServerCertificateCheck;
            ServerUri = serverUri;
            // to support multiple connections from one client, use routing key with a auto-increment ChannelId
            RoutingKey = routingKey + "#" + (clientChannel ?? Interlocked.Increment(ref autoIncrementClientChannel)).ToString();
            Name = RoutingKey;
            ReconnectDelayInSeconds = 2;

            Logger.Info("[WebSocketExchangeClient.ctor] Constructed with serverUri={0}, routingKey={1}, proxy={2}",
                ServerUri, RoutingKey, Proxy?.Address);
        }

        /// <summary>
        /// Wraps the fixed proxy in a lambda; the certificate bypass stays null and is treated as
        /// false when connecting.
        /// </summary>
        public WebSocketExchangeClient(string serverUri, String routingKey, 
            WebProxy proxy = null, int? clientChannel = null) :
                this(serverUri, routingKey, () => proxy, clientChannel: clientChannel)
        {
        }

        public void Start()
        {
            lock (lockObj)
            {
                // The started flag makes repeated Start calls no-ops; Connect returns before the
                // socket has actually opened.
                if (started)
                {
                    return;
                }
                started = true;

                Connect();

                // Recording the start time makes network-change events in the next 20 seconds get
                // skipped.
                lastNetworkChange = Environment.TickCount;
                NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                if (!started)
                {
                    return;
                }

                // Clearing started first turns any later ScheduleReconnect, ReconnectCallback or
                // OnNetworkChanged call into a no-op.
                started = false;
                NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                Disconnect();
                // Exchange takes the timer out of the field before it is disposed.
                var timerTemp = Interlocked.Exchange(ref reconnectTimer, null);
                timerTemp?.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        JsonRpcResponse IJsonRpcExchange.SendToRemote(JsonRpcRequest request)
        {
            // Calls made through IJsonRpcExchange always throw; this client only answers requests
            // from the remote side.
            throw new NotImplementedException("Forward invoke not implemented");
        }

        public void AddRemoteRequestHandler(IJsonRequestHandler handler)
        {
            // Handlers are consulted in the order they were added.
            requestHandlers.Add(handler);
        }

        public string Name { get; private set; }

        #region private

        private bool IsReconnectionScheduled => reconnectTimer != null;

        /// <summary>
        /// A negative delay, the default, means the backoff decides; 0 reconnects at once; other
        /// values are used as given. One timer is reused, so a second call before it fires only
        /// moves its due time, and the infinite period makes it fire once.
        /// </summary>
        private void ScheduleReconnect(int delayInSeconds = -1)
        {
            lock (lockObj)
            {
                if (!started)
                {
                    return;
                }

                if (delayInSeconds < 0)
                {
                    // Example: a backoff value of 3 with ReconnectDelayInSeconds 2 gives 6
                    // seconds.
                    delayInSeconds = exponentialBackoff.Next() * ReconnectDelayInSeconds;
                }

                Logger.Info("[WebSocketExchangeClient.ScheduleReconnect] Will reconnect in {0} seconds.", delayInSeconds);

                reconnectTimer = reconnectTimer ?? new Timer(ReconnectCallback);
                reconnectTimer?.Change(delayInSeconds * 1000, Timeout.Infinite);
            }
        }

        private void ReconnectCallback(object state)
        {
            lock (lockObj)
            {
                if (!started)
                {
                    return;
                }

                Logger.Info("[WebSocketExchangeClient.Reconnect] Reconnecting...");
                // Disconnect runs first because Connect returns early while a client is still set.
                Disconnect();
                Connect();
                // The timer is disposed from its own callback and cleared, so the next
                // ScheduleReconnect creates a fresh one.
                reconnectTimer?.Dispose();
                reconnectTimer = null;
            }
        }

        private void Connect()
        {
            // Connect does nothing while a client exists; callers must Disconnect first to get a
            // new one.
            if (webSocketClient != null)
            {
                return;
            }

            Uri uri = new Uri(ServerUri);

            webSocketClient = new WebSocketClient(uri, Proxy, bypassServerCertificateCheck ?? false);

            webSocketClient.OnOpen += WebSocketClient_OnOpen;
            webSocketClient.OnError += WebSocketClient_OnError;
            webSocketClient.OnClose += WebSocketClient_OnClose;
            webSocketClient.OnMessage += webSocketClient_OnMessage;

            // The task is not awaited; on failure WebSocketClient raises its error event before
            // rethrowing, and the result arrives through these handlers.
            webSocketClient.ConnectAsync();
            // no need to wait for reply. OnOpen would be raised once connection is established.
        }

        private void Disconnect()
        {
            if (webSocketClient != null)
            {
                // Handlers are removed before closing, so closing this old client does not trigger
                // a reconnect or a state report.
                webSocketClient.OnOpen -= WebSocketClient_OnOpen;
                webSocketClient.OnError -= WebSocketClient_OnError;
                webSocketClient.OnClose -= WebSocketClient_OnClose;
                webSocketClient.OnMessage -= webSocketClient_OnMessage;
                webSocketClient.DisconnectAsync();
                webSocketClient = null;
                // With the field now null the recorded state becomes 0, reporting a disconnect if
                // the last report was connected.
                UpdateConnectionState();
            }
        }

        private void WebSocketClient_OnOpen(object sender, EventArgs e)
        {
            // A successful open resets the backoff, so the next failure starts again from the
            // smallest range.
            exponentialBackoff.Reset();
            UpdateConnectionState();
        }

        private void WebSocketClient_OnError(object sender, ErrorEventArgs e)
        {
            Logger.Warning("[WebSocketExchangeClient.WebSocketClient_OnError] error: " + e.Message);
            // The close handler is detached so a close that follows this error does not schedule a
            // second reconnect.
            webSocketClient.OnClose -= WebSocketClient_OnClose;
            ScheduleReconnect();
        }

        private void WebSocketClient_OnClose(object sender, CloseEventArgs e)
        {
            Logger.Info("[WebSocketExchangeClient.WebSocketClient_OnClose] reason: " + e.Reason);
            UpdateConnectionState();
            // A "Forbidden" close waits 30 * 60 = 1800 seconds; any other reason uses the backoff.
            ScheduleReconnect(e.Reason == "Forbidden" ? 30 * 60 : -1);
        }

        private void webSocketClient_OnMessage(object sender, MessageEventArgs e)
        {
            if (e.IsText)
            {
                // Text requests are handled on the thread pool, and exceptions are logged there
                // rather than escaping the work item.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        HandleMessage(e);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("[WebSocketExchangeClient.webSocketClient_OnMessage] Exception: {0}", ex.Message);
                    }
                });
                return;
            }

            if (e.IsBinary)
            {
                // Binary control messages are newline-separated: the first line names the
                // protocol, the optional second line is what the authorization provider signs.
                // Example: "RoutingKeyPlease\nxyz" signs "xyz"; a single line signs
                // "RoutingKey:abc#1".
                string[] messageStr = Encoding.UTF8.GetString(e.RawData).Split(new[] { '\n' });
                string protocol = messageStr.FirstOrDefault();
                string split = messageStr.Length > 1 ? messageStr[1] : null;

                if (protocol == "RoutingKeyPlease")
                {
                    string routingInfo = "RoutingKey:" + RoutingKey;
                    string authorization = AuthorizationProvider?.GetAuthorization(split ?? routingInfo);

                    string extendedInfo = PrepareRoutingInfo();

                    // The reply has three lines; string.Join writes a null authorization, as when
                    // no provider is set, as an empty line.
                    string connectMessage = string.Join("\n", new [] { routingInfo, authorization, extendedInfo });
                    webSocketClient.SendAsync(Encoding.UTF8.GetBytes(connectMessage));
                    Logger.Info("[WebSocketExchangeClient.webSocketClient_OnMessage] Connected to cloud with routing key: " + RoutingKey);
                }
            }
        }

        private void HandleMessage(MessageEventArgs e)
        {
            // An empty body or a JSON null deserializes to null and is skipped below.
            JsonRpcRequest request = JsonConvert.DeserializeObject<JsonRpcRequest>(e.ReadAsString());
            Logger.Info("[WebSocketExchangeClient.HandleMessage] {0}", request?.Method);
            if (request == null)
            {
                Logger.Warning("[WebSocketExchangeClient.HandleMessage] Skip empty request.");
                return;
            }

            JsonRpcResponse response = null;
            // The first handler to return a non-null response wins, and later handlers are not
            // called.
            foreach (IJsonRequestHandler handler in requestHandlers)
            {
                response = handler.Process(request);
                if (response != null)
                {
                    break;
                }
            }

            if (response == null)
            {
                // When no handler answers, the reply is a MethodNotFound error carrying the
                // request's id.
                response = new JsonRpcResponse
                {
                    Id = request.Id,
                    Error = new JsonRpcError
                    {
                        Code = JsonRpcErrorCode.MethodNotFound,
                        Message = "Method not found"
                    }
                };

                Logger.Error("[WebSocketExchangeClient.HandleMessage] Method not found: " + request.Method);
            }

            // broadcast request always got a id of zero
            if (request.Id == 0)
            {
                Logger.Info("[WebSocketExchangeClient.HandleMessage] Broadcast message processed. Method:{0}", request.Method);
                return;
            }

            // The response is serialized with the shared settings and sent without awaiting.
            webSocketClient.SendAsync(JsonConvert.SerializeObject(response, Defaults.SerializationSettings));
        }

        private void UpdateConnectionState()
        {
            // The current client is encoded as 1 when connected and 0 otherwise, and Exchange
            // returns the old value, so the event fires only on a change. Example: an open moves 0
            // to 1 and raises Connected = true; a later open with nothing in between raises
            // nothing.
            int previous = Interlocked.Exchange(ref lastConnectionState, webSocketClient?.State == WebSocketBaseState.Connected ? 1 : 0);
            if (lastConnectionState != previous)
            {
                ConnectionChangedEventArgs e = new ConnectionChangedEventArgs
                {
                    Connected = lastConnectionState > 0
                };
                ConnectionChanged?.Invoke(this, e);
            }
        }

        private string PrepareRoutingInfo()
        {
            string connectorVersion = GetConnectorVersion();
            string ipAddress, subnet;
            GetConnectorIpAndSubnet(out ipAddress, out subnet);
            // A dictionary from the provider is filled in place, and these three keys overwrite
            // any entries of the same name; FilterClientInfo then sees the final set and can edit
            // it before serialization.
            IDictionary<string, string> extendedInfo = AdditionalClientInfoProvider?.Invoke() ?? new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(ipAddress))
            {
                extendedInfo["IpAddress"] = ipAddress;
            }

            if (!string.IsNullOrEmpty(subnet))
            {
                extendedInfo["Subnet"] = subnet;
            }

            if (!string.IsNullOrEmpty(connectorVersion))
            {
                extendedInfo["ConnectorVersion"] = connectorVersion;
            }

            FilterClientInfo?.Invoke(extendedInfo);

            return JsonConvert.SerializeObject(extendedInfo);
        }

        private void GetConnectorIpAndSubnet(out string ipAddress, out string subnet)
        {
            ipAddress = subnet = null;
            try
            {
                // Looks up the local endpoint used to reach the server, falling back to a general
                // local address; any exception leaves both values null, so those keys are left
                // out.
                var localHost = Utilities.GetLocalEndpoint(ServerUri, 2000) ?? Utilities.GetLocalIpAddress();
                var serverIp = Utilities.GetIPv4FromNetworkInterfaces(localHost);
                if (serverIp != null)
                {
                    ipAddress = serverIp.ToString();
                    subnet = Utilities.GetSubnetFromLocalAddress(serverIp);
                }
            }
            catch
            {
            }
        }

        private string GetConnectorVersion()
        {
            // Reads the AssemblyFileVersion of the executing assembly; when the attribute is
            // missing the result is null and no ConnectorVersion key is added.
            return Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true)
                .OfType<AssemblyFileVersionAttribute>().FirstOrDefault()?.Version;
        }

        private void OnNetworkChanged(object sender, EventArgs e)
        {
            if (!started)
            {
                return;
            }

            // limit the check to every 20s at most, since OnNetworkChanged would be invoked many times while machine woke up.
            if (Math.Abs(Environment.TickCount - lastNetworkChange) < 20000)
            {
                Logger.Info("[WebSocketExchangeClient.OnNetworkChanged] Skip since too close to last check.");
                return;
            }

            // The timestamp moves only when a check actually runs, so the 20-second window counts
            // from the last check, not from the last event.
            lastNetworkChange = Environment.TickCount;

            Logger.Info("[WebSocketExchangeClient.OnNetworkChanged] Checking connection...");
            // A missing or unconnected client triggers an immediate reconnect, which
            // ScheduleReconnect still refuses once started is false.
            if (webSocketClient?.State != WebSocketBaseState.Connected)
            {
                ScheduleReconnect(0); // reconnect now
            }
            else
            {
                Logger.Info("[WebSocketExchangeClient.OnNetworkChanged] Connection is ok.");
            }
        }

        #endregion

        #region fields
        private bool started;
        private readonly object lockObj = new object();
        private WebSocketClient webSocketClient;
        /// <summary>
        /// Holds the single pending reconnect timer, or null when none is scheduled.
        /// </summary>
        private Timer reconnectTimer;
        private readonly ExponentialBackoff exponentialBackoff = new ExponentialBackoff(1, 6);
        /// <summary>
        /// Set when the instance is built and again in Start; OnNetworkChanged compares it with the
        /// current tick count.
        /// </summary>
        private int lastNetworkChange = Environment.TickCount;

        private readonly Func<WebProxy> proxyProvider;

        private readonly bool? bypassServerCertificateCheck;

        /// <summary>
        /// Holds 1 when the last report said connected and 0 otherwise; UpdateConnectionState swaps
        /// it with Interlocked.
        /// </summary>
        private int lastConnectionState;

        private readonly List<IJsonRequestHandler> requestHandlers = new List<IJsonRequestHandler>();
        /// <summary>
        /// Shared by all instances and advanced only when a constructor gets no clientChannel.
        /// </summary>
        private static int autoIncrementClientChannel;
        #endregion
    }
}
