/*
 * Data contract carrying one health flag, serialized under the member name isHealthy.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    [DataContract]
    public class CloudHealth
    {
        [DataMember]
        public bool isHealthy { get; set; }
    }
}
