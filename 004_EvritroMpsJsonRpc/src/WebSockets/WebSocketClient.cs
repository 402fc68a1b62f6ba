/*
 * Opens a client WebSocket to an absolute URI and hands the socket to the base class, which runs
 * the receiver and raises open, error, close and message events. ConnectAsync first moves the
 * shared _state from Idle to Connecting. It then picks a path by runtime: when
 * Environment.Version.Major is 4 it performs the HTTP upgrade itself with HttpWebRequest and
 * checks the 101 response by hand; otherwise it uses ClientWebSocket. Both paths store the socket
 * in _innerWebSocket and move _state to Connected, and only then does ConnectAsync start the
 * receiver and raise the open event. Any failure raises an error event, disposes the client and
 * rethrows.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class WebSocketClient : WebSocketBase
    {
        private readonly Uri _uri;
        private readonly IWebProxy _webProxy;
        private readonly bool _bypassServerCertificateCheck;

        /// <summary>
        /// Both sizes are 16384 bytes and are used only by the manual-upgrade path; ClientWebSocket
        /// keeps its own buffer defaults.
        /// </summary>
        private const int DefaultReceiveBufferSize = 0x4000; // 16k
        private const int DefaultClientSendBufferSize = 0x4000; // 16k
        /// <summary>
        /// Applied as the keep-alive interval on both connect paths.
        /// </summary>
        private static readonly TimeSpan DefaultClientKeepAliveInterval = TimeSpan.FromMinutes(5);

        static WebSocketClient()
        {
            if (Environment.Version.Major == 4)
            {
                WebSocket.RegisterPrefixes();
            }
        }

        public WebSocketClient(Uri uri, IWebProxy webProxy = null, bool bypassServerCertificateCheck = false)
        {
            // Both connect paths need a full address, so a null or relative URI is rejected before
            // any state is stored.
            if (uri == null || !uri.IsAbsoluteUri)
            {
                throw new ArgumentException("invalid absolute uri");
            }

            _uri = uri;
            _webProxy = webProxy;
            _bypassServerCertificateCheck = bypassServerCertificateCheck;
        }

        public async Task ConnectAsync()
        {
            // CompareExchange lets only one caller move Idle to Connecting, and it returns the
            // prior state. Example: a second call made while the first is still Connecting reads
            // Connecting, falls to default and gets InvalidOperationException.
            var status = (WebSocketBaseState)System.Threading.Interlocked.CompareExchange(ref _state, (int)WebSocketBaseState.Connecting, (int)WebSocketBaseState.Idle);
            switch (status)
            {
                case WebSocketBaseState.Idle:
                    break;

                case WebSocketBaseState.Disposed:
                    throw new ObjectDisposedException(GetType().FullName);

                default:
                    throw new InvalidOperationException("already started");
            }

            try
            {
                if (Environment.Version.Major == 4)
                {
                    await ConnectAsync_FrameworkRuntime().ConfigureAwait(false);
                }
                else
                {
                    await ConnectAsync_NetCoreRuntime().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // The error event is raised before Dispose so handlers see the failure first; the
                // original exception is then rethrown to the awaiting caller.
                RaiseErrorEvent(ex, "Connection Error");
                Dispose();
                throw;
            }

            // The receiver is started only after a path has set _innerWebSocket and switched
            // _state to Connected.
            StartReceiver();

            RaiseOpenEvent();
        }

        public Task DisconnectAsync()
        {
            return CloseAsync(null);
        }

        async Task ConnectAsync_NetCoreRuntime()
        {
            ClientWebSocket clientWebSocket = new ClientWebSocket();
            clientWebSocket.Options.KeepAliveInterval = DefaultClientKeepAliveInterval;
            clientWebSocket.Options.Proxy = _webProxy;

            if (_bypassServerCertificateCheck)
            {
                // The property is looked up by reflection so the same code runs where
                // ClientWebSocketOptions lacks it; when it is absent the bypass is skipped and the
                // default certificate validation applies.
                var callbackPropery = clientWebSocket.Options.GetType().GetProperty("RemoteCertificateValidationCallback", BindingFlags.Instance | BindingFlags.Public);
                // Returns true for every certificate and policy error, so the server is accepted
                // whatever it presents.
                RemoteCertificateValidationCallback callback = (sender, certificate, chain, sslPolicyErrors) => true;
                if (callbackPropery != null)
                {
                    callbackPropery.SetValue(clientWebSocket.Options, callback);
                }
            }

            await clientWebSocket.ConnectAsync(_uri, System.Threading.CancellationToken.None);

            // The socket is stored before the state switch, so once _state reads Connected the
            // base class can already reach it.
            _innerWebSocket = clientWebSocket;

            // If _state is no longer Connecting, something changed it during the await, so the
            // connection is abandoned with ObjectDisposedException, which ConnectAsync reports and
            // disposes.
            if (System.Threading.Interlocked.CompareExchange(ref _state, (int)WebSocketBaseState.Connected, (int)WebSocketBaseState.Connecting) != (int)WebSocketBaseState.Connecting)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

        }

        async Task ConnectAsync_FrameworkRuntime()
        {
            // Declared outside the try so the catch blocks can dispose a response obtained before
            // a later step throws.
            HttpWebResponse response = null;

            try
            {
                // we can't use instance of ClientWebSocket on the full .NET Framework, since there's no full .NET Framework implementation ClientWebSocket (Microsoft/dotnet#16618)

                HttpWebRequest request = CreateAndConfigureRequest(_uri);

                WebResponse webResponse = await request.GetResponseAsync().ConfigureAwait(false);
                response = webResponse as HttpWebResponse;

                if (response == null)
                {
                    throw new InvalidOperationException("Null HttpWebResponse returned.");
                }

                // Returns the negotiated subprotocol, or null when the server named none.
                string subprotocol = ValidateResponse(request, response);
                int receiveBufferSize = DefaultReceiveBufferSize;
                int sendBufferSize = DefaultClientSendBufferSize;
                // The upgraded response stream becomes the socket's transport; the last argument
                // is one buffer sized from both the receive and send sizes.
                _innerWebSocket = WebSocket.CreateClientWebSocket(
                    response.GetResponseStream(), subprotocol, receiveBufferSize, sendBufferSize, DefaultClientKeepAliveInterval, false,
                    WebSocket.CreateClientBuffer(receiveBufferSize, sendBufferSize));

                if (System.Threading.Interlocked.CompareExchange(ref _state, (int)WebSocketBaseState.Connected, (int)WebSocketBaseState.Connecting) != (int)WebSocketBaseState.Connecting)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }
            }
            catch (WebException webException)
            {
                // A WebException is wrapped in WebSocketException with the original as the inner
                // exception; every other exception is rethrown unchanged. Both paths clean up
                // first.
                ConnectExceptionCleanup(response);
                throw new WebSocketException("Connection failed", webException);
            }
            catch
            {
                ConnectExceptionCleanup(response);
                throw;
            }
        }

        void ConnectExceptionCleanup(HttpWebResponse response)
        {
            response?.Dispose();
            Dispose();
        }

        /// <summary>
        /// Checks run in order: status 101, Upgrade header, Connection header, then the accept
        /// hash; the first mismatch throws WebSocketException.
        /// </summary>
        string ValidateResponse(HttpWebRequest request, HttpWebResponse response)
        {
            if (response.StatusCode != HttpStatusCode.SwitchingProtocols)
            {
                throw new WebSocketException("Http status 101 'Switching Protocols' expected");
            }

            string header = response.Headers["Upgrade"];
            // Comparisons ignore case; a missing header reads as null and fails the comparison.
            if (!StringComparer.OrdinalIgnoreCase.Equals(header, "websocket"))
            {
                throw new WebSocketException("Not a websocket upgrade");
            }

            header = response.Headers["Connection"];
            if (!StringComparer.OrdinalIgnoreCase.Equals(header, "Upgrade"))
            {
                throw new WebSocketException("Not a connectoin upgrade");
            }

            header = response.Headers["Sec-WebSocket-Accept"];
            // The expected value is recomputed from the key carried on this request, so the
            // response is tied to the handshake that was sent.
            string acceptValue = CalculateSecWebSocketAcceptString(request.Headers["Sec-WebSocket-Key"]);
            if (!StringComparer.OrdinalIgnoreCase.Equals(header, acceptValue))
            {
                throw new WebSocketException("Invalid SecWebSocketAccept value");
            }

            // A blank or whitespace-only header is treated as no subprotocol.
            string subProtocol = response.Headers["Sec-WebSocket-Protocol"];
            if (!string.IsNullOrWhiteSpace(subProtocol))
            {
                return subProtocol;
            }

            return null;
        }

        HttpWebRequest CreateAndConfigureRequest(Uri uri)
        {
            // The as-cast yields null when the created request is not an HttpWebRequest, which is
            // turned into InvalidOperationException.
            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;

            if (request == null)
            {
                throw new InvalidOperationException("WebRequest.Create failed.");
            }

            request.Proxy = _webProxy;
            // A null callback leaves the default certificate validation in place.
            request.ServerCertificateValidationCallback = _bypassServerCertificateCheck ?
                new RemoteCertificateValidationCallback((obj, cert, chain, error) => true) : 
                null;

            return request;
        }


        /// <summary>
        /// The key and the handshake's fixed GUID are concatenated, hashed with SHA-1 and
        /// Base64-encoded; the 20-byte hash always gives a 28-character string. A null key is
        /// interpolated as empty, so only the GUID is hashed.
        /// </summary>
        static string CalculateSecWebSocketAcceptString(string secWebSocketKey)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                const string guidString = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
                byte[] retKeyBytes = System.Text.Encoding.UTF8.GetBytes($"{secWebSocketKey}{guidString}");
                return Convert.ToBase64String(sha1.ComputeHash(retKeyBytes));
            }
        }
    }
}
