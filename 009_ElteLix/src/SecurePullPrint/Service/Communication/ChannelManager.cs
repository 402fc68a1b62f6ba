using System;
using System.Net.Http;
using System.Reflection;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// Makes clients for a [ServiceContract] interface whose methods carry [WebInvoke]: each call
    /// becomes an HTTP request to serviceUri + UriTemplate, signed with the machine identity.
    /// All channels of one manager share one HttpClient (proxy, certificate check and timeout as
    /// given at construction).
    /// </summary>
    public class ChannelManager<T> where T : class
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

        private readonly Uri _serviceUri;
        private readonly ISecurePullPrintIdentity _sppIdentity;
        private readonly Lazy<HttpClient> _httpClient;

        public ChannelManager(Uri serviceUri, ISecurePullPrintIdentity sppIdentity, IWebProxyProvider webProxyProvider, bool bypassCertificateValidation, TimeSpan? timeout = null)
        {
            _serviceUri = serviceUri ?? throw new ArgumentNullException(nameof(serviceUri));
            _sppIdentity = sppIdentity;
            _httpClient = new Lazy<HttpClient>(() =>
            {
                var handler = new HttpClientHandler();
                var proxy = webProxyProvider?.GetWebProxy();
                if (proxy != null)
                {
                    handler.Proxy = proxy;
                    handler.UseProxy = true;
                }

                if (bypassCertificateValidation)
                {
                    handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                }

                return new HttpClient(handler) { Timeout = timeout ?? DefaultTimeout };
            });
        }

        public T GetChannel()
        {
            var channel = DispatchProxy.Create<T, ChannelProxy>();
            ((ChannelProxy)(object)channel).Initialize(typeof(T), _serviceUri, _sppIdentity, _httpClient.Value);
            Logger.LogVerbose("[ChannelManager.GetChannel] {0} channel to {1}", typeof(T).Name, _serviceUri);
            return channel;
        }
    }
}
