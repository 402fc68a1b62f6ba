using System;

namespace ElteLix.SecurePullPrint.JobManager
{
    /// <summary>
    /// A job could not be released to its printer.
    /// </summary>
    public class JobReleaseException : Exception
    {
        public enum ReasonEnum
        {
            Unspecified,
            ClientErrorDocumentFormatNotSupported
        }

        public JobReleaseException(string message, ReasonEnum reason = ReasonEnum.Unspecified)
            : base(message)
        {
            Reason = reason;
        }

        public ReasonEnum Reason { get; }
    }
}
