using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using ElteLix.SecurePullPrint.JobManager;
using System;
using System.Threading.Tasks;

namespace ElteLix.SecurePullPrint.JobManager
{
	/// <summary>
	/// Describes the interface for job releasing.
	/// </summary>
	public interface IJobReleaser
	{
		#region Interface Methods

		/// <summary>
		/// Print a job. Returns a Task, that is to be awaited on job release end.
		/// </summary>
		/// <param name="jobReleaseGuid">jobReleaseGuid of job being released</param>
		/// <param name="job">job that was selected for release (from JobReleaseRequest)</param>
		/// <param name="jobObj">Full job details</param>
		Task<JobReleaseResultEventArgs> ReleaseJob(Guid jobReleaseGuid, JobReleaseRequest.Job job, JobStoreObject jobObj, string printerAddress);

		/// <summary>
		/// Release a batch of jobs. Returns a Task, that is to be awaited on job release completion.
		/// </summary>
		/// <param name="request">detailing the user and the jobs that were selected for batch release</param>
		Task<JobBatchReleaseEndedEventArgs> BatchReleaseJobs(JobReleaseRequest request, IJobManager jobManager, Action<JobReleaseResultEventArgs> individualReleaseResultCallback);


		#endregion Interface Methods

		#region Interface Events

		/// <summary>
		/// Raised to report progress during a job release.
		/// </summary>
		event EventHandler<JobReleasePulseEventArgs> JobReleasePulseRaised;

		#endregion
	}
}
