using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.JobManager;
using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.JobManager
{
	/// <summary>
	/// Describes the interface for managing jobs.
	/// </summary>
	public interface IJobManager
	{
		#region Job Local Store

		/// <summary>
		/// Return the number of jobs stored on the local job store.
		/// </summary>
		/// <returns>the number of jobs</returns>
		int GetLocalStoreJobCount();

		#endregion Job Local Store

		#region Public Methods

		/// <summary>
		/// Return a list of jobs that were marked as offline
		/// </summary>
		IEnumerable<Job> GetLocalOfflineJobs();

		/// <summary>
		/// Add a newly received job as a raw job.
		/// </summary>
		void AddJobWithRawData(Job job);

		/// <summary>
		/// Add a newly received job with its meta-data.
		/// </summary>
		void AddJobWithMetaData(Job job);
		
		/// <summary>
		/// Adds a job without stating whether it carries raw data or meta-data, unlike the two
		/// methods above.
		/// </summary>
		void AddJob(Job job);

		/// <summary>
		/// Backup a job locally, optionally marking it as offline.
		/// </summary>
		void BackupJob(Job job, bool markAsOffline = false);

		/// <summary>
		/// Return the job given the job identifier and URL this is also where we get the raw job from. The job must
		/// be returned in its original format.
		/// </summary>
		Job FetchJob(Guid jobId, string jobDataUrl = null);

		/// <summary>
		/// Delete a job from the local store.
		/// </summary>
		void DeleteJob(Guid jobId);

		/// <summary>
		/// Release a given job by its job identifier.
		/// </summary>
		void ReleaseJob(Guid jobReleaseId, JobReleaseRequest.Job releaseRequest, string printerAddress, bool waitToFinish = false);

		/// <summary>
		/// Release multiple jobs. Jobs contained within the job release request will be released. This can be from
		/// a batch release or a mobile release request.
		/// </summary>
		void ReleaseJobs(JobReleaseRequest jobReleaseRequest, bool waitToFinish = false);

		#endregion Public Methods

		#region Public Events
		/// <summary>
		/// Reported when a job is paused.
		/// </summary>
		event EventHandler<JobPausedEventArgs> JobPaused;

		/// <summary>
		/// Reported before a job is added.
		/// </summary>
		event EventHandler<JobAddingEventArgs> JobAdding;

		/// <summary>
		/// Reported after a job is added.
		/// </summary>
		event EventHandler<JobAddedEventArgs> JobAdded;

		/// <summary>
		/// an asynchronous job data upload was completed
		/// </summary>
		event EventHandler<JobUploadedEventArgs> JobUploaded;

		/// <summary>
		/// an asynchronous job data upload has failed
		/// </summary>
		event EventHandler<JobUploadFailedEventArgs> JobUploadFailed;

		/// <summary>
		/// A job has failed somewhere in the release process.
		/// </summary>
		event EventHandler<JobFailedEventArgs> JobFailed;

		/// <summary>
		/// Reported when a job release has completed.
		/// </summary>
		event EventHandler<JobReleaseResultEventArgs> JobReleased;

		/// <summary>
		/// a batch release job release operation has completed
		/// </summary>
		event EventHandler<JobBatchReleaseEndedEventArgs> JobBatchReleaseEnded;

		/// <summary>
		/// Reported to indicate job release progress
		/// </summary>
		event EventHandler<JobReleasePulseEventArgs> JobReleasePulseRaised;

		/// <summary>
		/// Event fire to indicate local storage contains a job that has been purged.
		/// Callers of this event will most likely need to refresh their job model to reflect
		/// the currently held jobs on local storage.
		/// </summary>
		event EventHandler LocalJobPurged;
		#endregion
	}
}
