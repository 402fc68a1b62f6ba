/*
 * Carries three serializable OpenID login settings: a login base URL, a customer id and a callback
 * base URL.
 */
namespace ElteLix.SecurePullPrint.Service
{
    using System.Runtime.Serialization;

    [DataContract]
    public class OpenIdSettings
    {
        [DataMember]
        public string LoginBaseUrl { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string CallBackBaseUrl { get; set; }
    }
}
