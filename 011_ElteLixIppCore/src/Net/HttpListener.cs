using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ElteLix.IppCore.Net
{
    /// <summary>
    /// A small HTTP/1.1 listener (http, and https with ServerCertificate) that IppServer uses in
    /// place of the platform one. Each prefix gives one <see cref="EndPointListener"/>; requests
    /// from all of them are handed out by GetContext.
    /// </summary>
    public sealed class HttpListener : IDisposable
    {
        readonly List<EndPointListener> endPoints = new List<EndPointListener>();
        readonly List<IPEndPoint> boundEndPoints = new List<IPEndPoint>();
        readonly BlockingCollection<HttpListenerContext> contexts = new BlockingCollection<HttpListenerContext>();
        readonly CancellationTokenSource closing = new CancellationTokenSource();

        public ICollection<string> Prefixes { get; } = new List<string>();
        public X509Certificate2 ServerCertificate { get; set; }
        public bool IsListening { get; private set; }

        /// <summary>
        /// "*" and "+" hosts listen on every address; a host name listens on its first address.
        /// One socket serves every prefix that shares an address and port.
        /// </summary>
        public void Start()
        {
            foreach (var prefix in Prefixes)
            {
                var uri = new Uri(prefix.Replace("//*", "//0.0.0.0").Replace("//+", "//0.0.0.0"));
                IPAddress address;
                if (!IPAddress.TryParse(uri.Host.Trim('[', ']'), out address))
                    address = uri.IsLoopback ? IPAddress.Loopback : Dns.GetHostAddresses(uri.Host).First();
                var endPoint = new IPEndPoint(address, uri.Port);
                if (boundEndPoints.Contains(endPoint))
                    continue;
                boundEndPoints.Add(endPoint);
                endPoints.Add(new EndPointListener(this, endPoint, uri.Scheme == Uri.UriSchemeHttps));
            }
            IsListening = true;
        }

        /// <summary>
        /// Blocks until a request arrives. After Close it throws HttpListenerException 995, the
        /// code IppServer takes as a normal stop.
        /// </summary>
        public HttpListenerContext GetContext()
        {
            try
            {
                return contexts.Take(closing.Token);
            }
            catch (OperationCanceledException)
            {
                throw new HttpListenerException(995, "The listener was closed.");
            }
        }

        /// <summary>
        /// A request that arrives on a kept-alive connection after Close gets 503 and ends it.
        /// </summary>
        internal void RegisterContext(HttpListenerContext context)
        {
            if (closing.IsCancellationRequested)
            {
                context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                context.Response.KeepAlive = false;
                context.Response.Close();
                return;
            }
            contexts.Add(context);
        }

        public void Close()
        {
            if (closing.IsCancellationRequested)
                return;
            IsListening = false;
            foreach (var endPoint in endPoints)
                endPoint.Close();
            closing.Cancel();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
