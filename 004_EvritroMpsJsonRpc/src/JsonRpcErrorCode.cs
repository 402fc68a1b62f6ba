namespace Evritro.Mps.JsonRpc
{
    /// <summary>
    /// The values are the reserved error codes of JSON-RPC 2.0. ServerError marks the start of its
    /// server range.
    /// </summary>
    public enum JsonRpcErrorCode
    {
        // on {"{", ...}
        ParserError = -32700,
        // on {"jsonrpc":xxx, ...}
        InvalidRequest = -32600,
        // on {..., "method":nonexist, ...}
        MethodNotFound = -32601,

        InvalidParams = -32602,

        InternalError = -32603,

        // reserved, between -32000 to -32099
        ServerError = -32000,
    }
}
