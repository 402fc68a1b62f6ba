/*
 * Says whether retention and finishing options are supported.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SupportedOptions
    {
        [DataMember]
        public bool? Retain { get; set; }

        [DataMember]
        public SupportedFinishingOptions Finishing { get; set; }
    }
}
