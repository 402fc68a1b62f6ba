/*
 * Exception for JSON-RPC failures that wraps an inner exception and carries a settable numeric
 * error code.
 */
using System;

namespace Evritro.Mps.JsonRpc
{
    public class JsonRpcException : Exception
    {
        public JsonRpcException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public int Code { get; set; }
    }
}
