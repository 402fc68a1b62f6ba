using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// E-mail login sent by the local UI (Users/{domain}/{username}/EmailLogin).
    /// </summary>
    [DataContract]
    public class LoginRequest
    {
        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
