/*
 * Flurl client factory that reuses the one HttpMessageHandler given at construction for every
 * client it creates.
 */
using Flurl.Http.Configuration;
using System.Net.Http;

namespace ElteLix.SecurePullPrint.Service
{
    public class ProxyHttpClientFactory : DefaultHttpClientFactory
    {
        private readonly HttpMessageHandler _httpMessageHandler;

        public ProxyHttpClientFactory(HttpMessageHandler httpMessageHandler)
        {
            _httpMessageHandler = httpMessageHandler;
        }

        /// <summary>
        /// Every call returns the same handler instance rather than building a new one.
        /// </summary>
        public override HttpMessageHandler CreateMessageHandler() => _httpMessageHandler;
    }
}
