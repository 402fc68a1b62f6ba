using System;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// A print job as the agent reports it. Its JSON is also the job metadata the local service reads.
    /// </summary>
    public class Job
    {
        public Guid Identifier { get; set; }

        /// <summary>
        /// The job this one reprints; null for a first print.
        /// </summary>
        public Guid? ReprintIdentifier { get; set; }

        public DateTime SubmittedTime { get; set; }

        public string SourceMachine { get; set; }

        public User User { get; set; }

        public string DocumentName { get; set; }

        public Application Application { get; set; }

        public int Pages { get; set; }

        public int Copies { get; set; }

        public Printer Printer { get; set; }

        public Transaction Transaction { get; set; }

        public bool IsSecurePrint { get; set; }

        public bool FromSystemUser { get; set; }

        public string OpenIdLoginEmail { get; set; }

        /// <summary>
        /// The job XML as received; kept only with JobTracking.IncludeDiagnosticDetail.
        /// </summary>
        public string DiagnosticDetail { get; set; }
    }
}
