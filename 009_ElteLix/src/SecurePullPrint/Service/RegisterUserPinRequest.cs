/*
 * Defines two serializable contracts. One reports the result of verifying a user's email, with a
 * success flag, error code and token details. The other is a PIN registration request that adds a
 * PIN and a token to the inherited email registration fields.
 */
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    [DataContract]
    public class VerifyUserEmailResponse
    {
        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public long? ExpiresIn { get; set; }

        /// <summary>
        /// These two members are booleans, not token strings.
        /// </summary>
        [DataMember]
        public bool IdentityToken { get; set; }

        [DataMember]
        public bool RefreshToken { get; set; }

        [DataMember]
        public string TokenType { get; set; }
    }

    [DataContract]
    public class RegisterUserPinRequest : UserEmailRegistrationRequest
    {
        [DataMember]
        public string Pin { get; set; }

        [DataMember]
        public string Token { get; set; }
    }
}
