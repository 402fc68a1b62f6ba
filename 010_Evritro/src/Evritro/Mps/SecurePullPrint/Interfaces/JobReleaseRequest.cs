/*
 * Asks for a set of jobs, each with its options, to be released to a printer code on behalf of a
 * user.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Collections.Generic;
    using JobInitiator = JobRelease.JobReleaseInitiator;

    public class JobReleaseRequest
    {
        public string UserId { get; set; }

        public IList<Job> Jobs { get; set; }

        public string PrinterCode { get; set; }

        public JobInitiator Initiator { get; set; }

        public class Job
        {
            public Guid JobId { get; set; }

            public JobOptions Options { get; set; }
        }
    }
}
