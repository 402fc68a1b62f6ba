/*
 * Response shape for a direct printer queue query: a list of DirectPrinterQueueDto items and an
 * integer Total.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service
{
    public class QueryDirectPrinterQueuesResponse
    {
        /// <summary>
        /// Queues
        /// </summary>
        public IList<DirectPrinterQueueDto> Queues { get; set; }

        /// <summary>
        /// Total
        /// </summary>
        public int Total { get; set; }
    }
}
