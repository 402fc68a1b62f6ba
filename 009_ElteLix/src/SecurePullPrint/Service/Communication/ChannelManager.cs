using System;
using System.Net;
using System.Reflection;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// Makes clients for a [ServiceContract] interface whose methods carry [WebInvoke]: each call
    /// becomes an HTTP request to serviceUri + UriTemplate, signed with the machine identity.
    /// All requests of one manager take the proxy, certificate check and timeout given at
    /// construction.
    /// </summary>
    public class ChannelManager<T> where T : class
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

        private readonly Uri _serviceUri;
        private readonly ISecurePullPrintIdentity _sppIdentity;
        private readonly Lazy<IWebProxy> _proxy;
        private readonly bool _bypassCertificateValidation;
        private readonly TimeSpan _timeout;

        public ChannelManager(Uri serviceUri, ISecurePullPrintIdentity sppIdentity, IWebProxyProvider webProxyProvider, bool bypassCertificateValidation, TimeSpan? timeout = null)
        {
            _serviceUri = serviceUri ?? throw new ArgumentNullException(nameof(serviceUri));
            _sppIdentity = sppIdentity;
            _proxy = new Lazy<IWebProxy>(() => webProxyProvider?.GetWebProxy());
            _bypassCertificateValidation = bypassCertificateValidation;
            _timeout = timeout ?? DefaultTimeout;
        }

        public T GetChannel()
        {
            var channel = DispatchProxy.Create<T, ChannelProxy>();
            ((ChannelProxy)(object)channel).Initialize(typeof(T), _serviceUri, _sppIdentity, ConfigureRequest);
            Logger.LogVerbose("[ChannelManager.GetChannel] {0} channel to {1}", typeof(T).Name, _serviceUri);
            return channel;
        }

        private void ConfigureRequest(HttpWebRequest request)
        {
            if (_proxy.Value != null)
            {
                request.Proxy = _proxy.Value;
            }

            if (_bypassCertificateValidation)
            {
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }

            request.Timeout = (int)_timeout.TotalMilliseconds;
        }
    }
}
