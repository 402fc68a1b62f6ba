using System.Net;
using System.Security.Principal;

namespace ElteLix.IppCore
{
    /// <summary>
    /// Represents a context about a communication over IPP.
    /// </summary>
    public class CallContext
    {
        /// <summary>
        /// Gets or sets the string representing the host used in the request.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets the requested URI.
        /// </summary>
        public System.Uri RequestUri { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="IPEndPoint"/> object representing the remote node of the connection.
        /// </summary>
        public IPEndPoint RemoteEndpoint { get; set; }

        /// <summary>
        /// <para>Gets or sets the credential used in HTTP Basic authentication.</para>
        /// 
        /// <para>Use this property to access user credential when creating custom <see cref="IPrinterOperationAuthenticator"/> object.</para>
        /// </summary>
        public NetworkCredential BasicCredential { get; set; }
    }
}
