using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritro.Mps.JsonRpc
{
    public class JsonRpcRequest
    {
        private static int lastId;

        /// <summary>
        /// Each new request gets its own non-zero id; zero is kept for broadcasts, which get no answer.
        /// </summary>
        public JsonRpcRequest()
        {
            this.Id = Interlocked.Increment(ref lastId) & int.MaxValue;
            if (this.Id == 0)
            {
                this.Id = Interlocked.Increment(ref lastId) & int.MaxValue;
            }
        }

        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; } = "2.0";

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("params", NullValueHandling = NullValueHandling.Ignore)]
        public JToken Params { get; set; }
    }
}
