using Evritro.Mps.SecurePullPrint.Interfaces;
using System;

namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Describes the interface for accessing a job store for jobs
	/// </summary>
	public interface IJobStore
	{
		#region Properties

		/// <summary>
		/// The category of job store i.e. local or cloud
		/// </summary>
		JobStoreCategory Category { get; }

		#endregion Properties

		#region Methods

		/// <summary>
		/// Add a job to the store
		/// </summary>
		/// <param name="job"> The job being added</param>
		void AddJob(Job job);

		/// <summary>
		/// Removes a job from the store
		/// </summary>
		/// <param name="jobId">The id of the job to remove</param>
		void DeleteJob(Guid jobId);

		/// <summary>
		/// Gets a job given the job id
		/// </summary>
		/// <param name="jobId">The job id of job to get</param>
		/// <returns>job store object representing the job</returns>
		Job GetJob(Guid jobId);

		/// <summary>
		/// Checks if a job is already in the job store
		/// </summary>
		/// <param name="jobId">The id of the job to get</param>
		/// <returns>true if the job is in the store</returns>
		bool HasJob(Guid jobId);

		#endregion Methods
	}
}
