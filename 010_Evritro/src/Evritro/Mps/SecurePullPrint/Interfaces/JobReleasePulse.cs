/*
 * Carries a batch of per-release progress states used to poll release progress.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Collections.Generic;

    public class JobReleasePulse
    {
        public ICollection<JobReleaseStatus> JobReleaseStatuses { get; set; }

        /// <summary>
        /// Identifies a release by id and gives its state here.
        /// </summary>
        public class JobReleaseStatus
        {
            public Guid JobReleaseId { get; set; }
            public JobReleaseState JobReleaseState { get; set; }
            /// <summary>
            /// Null when the pulse names no running job.
            /// </summary>
            public Guid? JobIdInProgress { get; set; }
        }

        /// <summary>
        /// Separate from JobRelease.JobReleaseState and has different members, so any conversion
        /// between them has to map each value explicitly.
        /// </summary>
        public enum JobReleaseState
        {
            Queued,
            InProgress,
            Success,
            Error,
            // added after the first four so their numeric values stay as they were
            Awaiting,
            Ok
        }
    }
}
