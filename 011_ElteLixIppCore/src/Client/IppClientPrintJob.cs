using System;
using System.IO;
namespace ElteLix.IppCore.Client
{
    public class IppClientPrintJob
    {
        public String JobName { get; set; }
        public String RequestingUserName { get; set; }

        /// <summary>This should be set to job data format itself instead of like application/pdf (=> application/octet-stream)</summary>
        public String DocumentFormat { get; set; }

        /// <summary>
        /// When set, its attributes fill gaps in the Validate-Job and Print-Job requests.
        /// </summary>
        public IppMessage CapturedRequest { get; set; }

        /// <summary>
        /// Must be set. It will be called after job header has been sent.
        /// </summary>
        public Action<Stream, IppMessage> JobDataWriter { get; set; }
    }
}
