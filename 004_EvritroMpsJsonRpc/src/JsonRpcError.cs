/*
 * Error part of a JSON-RPC message, serialized under the lowercase member names code and message.
 */
using Newtonsoft.Json;

namespace Evritro.Mps.JsonRpc
{
    public class JsonRpcError
    {
        [JsonProperty("code")]
        public JsonRpcErrorCode Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
