/*
 * Holds the copies, duplex mode and mono choice submitted with a job.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SubmittedFinishingOptions
    {
        [DataMember]
        public int Copies { get; set; }

        [DataMember]
        public DuplexMode Duplex { get; set; }

        [DataMember]
        public bool Mono { get; set; }
    }
}
