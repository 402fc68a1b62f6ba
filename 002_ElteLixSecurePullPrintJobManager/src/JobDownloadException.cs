using System;

namespace ElteLix.SecurePullPrint.JobManager
{
    /// <summary>
    /// The job's associated data could not be downloaded.
    /// </summary>
    public class JobDownloadException : Exception
    {
        /// <summary>
        /// Message embeds the job id via Guid formatting; the download failure is kept as
        /// InnerException.
        /// </summary>
        public JobDownloadException(Guid jobId, Exception inner)
            : base(String.Format("Cannot read job {0}: the job data download failed.", jobId), inner) { }
    }
}
