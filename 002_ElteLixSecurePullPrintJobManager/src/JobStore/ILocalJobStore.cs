using Evritro.Mps.SecurePullPrint.Interfaces;
using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Describes the interface for accessing a local storage solution for jobs
	/// </summary>
	public interface ILocalJobStore : IJobStore
	{
		#region Methods

		/// <summary>
		/// Get the number of jobs held in the store
		/// </summary>
		int GetJobCount();


		/// <summary>
		/// Saves an existing job to the store
		/// </summary>
		/// <param name="job">The job to save</param>
		void SaveJob(Job job);

		/// <summary>
		/// Pause a held job
		/// </summary>
		/// <param name="jobId">The job to pause</param>
		void PauseJob(Guid jobId);

		/// <summary>
		/// Resume a paused job
		/// </summary>
		/// <param name="jobId">The job to resume</param>
		void ResumeJob(Guid jobId);

		/// <summary>
		/// Mark a job as offline
		/// </summary>
		/// <param name="jobId">The ID of the job to mark offline</param>
		void MarkOffline(Guid jobId);

		/// <summary>
		/// Get a list of the jobs held in the store
		/// </summary>
		/// <returns>all jobs in the store</returns>
		IEnumerable<Guid> ListJobs();

		/// <summary>
		/// Get a list of the paused jobs held in the store
		/// </summary>
		/// <returns>all paused jobs in the store</returns>
		IEnumerable<Guid> ListPausedJobs();

		/// <summary>
		/// Get the jobs marked offline by MarkOffline.
		/// </summary>
		IEnumerable<Guid> ListOfflineJobs();

		#endregion Methods

		
		/// <summary>
		/// Raised when jobs are removed from local storage, whether by an explicit delete or by
		/// expiry. Listeners may need to re-read the job list.
		/// </summary>
		event EventHandler LocalJobPurged;
	}
}
