using System;
using System.Net;

namespace ElteLix.SecurePullPrint.Core.Interfaces
{
    /// <summary>
    /// A cloud call answered with an HTTP error. Message is the developer message the cloud sent,
    /// else its user message, else the status.
    /// </summary>
    [Serializable]
    public class MpsWebException : WebException
    {
        public MpsWebException(MpsError error, Exception innerException = null)
            : base(error?.DeveloperMessage ?? error?.UserMessage ?? $"{error?.Status}", innerException, WebExceptionStatus.ProtocolError, null)
        {
            Error = error;
        }

        public MpsError Error { get; }
    }
}
