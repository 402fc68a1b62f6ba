/*
 * Holds three serializable response objects for registering a user email, verifying it and
 * registering a PIN. Each carries the email, a success flag and an error code, and the
 * verification response adds token details; data contract serialization includes only members
 * marked DataMember.
 */
using System.CodeDom;
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Core.Common
{
    [DataContract]
    public class RegisterUserEmailResponse
    {
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string ErrorCode { get; set; }
    }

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
        /// <summary>
        /// Nullable, so a response can leave the expiry unset.
        /// </summary>
        [DataMember]
        public long? ExpiresIn { get; set; }
        [DataMember]
        public bool IdentityToken { get; set; }
        [DataMember]
        public bool RefreshToken { get; set; }
        [DataMember]
        public string TokenType { get; set; }
    }

    [DataContract]
    public class RegisterUserPINResponse
    {
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string ErrorCode { get; set; }
        /// <summary>
        /// Without DataMember, data contract serialization leaves this value out.
        /// </summary>
        public bool PinCompleted { get; set; }
    }

}
