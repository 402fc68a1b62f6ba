using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Base for responses that report failure through ErrorCode, which takes one of the Error_
    /// constants below, and a free-text ErrorMessage.
    /// </summary>
    [DataContract]
    public class ResponseBase
    {
        // When client requests information from SpoolerService,
        // this can be the value for ErrorCode if a report of
        // the request failed
        public const string Error_Failed = "Failed";

        // When client requests information saved in SpoolerService,
        // this can be the value for ErrorCode if client is attempting
        // to save information that is already stored on the SpoolerService
        public const string Error_AlreadyExists = "AlreadyExists";

        // To be used when a requested service is unavailable, e.g.
        // applying policy to printed output
        public const string Error_Unavailable = "Unavailable";

        /// <summary>
        /// EmitDefaultValue false leaves ErrorCode out of the serialized message while it is null,
        /// so a missing code means no error was reported.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ErrorCode { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
