using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// State of an operation started through IOperationManager.
	/// </summary>
	[DataContract]
	public enum OperationStatusEnum
	{
		[EnumMember]
		Unknown,
		[EnumMember]
		InProgress,
		[EnumMember]
		Completed,
		[EnumMember]
		Failed,
		[EnumMember]
		Cancelled
	}
}
