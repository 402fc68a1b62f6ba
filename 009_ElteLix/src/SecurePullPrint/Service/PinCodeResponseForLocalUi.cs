/*
 * Returns a user's PIN code and name to the local UI, with expiry details and an optional
 * notification flag.
 */
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    [DataContract]
    public class PinCodeResponseForLocalUi
	{
        public PinCodeResponseForLocalUi() { }

        [DataMember]
        public string PinCode { get; set; }

        [DataMember]
        public string Username { get; set; }

        /// <summary>
        /// Both times are strings, so their format is set by whoever fills them.
        /// </summary>
        [DataMember]
        public string ExpiresAt { get; set; }

        [DataMember]
        public string WarnAboutExpirationAfter { get; set; }

        /// <summary>
        /// Nullable, so the flag can be left unset rather than false.
        /// </summary>
        [DataMember]
        public bool? SuppressNotifications { get; set; }
	}
}
