using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Claims of a user
    /// </summary>
    [DataContract]
    public class UserClaims
    {
        /// <summary>
        /// The network identity of the user
        /// </summary>
        [DataMember(Name = "urn:mps:claim:network-id", EmitDefaultValue = false)]
        public string NetworkId { get; set; }

        /// <summary>
        /// If a coach is printing on the user's behalf, this is the user's identity
        /// </summary>
        [DataMember(Name = "urn:mps:claim:reporting-user-id", EmitDefaultValue = false)]
        public string ReportingUserId { get; set; }

        /// <summary>
        /// If a coach is printing on the user's behalf, this is the user's domain  name
        /// </summary>
        [DataMember(Name = "urn:mps:claim:reporting-user-domain", EmitDefaultValue = false)]
        public string ReportingUserDomain { get; set; }

        /// <summary>
        /// This is the accessToken that is currently set on the user
        /// </summary>
        [DataMember(Name = "urn:mps:claim:access-token", EmitDefaultValue = false)]
        public string AccessToken { get; set; }



        /// <summary>
        /// This is the external login provider that is used for the CheckAuthenticationPin call.
        /// </summary>
        [DataMember(Name= "urn:mps:oauth:external-login-authentication:provider", EmitDefaultValue = false)]
        public string ExternalLoginProvider { get; set; }
    }
}
