using System;

namespace ElteLix.SecurePullPrint.Service.WebHostSlim {
    public class ServiceContractAttribute : Attribute {
    }

    /// <summary>
    /// Method is compared case-insensitively with the HTTP method; UriTemplate is resolved against
    /// the host's base Uri.
    /// </summary>
    public class WebInvokeAttribute : Attribute {
        public string Method { get; set; }
        public string UriTemplate { get; set; }
        public WebMessageFormat RequestFormat { get; set; }
        public WebMessageFormat ResponseFormat { get; set; }

        /// <summary>
        /// When the endpoint indicates anonymous access is being allowed,
        /// we will not attempt to authenticate the user to the service.
        /// The remote RemoteUser property of the OperationContext will
        /// be null then.
        /// </summary>
        public bool AllowAnonymous { get; set; }
    }
}
