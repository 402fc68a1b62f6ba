/*
 * Keeps print jobs in a local store, uploads new ones, and releases them to printers over IPP.
 * Adding a job raises JobAdding so handlers can cancel it or mark it offline; otherwise the job is
 * stored locally, JobAdded is raised and the upload runs on a pool thread. Raw data and meta-data
 * may arrive separately for one job id, and whichever comes second is merged with the stored half
 * before AddJob. Releases run on pool threads: each job is read from the local store or downloaded
 * and decoded to a temp file, sent with IppJobReleaser, then deleted from the store unless it is
 * retained.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ElteLix.SecurePullPrint.JobManager
{
	/// <summary>
	/// Manages the jobs of the service: keeps them in the local job store coded by the job coder,
	/// uploads them to the cloud, fetches them back, and releases them to printers over IPP.
	/// The cloud is reached only through the delegates handed to the constructor.
	/// </summary>
	public class JobManager : IJobManager
	{
		#region Private Fields

		private readonly ILocalJobStore _localJobStore;
		private readonly IJobCoder _jobCoder;
		/// <summary>
		/// Receives the job id, the job data as coded in the local store and the job's user; it is
		/// called only from UploadJob.
		/// </summary>
		private readonly Action<Guid, Stream, IUser> _uploadJobData;
		private readonly Func<Guid, Stream> _downloadJobData;
		/// <summary>
		/// Used instead of _downloadJobData when a release names a DownloadUrl for the job.
		/// </summary>
		private readonly Func<string, Stream> _downloadData;
		private readonly IJobReleaseMonitor _jobReleaseMonitor;

		#endregion Private Fields

		/// <summary>
		/// Creates the job manager.
		/// </summary>
		/// <param name="localJobStore">where jobs are kept on this machine</param>
		/// <param name="jobCoder">the coder of the customer, the same the local job store uses</param>
		/// <param name="uploadJobData">uploads the coded data of a job for its owner</param>
		/// <param name="downloadJobData">downloads the coded data of a job by its id</param>
		/// <param name="downloadData">downloads the coded data of a job from a URL</param>
		/// <param name="jobReleaseMonitor">optional monitor of release progress</param>
		public JobManager(ILocalJobStore localJobStore, IJobCoder jobCoder, Action<Guid, Stream, IUser> uploadJobData,
			Func<Guid, Stream> downloadJobData, Func<string, Stream> downloadData, IJobReleaseMonitor jobReleaseMonitor = null)
		{
			_localJobStore = localJobStore ?? throw new ArgumentNullException(nameof(localJobStore));
			_jobCoder = jobCoder ?? throw new ArgumentNullException(nameof(jobCoder));
			_uploadJobData = uploadJobData;
			_downloadJobData = downloadJobData;
			_downloadData = downloadData;
			_jobReleaseMonitor = jobReleaseMonitor;

			// Purges from the store and pulses from the monitor are raised again with this manager
			// as sender, so subscribers need only this object.
			_localJobStore.LocalJobPurged += (sender, e) => LocalJobPurged?.Invoke(this, e);
			if (_jobReleaseMonitor != null)
			{
				_jobReleaseMonitor.JobReleasePulseRaised += (sender, e) => JobReleasePulseRaised?.Invoke(this, e);
			}

			Logger.Log("[JobManager.ctor] JobManager constructed.");
		}

		#region Public Events

		public event EventHandler<JobPausedEventArgs> JobPaused;
		public event EventHandler<JobAddingEventArgs> JobAdding;
		public event EventHandler<JobAddedEventArgs> JobAdded;
		public event EventHandler<JobUploadedEventArgs> JobUploaded;
		public event EventHandler<JobUploadFailedEventArgs> JobUploadFailed;
		public event EventHandler<JobFailedEventArgs> JobFailed;
		public event EventHandler<JobReleaseResultEventArgs> JobReleased;
		public event EventHandler<JobBatchReleaseEndedEventArgs> JobBatchReleaseEnded;
		public event EventHandler<JobReleasePulseEventArgs> JobReleasePulseRaised;
		public event EventHandler LocalJobPurged;

		#endregion Public Events

		#region Job Local Store

		///<inheritdoc/>
		public int GetLocalStoreJobCount()
		{
			return _localJobStore.GetJobCount();
		}

		///<inheritdoc/>
		public IEnumerable<Job> GetLocalOfflineJobs()
		{
			List<Job> jobs = new List<Job>();
			// The id list is copied first. A job that cannot be read is logged and left out, so
			// one bad entry does not hide the others, and the result may hold fewer jobs than
			// there are offline ids.
			foreach (Guid jobId in _localJobStore.ListOfflineJobs().ToList())
			{
				try
				{
					jobs.Add(_localJobStore.GetJob(jobId));
				}
				catch (Exception ex)
				{
					Logger.Log("[JobManager.GetLocalOfflineJobs] Cannot read job {0}: {1}", jobId, ex.Message);
				}
			}
			return jobs;
		}

		///<inheritdoc/>
		public void BackupJob(Job job, bool markAsOffline = false)
		{
			// After this call the job's data provider is the local store's, not the one it came
			// with.
			StoreLocally(job);
			if (markAsOffline)
			{
				_localJobStore.MarkOffline(job.Identifier);
			}
			Logger.Log("[JobManager.BackupJob] Job '{0}' backed up. Offline: {1}.", job.Identifier, markAsOffline);
		}

		///<inheritdoc/>
		public void DeleteJob(Guid jobId)
		{
			_localJobStore.DeleteJob(jobId);
		}

		#endregion Job Local Store

		#region Adding Jobs

		///<inheritdoc/>
		public void AddJobWithRawData(Job job)
		{
			Logger.Log("[JobManager.AddJobWithRawData] Job '{0}' received with its data.", job.Identifier);

			// When the meta-data came first, it describes the job and the raw data completes it.
			Job stored = TryGetLocalJob(job.Identifier);
			// The merge happens only when the stored copy has meta-data and the incoming job has
			// none. In every other case the incoming job is added as it is.
			if (stored?.MetaData != null && job.MetaData == null)
			{
				stored.JobDataProvider = job.JobDataProvider;
				// IPP attributes and options sent with the raw data win when present; otherwise
				// the ones stored with the meta-data are kept.
				stored.IppAttributes = job.IppAttributes ?? stored.IppAttributes;
				stored.IppJobOptions = job.IppJobOptions ?? stored.IppJobOptions;
				job = stored;
			}

			AddJob(job);
		}

		///<inheritdoc/>
		public void AddJobWithMetaData(Job job)
		{
			Logger.Log("[JobManager.AddJobWithMetaData] Job '{0}' received with its meta-data.", job.Identifier);

			// A job that arrives with both meta-data and data skips the lookup and goes straight
			// to AddJob.
			if (job.JobDataProvider == null)
			{
				// When the data came first, the job is complete now; else it waits for its data.
				Job stored = TryGetLocalJob(job.Identifier);
				// HasData reads one byte of the stored data. A job stored without data decodes to
				// an empty stream, so it counts as waiting.
				if (stored == null || !HasData(stored))
				{
					StoreLocally(job);
					Logger.Log("[JobManager.AddJobWithMetaData] Job '{0}' waits for its data.", job.Identifier);
					return;
				}
				job.JobDataProvider = stored.JobDataProvider;
			}

			AddJob(job);
		}

		///<inheritdoc/>
		public void AddJob(Job job)
		{
			JobAddingEventArgs adding = new JobAddingEventArgs(job);
			JobAdding?.Invoke(this, adding);
			// A cancelled job is never stored, and the data it came with is disposed if its
			// provider is disposable.
			if (adding.Cancel)
			{
				Logger.Log("[JobManager.AddJob] Job '{0}' cancelled while adding.", job.Identifier);
				(job.JobDataProvider as IDisposable)?.Dispose();
				return;
			}

			// Both offline and online jobs are stored before the branch, so the upload reads from
			// the stored copy and a failed upload still leaves the job here.
			StoreLocally(job);

			if (adding.Offline)
			{
				_localJobStore.MarkOffline(job.Identifier);
				Logger.Log("[JobManager.AddJob] Job '{0}' added as offline job.", job.Identifier);
				JobAdded?.Invoke(this, new JobAddedEventArgs(job) { IsOfflineJob = true });
				return;
			}

			Logger.Log("[JobManager.AddJob] Job '{0}' added.", job.Identifier);
			JobAdded?.Invoke(this, new JobAddedEventArgs(job));

			// The upload is not awaited, so AddJob returns before it ends; upload errors are
			// caught inside UploadJob.
			Task.Run(() => UploadJob(job));
		}

		#endregion Adding Jobs

		#region Fetching Jobs

		///<inheritdoc/>
		public Job FetchJob(Guid jobId, string jobDataUrl = null)
		{
			// The local store is tried first, and the download delegates are called only when the
			// job is not held there.
			Job job = TryGetLocalJob(jobId);
			if (job != null)
			{
				Logger.Log("[JobManager.FetchJob] Job '{0}' found in the local store.", jobId);
				return job;
			}

			Logger.Log("[JobManager.FetchJob] Job '{0}' not held locally, downloading.", jobId);
			Stream coded;
			try
			{
				// A URL from the release wins over the id-based download. Only download failures
				// are wrapped in JobDownloadException; decoding failures pass out unwrapped.
				coded = jobDataUrl != null ? _downloadData(jobDataUrl) : _downloadJobData(jobId);
			}
			catch (Exception ex)
			{
				throw new JobDownloadException(jobId, ex);
			}

			// The decoded data goes to a temp file, and all three streams are closed before
			// returning. The new job carries only id, time and data, so ReleaseOneJob supplies its
			// PDL from the release.
			TempFileJobDataProvider provider = new TempFileJobDataProvider();
			using (coded)
			using (Stream decoded = _jobCoder.Decode(coded, jobId))
			using (Stream file = provider.OpenWrite())
			{
				decoded.CopyTo(file);
			}

			return new Job
			{
				Identifier = jobId,
				SubmittedTime = DateTime.UtcNow,
				JobDataProvider = provider
			};
		}

		#endregion Fetching Jobs

		#region Releasing Jobs

		///<inheritdoc/>
		public void ReleaseJob(Guid jobReleaseId, JobReleaseRequest.Job releaseRequest, string printerAddress, bool waitToFinish = false)
		{
			// Release runs on a pool thread and always uses the Normal transaction type.
			// Monitoring is stopped even if the release throws.
			Task task = Task.Run(() =>
			{
				_jobReleaseMonitor?.StartMonitoring(jobReleaseId);
				try
				{
					RaiseJobReleased(ReleaseOneJob(jobReleaseId, releaseRequest, printerAddress, JobReleaseTransactionType.Normal));
				}
				finally
				{
					_jobReleaseMonitor?.StopMonitoring(jobReleaseId);
				}
			});

			// With waitToFinish the caller blocks until the JobReleased event for this job has
			// been raised.
			if (waitToFinish)
			{
				task.Wait();
			}
		}

		///<inheritdoc/>
		public void ReleaseJobs(JobReleaseRequest jobReleaseRequest, bool waitToFinish = false)
		{
			Guid jobReleaseId = jobReleaseRequest.JobReleaseId;
			// Example: a Printer with AddressSelected null and Address set gives Address; with no
			// Printer, the request's PrinterAddress is used.
			string printerAddress = GetPrinterAddress(jobReleaseRequest);
			// A null job list counts as empty; the batch end is then still raised with 0 requested
			// and 0 released.
			List<JobReleaseRequest.Job> jobs = (jobReleaseRequest.Jobs ?? Enumerable.Empty<JobReleaseRequest.Job>()).ToList();

			Task task = Task.Run(() =>
			{
				Logger.Log("[JobManager.ReleaseJobs] Releasing {0} jobs of release {1} to '{2}'.", jobs.Count, jobReleaseId, printerAddress);
				_jobReleaseMonitor?.StartMonitoring(jobReleaseId);
				// Counts jobs whose result has no error. Jobs are released one at a time, in
				// request order, each raising JobReleased before the next begins.
				int released = 0;
				try
				{
					foreach (JobReleaseRequest.Job job in jobs)
					{
						JobReleaseResultEventArgs result = ReleaseOneJob(jobReleaseId, job, printerAddress, jobReleaseRequest.TransactionType);
						if (!result.HasError)
						{
							released++;
						}
						RaiseJobReleased(result);
					}
				}
				finally
				{
					_jobReleaseMonitor?.StopMonitoring(jobReleaseId);
				}

				// Raised after monitoring stops, once every job has been tried, whether or not
				// some failed.
				JobBatchReleaseEnded?.Invoke(this, new JobBatchReleaseEndedEventArgs
				{
					JobReleaseId = jobReleaseId,
					JobsRequested = jobs.Count,
					JobsReleased = released
				});
			});

			if (waitToFinish)
			{
				task.Wait();
			}
		}

		#endregion Releasing Jobs

		#region Private Methods

		private JobReleaseResultEventArgs ReleaseOneJob(Guid jobReleaseId, JobReleaseRequest.Job releaseRequest, string printerAddress, JobReleaseTransactionType transactionType)
		{
			// The result is built before any work, so a failure still reports the release id, job
			// id, printer and options.
			JobReleaseResultEventArgs result = new JobReleaseResultEventArgs(jobReleaseId, releaseRequest.JobId, printerAddress, transactionType)
			{
				Options = releaseRequest.Options
			};

			Job job = null;
			try
			{
				_jobReleaseMonitor?.UpdateJobRelease(jobReleaseId, releaseRequest.JobId);

				job = FetchJob(releaseRequest.JobId, releaseRequest.DownloadUrl);
				// A job that knows no PDL of its own, such as one fetched from the cloud, takes the release's.
				job.JobPdl = job.JobPdl ?? releaseRequest.JobPdl;
				result.Job = job;

				Logger.Log("[JobManager.ReleaseOneJob] Releasing job '{0}' to '{1}'.", releaseRequest.JobId, printerAddress);
				new IppJobReleaser(printerAddress, false).ReleaseJob(job, releaseRequest.FinalFinishing, releaseRequest.Options?.Finishing);
				Logger.Log("[JobManager.ReleaseOneJob] Job '{0}' released.", releaseRequest.JobId);

				// A released job leaves the local store unless it is to be retained.
				if (releaseRequest.Options?.Retain != true)
				{
					_localJobStore.DeleteJob(releaseRequest.JobId);
				}
			}
			catch (Exception ex)
			{
				// An AggregateException is unwrapped to its inner exception so that the reason
				// check below sees the real exception type.
				Exception error = ex is AggregateException aggregate && aggregate.InnerException != null ? aggregate.InnerException : ex;
				Logger.LogError(error, "[JobManager.ReleaseOneJob] Job '{0}' release failed.", releaseRequest.JobId);

				bool formatNotSupported = error is JobReleaseException jre && jre.Reason == JobReleaseException.ReasonEnum.ClientErrorDocumentFormatNotSupported;
				// Only an unsupported document format is reported as not worth retrying; every
				// other failure allows another attempt.
				result.CanReattempt = !formatNotSupported;
				result.LocalizedReleaseError = new LocalizedMessage
				{
					Context = "PrintScoutErrors",
					Code = formatNotSupported ? "DocumentFormatNotSupported" : "JobReleaseFailed",
					Parameters = new Dictionary<string, string> { ["PrinterAddress"] = printerAddress },
					AdminMessage = error.Message,
					DeveloperMessage = error.Message
				};

				// When the fetch itself failed, job is still null, and the event gets a
				// placeholder job holding only the id.
				JobFailed?.Invoke(this, new JobFailedEventArgs(job ?? new Job { Identifier = releaseRequest.JobId }, error.Message));
			}
			finally
			{
				// Data downloaded for the release is not kept.
				(job?.JobDataProvider as IDisposable)?.Dispose();
			}

			// The result is returned whether or not the release succeeded; callers tell the cases
			// apart by its error.
			return result;
		}

		private void RaiseJobReleased(JobReleaseResultEventArgs result)
		{
			// Handler exceptions are logged and swallowed so that one handler cannot stop a batch
			// or skip the jobs after it.
			try
			{
				JobReleased?.Invoke(this, result);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "[JobManager.RaiseJobReleased] Exception in a JobReleased handler.");
			}
		}

		private static string GetPrinterAddress(JobReleaseRequest jobReleaseRequest)
		{
			Printer printer = jobReleaseRequest.Printer;
			return printer?.AddressSelected ?? printer?.Address ?? jobReleaseRequest.PrinterAddress;
		}

		private void UploadJob(Job job)
		{
			try
			{
				// The data is sent in its stored, coded form. The job's provider was replaced by
				// the store's in StoreLocally.
				using (Stream coded = job.JobDataProvider.GetStreamAsPersisted())
				{
					_uploadJobData(job.Identifier, coded, job.User);
				}
				Logger.Log("[JobManager.UploadJob] Job '{0}' uploaded.", job.Identifier);
				JobUploaded?.Invoke(this, new JobUploadedEventArgs(job));
			}
			catch (Exception ex)
			{
				// The job stays in the local store, to be released offline.
				Logger.LogError(ex, "[JobManager.UploadJob] Job '{0}' upload failed.", job.Identifier);
				// Marking the job offline keeps it available for release without the cloud.
				_localJobStore.MarkOffline(job.Identifier);
				JobUploadFailed?.Invoke(this, new JobUploadFailedEventArgs(job));
			}
		}

		/// <summary>
		/// Saves the job in the local store; from then on its data is read from there, and the data
		/// it came with is released.
		/// </summary>
		private void StoreLocally(Job job)
		{
			// The incoming provider is saved before the store replaces it, because SaveJob still
			// reads from it.
			IJobDataProvider incoming = job.JobDataProvider;
			_localJobStore.SaveJob(job);
			job.JobDataProvider = _localJobStore.GetJob(job.Identifier).JobDataProvider;

			// Disposing is skipped when the store gave back the same provider, so data still in
			// use is not closed.
			if (!ReferenceEquals(incoming, job.JobDataProvider))
			{
				(incoming as IDisposable)?.Dispose();
			}
		}

		private Job TryGetLocalJob(Guid jobId)
		{
			try
			{
				// A read failure is logged and treated as absent, so FetchJob goes on to download
				// a job whose local copy cannot be read.
				return _localJobStore.HasJob(jobId) ? _localJobStore.GetJob(jobId) : null;
			}
			catch (Exception ex)
			{
				Logger.Log("[JobManager.TryGetLocalJob] Cannot read job {0}: {1}", jobId, ex.Message);
				return null;
			}
		}

		private static bool HasData(Job job)
		{
			using (Stream data = job.JobDataProvider.GetJobDataStream())
			{
				// ReadByte returns -1 at the end of the stream, so an empty data stream gives
				// false.
				return data.ReadByte() >= 0;
			}
		}

		#endregion Private Methods
	}
}
