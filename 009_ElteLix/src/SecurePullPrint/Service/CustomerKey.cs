/*
 * Data contracts exchanged by the service: customer credentials, a raw-data job update and an
 * operation status result. Members marked IsRequired = true must be present in the incoming data,
 * or deserialization fails.
 */
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// Unlike the other contracts here, this one has an explicit XML namespace, so its serialized
	/// form only matches data that uses the same namespace.
	/// </summary>
	[DataContract(Namespace = "http://www.printservice.example/Beacon")]
	public class CustomerKey
	{
		[DataMember(IsRequired = true)]
		public string Customer;
		[DataMember(IsRequired = true)]
		public string DisplayName;
		[DataMember(IsRequired = true)]
		public string ConsumerCredentialsKey;
		[DataMember(IsRequired = true)]
		public string ConsumerCredentialsSecret;
		/// <summary>
		/// Optional members keep these initializers only when built in code; a data contract
		/// serializer does not run field initializers on deserialization.
		/// </summary>
		[DataMember(IsRequired = false)]
		public bool IsRegistered = false;
		[DataMember(IsRequired = false)]
		public string SitePassword = null;
		/// <summary>
		/// "SitePassword" when the install config values are encrypted with the site password.
		/// </summary>
		[DataMember(IsRequired = false)]
		public string CustomerSecretsEncryptionMethod = null;
	}

	[DataContract]
	public class UpdateJobRawDataRequest
	{
		[DataMember(IsRequired = true)]
		public string Owner { get; set; }

		[DataMember(IsRequired = true)]
		public string DocumentName { get; set; }

		[DataMember(IsRequired = true)]
		public string RawDataFilename { get; set; }

		/// <summary>
		/// When set, ConvertCupsOptions expects this text to start with "!CUPSOPTIONS!" followed by
		/// space-separated key=value pairs.
		/// </summary>
		[DataMember(IsRequired = false)]
		public string IppAttributes { get; set; }
	}

	[DataContract]
	public class OperationStatus
	{
		[DataMember]
		public System.Guid OperationId { get; set; }

		[DataMember]
		public OperationStatusEnum Status { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public System.Collections.Generic.Dictionary<string, string> CustomProperties { get; set; }
	}
}
