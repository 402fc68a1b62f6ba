using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.JobManager.JobStore;

namespace ElteLix.SecurePullPrint.JobManager
{
	/// <summary>
	/// A job as held by a job store, with the category of the store it came from.
	/// </summary>
	public class JobStoreObject
	{
		public JobStoreObject(Job job, JobStoreCategory category)
		{
			Job = job;
			Category = category;
		}

		public Job Job { get; }

		public JobStoreCategory Category { get; }
	}
}
