using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// DataContract for request to SecurePullPrint.Service for a list of jobs to
	/// be printed through the direct print mechanism.
	/// </summary>
	[DataContract]
	public class DirectReleaseJobsRequest
	{
		/// <summary>
		/// Gets or sets the address of the target printer in the direct print 
		/// printer table.
		/// </summary>
		/// <value>Target printer chosen by the user.</value>
		[DataMember]
		public string PrinterAddress { get; set; }

		/// <summary>
		/// Gets or sets the list of jobs to be printed to the
		/// <see cref="PrinterAddress"/>
		/// </summary>
		/// <value>An array of Job Identifiers (unique Guid values).</value>
		[DataMember]
		public System.Guid[] JobIdList { get; set; }
	}
}
