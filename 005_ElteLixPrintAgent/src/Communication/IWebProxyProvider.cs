using System.Net;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// This interface defines a service, which can provide a valid system web proxy
    /// to communicate with Evritro services.
    /// </summary>
    public interface IWebProxyProvider
    {
        /// <summary>
        /// Get a valid system web proxy.
        /// </summary>
        /// <returns></returns>
        WebProxy GetWebProxy();
    }
}
