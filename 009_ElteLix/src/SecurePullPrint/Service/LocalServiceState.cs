/*
 * Data contracts describing the local service: a user's email, the installation's state, a health
 * timestamp and a mapping between a local account and a reported account.
 */
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
	[DataContract]
	public class UserIdentity
	{
		[DataMember]
		public string Email { get; set; }
	}

	[DataContract]
	public class LocalServiceState
	{
		[DataMember]
		public bool IsPrintServer { get; set; }

		[DataMember]
		public bool Is64BitOS { get; set; }

		[DataMember]
		public string Version { get; set; }

		[DataMember]
		public string Customer { get; set; }
	}

	[DataContract]
	public class Health
	{
		[DataMember]
		public string Timestamp { get; set; }
	}

	[DataContract]
	public class LocalUserAssociation
	{
		[DataMember]
		public string UserName { get; set; }

		[DataMember]
		public string DomainName { get; set; }

		[DataMember]
		public string ReportedUserName { get; set; }

		[DataMember]
		public string ReportedDomainName { get; set; }

		/// <summary>
		/// Nullable, so "not determined" can be told apart from true and false.
		/// </summary>
		[DataMember]
		public bool? IsLocalUser { get; set; }
	}
}
