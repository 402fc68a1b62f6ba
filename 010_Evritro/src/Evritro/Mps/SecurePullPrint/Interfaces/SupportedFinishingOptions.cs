/*
 * Says which finishing options are supported. Each value is nullable, so "unknown" stays distinct
 * from false.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SupportedFinishingOptions
    {
        [DataMember]
        public bool? Copies { get; set; }

        [DataMember]
        public bool? Duplex { get; set; }

        [DataMember]
        public bool? Mono { get; set; }
    }
}
