/*
 * Serializable wrapper for an SSO auth code; a null Code is left out of the serialized output.
 */
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
	[DataContract]
	public class SsoAuthCode
	{
		/// <summary>
		/// Auth Code
		/// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Code { get; set; }
	}
}
