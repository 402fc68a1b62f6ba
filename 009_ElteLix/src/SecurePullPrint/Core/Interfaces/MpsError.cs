using System.Collections.Generic;
using System.Net;

namespace ElteLix.SecurePullPrint.Core.Interfaces
{
    /// <summary>
    /// The error a cloud call answered with: the HTTP status, the error code (body or
    /// x-scout-error-code header), the messages and any named parameters (e.g. "TokenError").
    /// </summary>
    public class MpsError
    {
        public HttpStatusCode Status { get; set; }

        public string ErrorCode { get; set; }

        public string UserMessage { get; set; }

        public string DeveloperMessage { get; set; }

        public Dictionary<string, string> Parameters { get; set; }
    }
}
