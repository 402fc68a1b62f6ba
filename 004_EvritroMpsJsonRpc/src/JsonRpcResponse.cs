/*
 * Reply to a JSON-RPC 2.0 request. JsonRpcServiceHost fills either Result or Error, never both.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritro.Mps.JsonRpc
{
    public class JsonRpcResponse : IJsonRpcError
    {
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0";

        /// <summary>
        /// Copied from the request's Id so the caller can match the reply to its request.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("result")]
        public JToken Result { get; set; }

        [JsonProperty("error")]
        public JsonRpcError Error { get; set; }
    }
}
