using System;
using System.Net.Http;
using System.Net.Security;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// HttpClients over one shared handler whose pooled connections are renewed every few minutes,
    /// so DNS and proxy changes are picked up. Disposing a client leaves the handler open.
    /// </summary>
    public class ShortLivedHttpClientFactory : IShortLivedHttpClientFactory, IDisposable
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);
        private readonly SocketsHttpHandler _handler;
        private readonly TimeSpan _timeout;

        public ShortLivedHttpClientFactory(IWebProxyProvider webProxyProvider = null, bool bypassCertificateValidation = false, TimeSpan? timeout = null)
        {
            _timeout = timeout ?? DefaultTimeout;
            _handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
            var proxy = webProxyProvider?.GetWebProxy();
            if (proxy != null)
            {
                _handler.Proxy = proxy;
                _handler.UseProxy = true;
            }

            if (bypassCertificateValidation)
            {
                _handler.SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true };
            }
        }

        public HttpClient CreateHttpClient()
        {
            return new HttpClient(_handler, disposeHandler: false) { Timeout = _timeout };
        }

        public void Dispose()
        {
            _handler.Dispose();
        }
    }
}
