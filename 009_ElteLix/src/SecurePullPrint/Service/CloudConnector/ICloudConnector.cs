/*
 * Two start/stop contracts; the socket wrapper also takes JSON-RPC handlers for requests arriving
 * from the remote side.
 */
using Evritro.Mps.JsonRpc;

namespace ElteLix.SecurePullPrint.Service.CloudConnector
{
    public interface IWebSocketExchangeClientWrapper
    {
        void Start();
        void Stop();
        void AddRemoteRequestHandler(IJsonRequestHandler handler);
    }
    public interface ICloudConnector
    {
        void Start();
        void Stop();
    }
}
