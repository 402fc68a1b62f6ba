/*
 * Reports a job's release status, printer, machine and message under a fixed contract namespace.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The namespace has to match the one used by peers, or members will not bind.
    /// </summary>
    [DataContract(
        Namespace = "http://schemas.example/secure-pull-print")]
    public class JobReleaseStatusUpdate
    {
        [DataMember]
        public Guid JobGuid { get; set; }

        [DataMember]
        public JobReleaseStatus JobReleaseStatus { get; set; }

        [DataMember]
        public string PrinterAddress { get; set; }

        [DataMember]
        public LocalizedMessage LocalizedMessage { get; set; }

        [DataMember]
        public string MachineId { get; set; }

        /// <summary>
        /// Nullable so that "not stated" stays distinct from false.
        /// </summary>
        [DataMember]
        public bool? JobReported { get; set; }
    }
}
