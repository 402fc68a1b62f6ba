using Newtonsoft.Json;

namespace Evritro.Mps.JsonRpc
{
    public static class Defaults
    {
        /// <summary>
        /// Settings for messages sent back to the peer: members without a value are left out, so a
        /// response carries either its result or its error.
        /// </summary>
        public static JsonSerializerSettings SerializationSettings { get; } = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
