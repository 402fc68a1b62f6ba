/*
 * Request and response contracts for registering a user's card or email. Card registration carries
 * a registration code along with the user and domain, and email verification adds a code to the
 * email request. Each response reports its outcome through an error code.
 */
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
	[DataContract]
	public class BaseRequest
	{
		[DataMember]
		public string Username { get; set; }

		[DataMember]
		public string UserDomain { get; set; }
	}

	[DataContract]
	public class RegisterUserCardRequest : BaseRequest
	{
		[DataMember]
		public string RegistrationCode { get; set; }
	}

	[DataContract]
	public class RegisterUserCardResponse
	{
		[DataMember]
		public string ErrorCode { get; set; }
	}

	[DataContract]
	public class UserEmailRegistrationRequest
	{
		[DataMember]
		public string Email { get; set; }

		[DataMember]
		public string RegistrationActionType { get; set; }
	}

	/// <summary>
	/// Inherits Email and RegistrationActionType, so a verification carries the same fields as the
	/// original request plus the code.
	/// </summary>
	[DataContract]
	public class VerifyUserEmailRequest : UserEmailRegistrationRequest
	{
		[DataMember]
		public string Code { get; set; }
	}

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
}
