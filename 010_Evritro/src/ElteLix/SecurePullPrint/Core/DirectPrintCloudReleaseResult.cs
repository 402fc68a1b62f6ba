/*
 * Carries the identifier, error code and message returned for a release.
 */
namespace ElteLix.SecurePullPrint.Core
{
    using System;

    public class DirectPrintCloudReleaseResult
    {
        public Guid ReleaseId { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
    }
}
