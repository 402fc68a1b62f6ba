/*
 * Wraps the finishing choices submitted with a job.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SubmittedOptions
    {
        [DataMember]
        public SubmittedFinishingOptions Finishing { get; set; }
    }
}
