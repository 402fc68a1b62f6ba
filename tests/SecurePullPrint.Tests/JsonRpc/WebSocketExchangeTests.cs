/*
 * Exercises the JSON-RPC exchange over WebSockets from end to end. Run picks a free loopback port
 * and starts a server and a client that share one Auth object, so the client signs with
 * Auth.Secret and the server checks against "secret". The client hosts a PingService, so requests
 * made through the server's exchange run on the client and their results or errors come back. Run
 * then hands the live server to the test body and stops the client before the server. The last
 * test calls the service host directly, with no sockets.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Evritro.Mps.JsonRpc;
using Evritro.Mps.JsonRpc.WebSockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SecurePullPrint.Tests.JsonRpc
{
    public interface IPingService
    {
        /// <summary>
        /// Requests name these methods in their Method field; the service host maps each name to
        /// the method of the same name.
        /// </summary>
        string Ping(string message);

        void Fail();
    }

    public class WebSocketExchangeTests
    {
        private class PingService : IPingService
        {
            /// <summary>
            /// The prefix proves that the reply came from this method: "x" comes back as "pong:x".
            /// </summary>
            public string Ping(string message) => "pong:" + message;

            /// <summary>
            /// The tests expect this message to come back as the error message, with the
            /// ServerError code.
            /// </summary>
            public void Fail() => throw new InvalidOperationException("broken");
        }

        // The client signs the tag it is given; the server admits only a matching signature.
        private class Auth : IAuthorizationProvider, IAuthorizationValidator
        {
            public string Secret;
            /// <summary>
            /// Records every tag that is validated, accepted or not, so a test can see that a
            /// refused check has already happened.
            /// </summary>
            public ConcurrentQueue<string> Checked = new ConcurrentQueue<string>();

            public string GetAuthorization(string tag) => Secret + ":" + tag;

            public bool ValidateAuthorization(string auth, string tag)
            {
                Checked.Enqueue(tag);
                // Only a Secret of "secret" passes: with Secret "wrong" and tag "t", the client
                // sends "wrong:t", which does not equal "secret:t".
                return auth == "secret:" + tag;
            }
        }

        /// <summary>
        /// Polls up to 200 times at 50 ms, about ten seconds. It then evaluates once more, so a
        /// condition met during the last sleep still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        private static void Run(string clientSecret, Action<WebSocketExchangeServer, Auth> test)
        {
            // Binding to port 0 lets the OS pick a free port, and stopping the listener frees that
            // port for the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string uri = $"ws://127.0.0.1:{port}/rpc";
            var auth = new Auth { Secret = clientSecret };
            var server = new WebSocketExchangeServer(uri, auth);
            server.Start();
            var client = new WebSocketExchangeClient(uri, "cust#scout-group#m1", () => null, false, 1) { AuthorizationProvider = auth };
            client.AddRemoteRequestHandler(new JsonRpcServiceHost<IPingService>(new PingService()));
            try
            {
                client.Start();
                test(server, auth);
            }
            finally
            {
                // The client is stopped first, so it winds down while the server is still
                // listening.
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void RequestRunsOnClientServiceAndResultComesBack()
        {
            Run("secret", (server, auth) =>
            {
                // Waits until the session "cust#scout-group#m1#1" exists, that is the client id
                // plus "#1", so that the exchange has a target.
                Assert.True(WaitFor(() => server.ContainsSession("cust#scout-group#m1#1")));
                // With AnyMatched, the group prefix "cust#scout-group" reaches the m1 session.
                var exchange = server.GetJsonRpcExchange("cust#scout-group", RouteSelection.AnyMatched);

                JsonRpcResponse response = exchange.SendToRemote(new JsonRpcRequest { Method = "Ping", Params = new JArray("x") });
                Assert.Null(response.Error);
                Assert.Equal("pong:x", (string)response.Result);

                // An unknown method comes back as a MethodNotFound error response rather than as
                // an exception.
                response = exchange.SendToRemote(new JsonRpcRequest { Method = "NoSuchMethod" });
                Assert.Equal(JsonRpcErrorCode.MethodNotFound, response.Error.Code);

                response = exchange.SendToRemote(new JsonRpcRequest { Method = "Fail", Params = new JArray() });
                Assert.Equal(JsonRpcErrorCode.ServerError, response.Error.Code);
                Assert.Equal("broken", response.Error.Message);
            });
        }

        [Fact]
        public void ClientWithRefusedAuthorizationIsNotAdmitted()
        {
            Run("wrong", (server, auth) =>
            {
                // The server validates the tag "RoutingKey:" plus the session name. The extra 200
                // ms gives a wrong admission time to show up in SessionCount.
                Assert.True(WaitFor(() => auth.Checked.Contains("RoutingKey:cust#scout-group#m1#1")));
                Thread.Sleep(200);
                Assert.Equal(0, server.SessionCount);
                // With no session under that exact name, SendToRemote throws a JsonRpcException
                // with code 1.
                var ex = Assert.Throws<JsonRpcException>(() =>
                    server.GetJsonRpcExchange("cust#scout-group#m1#1", RouteSelection.Exact).SendToRemote(new JsonRpcRequest { Method = "Ping" }));
                Assert.Equal(1, ex.Code);
            });
        }

        [Fact]
        public void UpgradeRequestWithoutAKeyLeavesTheServerServing()
        {
            Run("secret", (server, auth) =>
            {
                Assert.True(WaitFor(() => server.ContainsSession("cust#scout-group#m1#1")));
                // This raw upgrade request has no Sec-WebSocket-Key header. The read waits up to 2
                // s for a reply or a close, and an IOException from the timeout is ignored.
                using (var tcp = new TcpClient("127.0.0.1", server.ListeningPort))
                {
                    var request = System.Text.Encoding.ASCII.GetBytes($"GET {server.ListeningPath}/ HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: Upgrade\r\nUpgrade: websocket\r\n\r\n");
                    tcp.GetStream().Write(request, 0, request.Length);
                    tcp.GetStream().ReadTimeout = 2000;
                    try { tcp.GetStream().Read(new byte[256], 0, 256); } catch (System.IO.IOException) { }
                }

                // A second client that is admitted after the bad request shows the server still
                // accepts sessions.
                var second = new WebSocketExchangeClient(server.ListeningUri.ToString(), "cust#scout-group#m2", () => null, false, 1) { AuthorizationProvider = auth };
                try
                {
                    second.Start();
                    Assert.True(WaitFor(() => server.ContainsSession("cust#scout-group#m2#1")));
                }
                finally
                {
                    second.Stop();
                }
            });
        }

        [Fact]
        public void ServiceHostRejectsParamsThatDoNotFit()
        {
            var host = new JsonRpcServiceHost<IPingService>(new PingService());
            // Two positional values for the one-parameter Ping give InvalidParams, and the
            // request's Id 7 is echoed in the response.
            JsonRpcResponse response = host.Process(new JsonRpcRequest { Id = 7, Method = "Ping", Params = new JArray("a", "b") });
            Assert.Equal(7, response.Id);
            Assert.Equal(JsonRpcErrorCode.InvalidParams, response.Error.Code);
            // A params object is matched by parameter name, so "message" binds to Ping's argument.
            Assert.Equal("pong:y", (string)host.Process(new JsonRpcRequest { Method = "Ping", Params = JObject.Parse("{\"message\":\"y\"}") }).Result);
        }
    }
}
