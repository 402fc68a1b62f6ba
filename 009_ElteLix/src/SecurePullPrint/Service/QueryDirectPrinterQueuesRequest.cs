using System;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Page and PageSize are not checked here; values of 0 or below reach the receiver unchanged.
    /// </summary>
    public class QueryDirectPrinterQueuesRequest
    {
        /// <summary>
        /// Keyword
        /// </summary>
        public string Keyword { get; set; }

        /// <summary>
        /// Page
        /// </summary>
        public int Page { get; set; }

        /// <summary>
        /// PageSize
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// LocationGuid
        /// </summary>
        public Guid? LocationGuid { get; set; }

        /// <summary>
        /// Include only print queues which support auto-install,
        /// i.e. type is not PrinterMode.Serverless
        /// </summary>
        public bool AutoInstallOnly { get; set; }

        /// <summary>
        /// Platform
        /// </summary>
        public string Platform { get; set; }
    }
}
