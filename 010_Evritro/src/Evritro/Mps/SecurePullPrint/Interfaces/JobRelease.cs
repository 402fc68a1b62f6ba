/*
 * Describes a job release: its jobs, the target printer, who started it, its timestamps, its
 * overall status and a status message. Each nested job has its own options, state, outcome, error
 * type, route log and download details. The nested enums start at zero, so an unset state reads as
 * Queued and an unset initiator as Unknown. The status message type also carries static code
 * strings that can be compared with its Code.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A plain object with no data contract attributes.
    /// </summary>
    public class JobRelease
    {
        public Guid Id { get; set; }

        public string UserId { get; set; }

        public IList<Job> Jobs { get; set; }

        public string PrinterAddress { get; set; }

        /// <summary>
        /// Kept separately from PrinterAddress, which can be any address form.
        /// </summary>
        public string PrinterIPv4Address { get; set; }

        /// <summary>
        /// Null when the printer is not linked to an asset.
        /// </summary>
        public Guid? AssetId { get; set; }

        public JobReleaseInitiator Initiator { get; set; }

        public DateTime Created { get; set; }

        public DateTime Updated { get; set; }

        public JobReleaseStatus Status { get; set; }

        public JobReleaseStatusMessage StatusMessage { get; set; }

        public bool IsDownload { get; set; }

        /// <summary>
        /// The per-job entry of a release.
        /// </summary>
        public class Job
        {
            public Guid JobId { get; set; }

            public JobOptions Options { get; set; }

            public FinalFinishingOptions FinalFinishing { get; set; }

            /// <summary>
            /// Nullable so that "not stated" stays distinct from false.
            /// </summary>
            public bool? IsReprint { get; set; }

            public string SourceMachine { get; set; }

            public JobStatus Status { get; set; }

            public JobReleaseStatusMessage StatusMessage { get; set; }

            /// <summary>
            /// Holds one string per routing step in list order.
            /// </summary>
            public IList<string> RouteLog { get; set; }

            public bool? Aes256 { get; set; }

            public string JobPdl { get; set; }

            public string DownloadUrl { get; set; }

            public JobSource Source { get; set; }

            /// <summary>
            /// Only the state is required. Outcome and error type stay null until they are given.
            /// </summary>
            public class JobStatus
            {
                public JobStatus(
                    JobState state,
                    JobOutcome? outcome = null,
                    JobErrorType? errorType = null)
                {
                    State = state;
                    Outcome = outcome;
                    ErrorType = errorType;
                }

                public JobState State { get; set; }

                public JobOutcome? Outcome { get; set; }

                public JobErrorType? ErrorType { get; set; }
            }

            /// <summary>
            /// Zero-based, so default(JobState) is Queued, and inserting members would shift the
            /// numbers of later ones.
            /// </summary>
            public enum JobState
            {
                Queued,
                InProgress,
                Complete,
            }

            public enum JobErrorType
            {
                None,
                Timeout,
                CannotRelease,
            }

            public enum JobOutcome
            {
                Success,
                Error
            }
        }

        /// <summary>
        /// Outcome and error type are nullable, so a queued release can leave them unset.
        /// </summary>
        public class JobReleaseStatus
        {
            public JobReleaseState State { get; set; }
            public JobReleaseOutcome? Outcome { get; set; }
            public JobReleaseErrorType? ErrorType { get; set; }
        }

        /// <summary>
        /// Has the same fields as LocalizedMessage and adds code constants.
        /// </summary>
        public class JobReleaseStatusMessage
        {
            public string Context { get; set; }

            public string Code { get; set; }

            public Dictionary<string, string> Parameters { get; set; }

            public string UserMessage { get; set; }

            public string AdminMessage { get; set; }

            public string DeveloperMessage { get; set; }

            /// <summary>
            /// Declared as static readonly strings, so callers read the values at run time rather
            /// than inlining them.
            /// </summary>
            public static readonly string JobReleaseStatusError = "JobReleaseStatusError";

            public static readonly string JobReleaseStatusTimeout = "JobReleaseStatusTimeout";

            public static readonly string ReleaseFailedJobSpoolDataNotFound = "ReleaseFailedJobSpoolDataNotFound";

            public static readonly string ReleaseFromAnotherMachineFailed = "ReleaseFromAnotherMachineFailed";

            public static readonly string ReleaseFailedSiteConnectorError = "ReleaseFailedSiteConnectorError";

            public static readonly string ReleaseFailedPrintServerNotAvailable = "ReleaseFailedPrintServerNotAvailable";

            public static readonly string ReleaseFailedPrinterNotContactable = "ReleaseFailedPrinterNotContactable";
        }

        public enum JobReleaseErrorType
        {
            None,
            Timeout
        }

        /// <summary>
        /// Unknown comes first, so an unset initiator reads as Unknown.
        /// </summary>
        public enum JobReleaseInitiator
        {
            Unknown,
            Mobile,
            iMFP,
            SR25,
            ETHERNET241,
            PrintScout,
            PusherLandscape
        }

        public enum JobReleaseOutcome
        {
            Success,
            Error
        }

        public enum JobReleaseState
        {
            Queued,
            InProgress,
            Complete
        }
    }
}
