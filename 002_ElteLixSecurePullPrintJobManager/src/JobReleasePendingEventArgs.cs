/*
 * Event arguments for a pending job release, adding release id, job id and printer address to the
 * job.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using System;

namespace ElteLix.SecurePullPrint.JobManager
{
    public class JobReleasePendingEventArgs : JobEventArgs
    {
        /// <summary>
        /// Only the job reaches the base class; callers must set the three properties afterwards.
        /// </summary>
        public JobReleasePendingEventArgs(Job job) : base(job) { }

        public Guid JobReleaseId { get; set; }
        public Guid JobId { get; set; }
        public String PrinterAddress { get; set; }
    }
}
