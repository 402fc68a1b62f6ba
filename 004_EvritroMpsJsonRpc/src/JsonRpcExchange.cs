using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritro.Mps.JsonRpc
{
    /// <summary>
    /// These strings form the handshake. The server sends RoutingKeyPlease, the client answers with
    /// a line starting with RoutingKeyPrefix, and Forbidden is the close reason on rejection.
    /// </summary>
    internal static class Constants
    {
        public const string Forbidden = "Forbidden";
        public const string RoutingKeyPlease = "RoutingKeyPlease";
        public const string RoutingKeyPrefix = "RoutingKey:";
    }

    public interface IAuthorizationProvider
    {
        string GetAuthorization(string tag);
    }

    public interface IAuthorizationValidator
    {
        /// <summary>
        /// In the WebSocket host, tag is the first handshake line with its prefix, and auth is null
        /// when the client sent only that line. Returning false rejects the session.
        /// </summary>
        bool ValidateAuthorization(string auth, string tag);
    }

    public interface IConnectionSession
    {
        string SessionId { get; }

        string Tag { get; }

        DateTime StartTimeUtc { get; }

        IDictionary<string, string> Properties { get; }
    }

    public interface IConnectionSessionHost
    {
        int SessionCount { get; }

        IEnumerable<string> ListSessions();

        IEnumerable<IConnectionSession> ListSessionDetails();

        IConnectionSession GetSession(string sessionId);

        bool ContainsSession(string sessionId);

        void CloseSession(string sessionId);

        string FindSessionId(string route, RouteSelection routeSelection);

        IJsonRpcExchange GetJsonRpcExchange(string route, RouteSelection routeSelection = RouteSelection.AnyMatched);

        event EventHandler<ConnectionSessionEventArgs> SessionAdded;

        event EventHandler<ConnectionSessionEventArgs> SessionRemoved;

        event EventHandler<SessionRejectedEventArgs> SessionRejected;
    }

    public interface IJsonRequestHandler
    {
        JsonRpcResponse Process(JsonRpcRequest request);
    }

    public interface IJsonRpcError
    {
        JsonRpcError Error { get; }
    }

    public interface IJsonRpcExchange
    {
        JsonRpcResponse SendToRemote(JsonRpcRequest request);

        string Name { get; }

        void AddRemoteRequestHandler(IJsonRequestHandler handler);
    }

    public interface IJsonRpcLogger
    {
        void Log(LogData logData);
    }

    /// <summary>
    /// In the WebSocket host, Broadcast sends without waiting and returns an empty response with Id
    /// 0.
    /// </summary>
    public enum RouteSelection
    {
        //The JsonRpc request alway targets the specific endpoints
        Exact,

        //The JsonRpc request targets the endpoints, which has minimum routing distance 
        FirstMatched,

        //The JsonRpc request targets the endpoints, which has larger or equal routing distance 
        AnyMatched,

        //The JsonRpc request will broadcast to all the endpoints, which has larger or equal routing distance 
        Broadcast
    }

    public enum LogLevel
    {
        /// <summary>
        /// A default log entry.
        /// </summary>
        Trace,

        /// <summary>
        /// Used for debugging purposes.
        /// </summary>
        Debug,

        /// <summary>
        /// Used for informational purposes.
        /// </summary>
        Info,

        /// <summary>
        /// Used for warnings. 
        /// </summary>
        Warn,

        /// <summary>
        /// Used for errors.
        /// </summary>
        Error,

        /// <summary>
        /// Used for fatal errors.
        /// </summary>
        Fatal
    };

    /// <summary>
    /// Carried by SessionRejected when a new connection is refused before the upgrade.
    /// </summary>
    public enum SessionRejectionReason
    {
        AtConnectionLimit,
        AtWorkerThreadLimit,
    }
}
