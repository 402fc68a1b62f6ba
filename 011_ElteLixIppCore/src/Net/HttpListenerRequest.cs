using System;
using System.IO;
using System.Net;

namespace ElteLix.IppCore.Net
{
    /// <summary>
    /// A received request; its body is already read, so InputStream never blocks.
    /// </summary>
    public sealed class HttpListenerRequest
    {
        internal HttpListenerRequest(string httpMethod, string rawUrl, WebHeaderCollection headers, Stream inputStream,
            IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, bool secure)
        {
            HttpMethod = httpMethod;
            Headers = headers;
            InputStream = inputStream;
            RemoteEndPoint = remoteEndPoint;

            // The host comes from the Host header, or the local address when the client sent none.
            var host = headers["Host"];
            if (string.IsNullOrEmpty(host))
                host = localEndPoint.ToString();
            var query = rawUrl.IndexOf('?');
            Url = HttpListenerRequestUriBuilder.GetRequestUri(rawUrl, secure ? "https" : "http", host,
                query < 0 ? rawUrl : rawUrl.Substring(0, query), query < 0 ? string.Empty : rawUrl.Substring(query));
        }

        public string HttpMethod { get; private set; }
        public Uri Url { get; private set; }
        public WebHeaderCollection Headers { get; private set; }
        public Stream InputStream { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }
    }
}
