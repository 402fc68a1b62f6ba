/*
 * Data contract for a token reply that carries the access, refresh and identity tokens with their
 * type and lifetime; each member has IsRequired set, so DataContractSerializer rejects input that
 * lacks any of them.
 */
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    [DataContract(Namespace = "http://www.vendor.example/schema/secure-pull-print")]
    // ReSharper disable once InconsistentNaming
    public class AccessTokenResponse
    {
        [DataMember(IsRequired = true)]
        public string AccessToken { get; set; }

        [DataMember(IsRequired = true)]
        public long? ExpiresIn { get; set; }

        [DataMember(IsRequired = true)]
        public string RefreshToken { get; set; }

        [DataMember(IsRequired = true)]
        public string TokenType { get; set; }

        [DataMember(IsRequired = true)] public string IdentityToken { get; set; }
    }
}
