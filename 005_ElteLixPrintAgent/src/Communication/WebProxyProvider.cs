using System;
using System.Net.Sockets;
using System.Net;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.Communication
{
    public class WebProxyProvider : IWebProxyProvider, ElteLix.SecurePullPrint.Service.Communication.IWebProxyProvider
    {
        private readonly WebProxy _webProxy;
        private readonly bool _proxyBypassEnabled;

        private bool _proxyReachable;
        private DateTime _lastCheck = DateTime.MinValue;
        /// <summary>
        /// A probe result is reused for one minute, so the blocking 2 s probe runs at most once per
        /// minute per instance.
        /// </summary>
        private static TimeSpan CacheTimeout = TimeSpan.FromMinutes(1);

        public WebProxyProvider(WebProxy webProxy, bool proxyBypassEnabled)
        {
            _webProxy = webProxy;
            _proxyBypassEnabled = proxyBypassEnabled;
        }

        public WebProxy GetWebProxy()
        {
            // If web proxy is not defined return null
            // Or if feature is disabled return whatever that was set from before
            if ((_webProxy == null) || !_proxyBypassEnabled)
            {
                return _webProxy;
            }

            var now = DateTime.UtcNow;
            // _lastCheck starts at DateTime.MinValue, so the first call always probes.
            if (now - _lastCheck > CacheTimeout)
            {
                _lastCheck = now;
                // This blocks the caller for up to 2000 ms when the proxy does not answer.
                _proxyReachable = IsHostReachable(_webProxy.Address.DnsSafeHost, _webProxy.Address.Port, 2000/*millisecondsTimeout*/);

            }
            else if (now < _lastCheck)
            {
                // Local time was adjusted (e.g. daylight savings time, user change) and cache window needs resetting.
                _lastCheck = now;
            }

            // Null tells callers to connect directly, skipping the unreachable proxy.
            if (!_proxyReachable)
            {
                // Bypass by returning null.
                return null;
            }

            return _webProxy;
        }

        private static bool IsHostReachable(string host, int port, int millisecondsTimeout = 2000)
        {
            try
            {
                // An IPv6 socket in dual mode can reach both IPv4 and IPv6 addresses of the host.
                var family = Socket.OSSupportsIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
                using (var client = new TcpClient(family))
                {
                    if (Socket.OSSupportsIPv6)
                    {
                        client.Client.DualMode = true;   // let Windows do A/AAAA dance if possible
                    }

                    var task = client.ConnectAsync(host, port);
                    // False means the connect did not finish within the timeout. A refused
                    // connection throws an AggregateException here, which is handled below.
                    return task.Wait(millisecondsTimeout);
                }
            }
            catch (AggregateException ex) when (ex.InnerException is SocketException)
            {
                // handled by fallback to proxy-bypass
            }
            catch (SocketException)
            {
                // handled by fallback to proxy-bypass
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[WebProxyProvider.IsHostReachable] Unexpected exception: {0}", ex.Message);
            }
            // Every failure path, timeout or exception, is reported as unreachable.
            Logger.Log("[WebProxyProvider.IsHostReachable] Cannot reach proxy, fallback to proxy bypass.");
            return false;
        }
    }
}
