using System;

namespace ElteLix.SecurePullPrint.Core.Interfaces
{
    /// <summary>
    /// A cloud call answered with an HTTP error. Message is the developer message the cloud sent,
    /// else its user message, else the status. A channel's is no WebException: its inner exception
    /// is the WebException that holds the HttpWebResponse.
    /// </summary>
    [Serializable]
    public class MpsWebException : Exception
    {
        public MpsWebException(MpsError error, Exception innerException = null)
            : base(error?.DeveloperMessage ?? error?.UserMessage ?? $"{error?.Status}", innerException)
        {
            Error = error;
        }

        public MpsError Error { get; }
    }
}
