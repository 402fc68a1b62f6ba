// Stand-in for the cloud's CloudConnector peer: the WebSocket JSON-RPC endpoint a running service
// logs into (PublicApis "CloudConnector"), as "{CustomerId}#scout-group#{MachineId}". Through it the
// stand-in cloud calls the service's IClientSiteService. Plain: any signed login is admitted.
using System;
using System.Linq;
using System.Threading;
using Evritro.Mps.JsonRpc;
using Evritro.Mps.JsonRpc.WebSockets;
using Newtonsoft.Json.Linq;

namespace SecurePullPrint.Stubs.Cloud
{
    public class CloudConnectorEndpoint : IAuthorizationValidator, IDisposable
    {
        readonly WebSocketExchangeServer server;

        /// <param name="webSocketUri">For example ws://127.0.0.1:8090/connector</param>
        public CloudConnectorEndpoint(string webSocketUri)
        {
            server = new WebSocketExchangeServer(webSocketUri, this);
        }

        public void Start() => server.Start();

        public void Dispose()
        {
            try
            {
                server.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public bool ValidateAuthorization(string auth, string tag) => !string.IsNullOrEmpty(auth);

        /// <summary>
        /// Waits until a client whose routing key starts with the given one is logged in.
        /// </summary>
        public bool WaitForClient(string routingKey, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (!server.ListSessions().Any(s => s.StartsWith(routingKey + "#", StringComparison.Ordinal)))
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// The routing keys of the clients logged in now.
        /// </summary>
        public string[] Clients => server.ListSessions().ToArray();

        public string Ping(string routingKey, string message) => (string)Call(routingKey, "Ping", message);

        public void DeleteJob(string routingKey, Guid jobId) => Call(routingKey, "DeleteJob", jobId);

        public void ReleaseJobs(string routingKey, object jobReleaseRequest) => Call(routingKey, "ReleaseJobs", jobReleaseRequest);

        public void PushPrint(string routingKey, object pushPrintRequest) => Call(routingKey, "PushPrint", pushPrintRequest);

        public void NotifySettingsChanged(string routingKey) => Call(routingKey, "NotifySettingsChanged");

        public void NotifyBackoff(string routingKey, string actionType, int delayUptoSeconds, int backoffMinutes, int percentage)
            => Call(routingKey, "NotifyBackoff", actionType, delayUptoSeconds, backoffMinutes, percentage);

        /// <summary>
        /// Sends one request to a logged-in client; an error the client answers with is thrown.
        /// </summary>
        public JToken Call(string routingKey, string method, params object[] args)
        {
            var response = server.GetJsonRpcExchange(routingKey, RouteSelection.AnyMatched)
                .SendToRemote(new JsonRpcRequest { Method = method, Params = JArray.FromObject(args) });
            if (response.Error != null)
            {
                throw new InvalidOperationException($"{method} failed: {response.Error.Message}");
            }
            return response.Result;
        }
    }
}
