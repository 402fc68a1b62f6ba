/*
 * Stores print jobs as files in one folder: each job body sits in a file named by its GUID with no
 * extension, beside a "<guid>.json" sidecar holding its expiry time and paused and offline flags.
 * AddJob and SaveJob write bodies through JobPacker with a JobCoder built from the customer id and
 * key, and GetJob reads the header to pick the coding flags before decoding. A timer runs
 * ReaperProc every half of the configured job lifetime and deletes jobs whose sidecar expiry has
 * passed; a settings change recomputes that interval. The listing methods scan sidecar files,
 * while HasJob and GetJob look at body files, and every sidecar read, write and delete holds
 * _jsonFileLock.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// LocalJobStore describes the interface for accessing a local storage solution for jobs
	/// </summary>
	public sealed class LocalJobStore : ILocalJobStore
	{
		#region Private Fields

		private readonly string _jobStoreFolder;
		private readonly Guid _customerId;
		private readonly byte[] _encryptionKey;
		private readonly object _jsonFileLock = new object();
		/// <summary>
		/// Reaper interval; stays at four hours only when no settings manager is given, otherwise
		/// the constructor sets it to half the job lifetime.
		/// </summary>
		private TimeSpan _jobExpiryCheck = TimeSpan.FromHours(4);
		private readonly ISettingsManager _settingsManager;

		#endregion Private Fields

		#region Public Properties

		/// <summary>
		/// The category of job store i.e. local or cloud
		/// </summary>
		public JobStoreCategory Category { get { return JobStoreCategory.Local; } }

		private Timer ReapTimer { get; }
		/// <summary>
		/// Computed on every read, so it follows the current settings rather than those seen at
		/// construction.
		/// </summary>
		private TimeSpan JobExpiryPeriod => GetJobLifeTime();

		#endregion Public Properties

		#region ILocalJobStore interface

		/// <summary>
		/// The empty delegate lets the event be raised without a null check even when nobody
		/// subscribes.
		/// </summary>
		public event EventHandler LocalJobPurged = delegate { };

		#endregion ILocalJobStore interface

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="jobStoreFolder">location the job store should use as storage</param>
		public LocalJobStore(string jobStoreFolder, ISettingsManager settingsManager, Guid customerId, byte[] encryptionKey)
		{
			if (string.IsNullOrEmpty(jobStoreFolder))
				throw new ArgumentException(nameof(jobStoreFolder));
			
			_jobStoreFolder = jobStoreFolder;
			_encryptionKey = encryptionKey;
			_settingsManager = settingsManager;
			_customerId = customerId;
			
			//Listen to settings change
			if(settingsManager != null)
			{
				settingsManager.SettingsChanged += SettingsManager_SettingsChanged;
				// Half the lifetime, but at least one second; with the default two-day lifetime
				// this gives 86400 seconds, one check a day.
				_jobExpiryCheck = TimeSpan.FromSeconds(Math.Max(val1: 1, val2: GetJobLifeTime().TotalSeconds / 2));
			}

			Utilities.EnsureFolderExists(jobStoreFolder, false);
			// The first reap runs one interval after construction, not at once.
			ReapTimer = new Timer(ReaperProc, null, _jobExpiryCheck, _jobExpiryCheck);

			Logger.Log("[LocalJobStore.ctor] LocalJobStore constructed. StoreFolder: {0}.", _jobStoreFolder);
		}

		#region IJobStore

		///<inheritdoc/>
		public int GetJobCount()
		{
			return ListJobs().Count();
		}

		///<inheritdoc/>
		public void AddJob(Job job)
		{
			string filename = GetFilename(job);

			// FileMode.CreateNew below also throws if the file appears between this check and the
			// open.
			if (File.Exists(filename))
			{
				throw new InvalidOperationException("Job already exists: " + job.Identifier.ToString());
			}

			bool created = false;
			try
			{
				using (FileStream file = new FileStream(filename, FileMode.CreateNew, FileAccess.Write))
				{
					// Set only once the file is open, so the catch deletes a file this call
					// created and never a job that already existed.
					created = true;
					JobPacker.SaveToPersistStore(job, new JobCoder(_customerId, _encryptionKey, new CodingFlags(), null), file);
				}
				// SetJobExpiry logs its own failures, so a job whose sidecar could not be written
				// is still kept and AddJob does not throw.
				SetJobExpiry(job); // Expiry is set after the job has been written to disk.
			}
			catch (Exception)
			{
				if (created)
				{
					try
					{
						File.Delete(filename);
					}
					catch (Exception e)
					{
						Logger.LogVerbose("Failed to delete " + filename + ", exception was " + e.Message);
					}
				}
				// The original exception reaches the caller after any partial file is removed.
				throw;
			}
		}

		///<inheritdoc/>
		public void SaveJob(Job job)
		{
			string filename = GetFilename(job);

			// A missing job goes through AddJob, which also writes its expiry; an existing job
			// keeps its current sidecar.
			if (!File.Exists(filename))
			{
				AddJob(job);
				return;
			}

			//Normal behaviour just replace the file. Update the job file
			string tempFile = Path.Combine(_jobStoreFolder, string.Format("{0}.tmp", Guid.NewGuid()));

			// The temp file ends in ".tmp", so the reaper, which takes only extensionless files,
			// and ListJobs, which takes only ".json", both skip it.
			try
			{
				using (FileStream file = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write))
				{
					JobPacker.SaveToPersistStore(job, new JobCoder(_customerId, _encryptionKey, new CodingFlags(), null), file);
				}

				// File.Replace swaps the temp file in for the stored one, so the stored job is
				// never left missing.
				File.Replace(tempFile, filename, null);
			}
			catch (Exception e)
			{
				Logger.LogError(e, "[LocalJobStore.SaveJob] Exception");
				throw;
			}
			finally
			{
				try
				{
					// After a successful replace the temp file is gone, and File.Delete on a missing
					// file does not throw.
					File.Delete(tempFile);
				}
				catch (Exception e)
				{
					Logger.LogVerbose("Failed to delete " + filename + ", exception was " + e.Message);
				}
			}
		}

		///<inheritdoc/>
		public Job GetJob(Guid jobId)
		{
			string filename = GetFilename(jobId);

			if (!File.Exists(filename))
				throw new KeyNotFoundException("Cannot find job " + jobId);

			using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				JobHeaderFlags flags = new JobHeaderFlags();
				string header = JobPacker.ReadHeader(file);

				// ReadHeader has already advanced the stream, so for "v3" the flags are read next
				// from the same position; "v1" turns off AES-256 and "v2" keeps the default flags.
				switch (header)
				{
					case "v1":
						flags.UseAes256 = false;
						break;

					case "v3":
						flags = JobPacker.ReadFlags(file);
						flags.Encrypted = true;
						break;

					case "v2":
						break;

					default:
						throw new Exception("All jobs should have v1/v2/v3 format header.");
				}

				JobCoder coder = new JobCoder(_customerId, _encryptionKey, flags, null);

				var job = JobPacker.ReadJobInfo(jobId, coder, file);
				// Metadata that was read is dropped when the stored flags say the job has none.
				if (!flags.HasMetaData)
				{
					job.MetaData = null;
				}

				// The provider keeps the path and coder to reopen the body later, because the
				// stream used here is closed when this method returns.
				job.JobDataProvider = new LocalJobDataProvider(jobId, filename, coder);

				return job;
			}
		}

		///<inheritdoc/>
		public void DeleteJob(Guid jobId)
		{
			try
			{
				// File.Delete on a missing file does not throw, so an unknown id still reaches the
				// sidecar delete and the purge event.
				File.Delete(Path.Combine(_jobStoreFolder, jobId.ToString()));
				Logger.Log("[LocalJobStore.DeleteJob] Job '{0}' removed.", jobId);
				
				string jsonfilepath = Path.Combine(_jobStoreFolder, $"{jobId}.json");
				lock(_jsonFileLock)
				{
					File.Delete(jsonfilepath);
				}

				// Raised once for every deleted job; ReaperProc raises it once more after its
				// loop.
				LocalJobPurged(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				// Failures are only logged, so callers cannot tell whether the job was removed.
				Logger.Log("[LocalJobStore.DeleteJob] Exception thrown deleting job {0} - {1}", jobId, ex.Message);
			}
		}

		///<inheritdoc/>
		public bool HasJob(Guid jobId)
		{
			try
			{
				return File.Exists(Path.Combine(_jobStoreFolder, jobId.ToString()));
			}
			catch (Exception ex)
			{
				Logger.Log("[LocalJobStore.HasJob] Exception thrown '{0}'", ex.Message);
				return false;
			}
		}

		private string GetFilename(Job job)
		{
			return GetFilename(job.Identifier);
		}

		private string GetFilename(Guid jobId)
		{
			return Path.Combine(_jobStoreFolder, jobId.ToString());
		}
		#endregion IJobStore

		#region ILocalJobStore

		///<inheritdoc/>
		public IEnumerable<Guid> ListJobs()
		{
			// Replace strips each ".json" in the path before the name is taken; names that are not
			// GUIDs become Guid.Empty and are filtered out.
			List<Guid> guids = Directory.GetFiles(_jobStoreFolder, "*.json")
											.Select(x => x.Replace(".json", ""))
											.Select(x => TryParseGuid(Path.GetFileName(x)))
											.Where(x => x != Guid.Empty)
											.ToList();

			Logger.Log("[LocalJobStore.ListJobs] list '{0}' jobs from {1}", guids.Count, _jobStoreFolder);

			return guids;
		}

		///<inheritdoc/>
		public void PauseJob(Guid jobId)
		{
			SetAttachedJobProperties(jobId, paused: true);
		}

		///<inheritdoc/>
		public void ResumeJob(Guid jobId)
		{
			SetAttachedJobProperties(jobId, paused: false);
		}

		///<inheritdoc/>
		public void MarkOffline(Guid jobId)
		{
			SetAttachedJobProperties(jobId, offline: true);
		}

		///<inheritdoc/>
		public IEnumerable<Guid> ListPausedJobs()
		{
			// Lazy: nothing is read until enumeration, and each sidecar is read and parsed then.
			foreach (string file in Directory.GetFiles(_jobStoreFolder, "*.json"))
			{
				Guid guid = TryParseGuid(Path.GetFileNameWithoutExtension(file));
				var jobProperties = GetAttachedJobProperties(guid);
			
				if (jobProperties?.JobPaused == true)
				{
					yield return guid;
				}
			}
		}

		public IEnumerable<Guid> ListOfflineJobs()
		{
			foreach (string file in Directory.GetFiles(_jobStoreFolder, "*.json"))
			{
				Guid guid = TryParseGuid(Path.GetFileNameWithoutExtension(file));
				var jobProperties = GetAttachedJobProperties(guid);
			
				if (jobProperties?.JobOffline == true)
				{
					yield return guid;
				}
			}
		}

		#endregion ILocalJobStore

		#region Private Methods

		private void SettingsManager_SettingsChanged(object sender, EventArgs e)
		{
			var jobLifeTime = JobExpiryPeriod;
			var checkInterval = TimeSpan.FromSeconds(Math.Max(val1: 1, val2: jobLifeTime.TotalSeconds / 2));
			
			// An unchanged interval leaves the timer alone; otherwise Change resets both the due
			// time and the period, so the next reap is a full interval away.
			if (checkInterval == _jobExpiryCheck)
			{
				Logger.Log("[LocalJobStore.SettingsManager_SettingsChanged] no expiry change detected. expiry:{0}", jobLifeTime);
				return;
			}
			
			_jobExpiryCheck = checkInterval;
			ReapTimer.Change(_jobExpiryCheck, _jobExpiryCheck);
			
			Logger.Log("[LocalJobStore.SettingsManager_SettingsChanged] new interval:{0}, expiry:{1}", _jobExpiryCheck, jobLifeTime);
		}


		private TimeSpan GetJobLifeTime()
		{
			// A missing settings manager, section or lifetime, or a string TimeSpan cannot parse,
			// all fall back to two days.
			if (!TimeSpan.TryParse(_settingsManager?.LastKnownGood.SecureReleaseSettings?.JobLifetime, out var appliedLifeTimeSetting))
			{
				appliedLifeTimeSetting = TimeSpan.FromDays(2);
			}
			return appliedLifeTimeSetting;
		}

		#endregion Private Methods

		#region Private json I/O methods

		/// <summary>
		/// When there is no sidecar, the expiry is null and the lifted comparison with null is
		/// false, so the job counts as not expired; only an exception uses the fallback on file
		/// write time plus lifetime.
		/// </summary>
		bool IsJobFileExpired(Guid jobId, DateTime jobFileTime)
		{
			try
			{
				var jobProperties = GetAttachedJobProperties(jobId);
				var expiry = jobProperties?.JobExpiryTime.RoundTripToDateTime().ToUniversalTime();
				return DateTime.UtcNow > expiry;
			}
			catch (Exception ex)
			{
				Logger.Log("[LocalJobStore.IsJobFileExpired]" +
								"Failed to retrieve json file to get job expiry due to '{0}'", ex.Message);

				return DateTime.Now > jobFileTime.Add(JobExpiryPeriod);
			}
		}

		/// <summary>
		/// Every property is nullable, so the merging overload can tell a value that was never set
		/// from one that was.
		/// </summary>
		private class AttachedJobProperties
        {
            public string JobExpiryTime
            {
                get;
                set;
            }
			
			public bool? JobPaused
			{
				get;
				set;
			}

			public bool? JobOffline
			{
				get;
				set;
			}
        }

		private string GetJobJsonFilePath(Guid jobId) => Path.Combine(_jobStoreFolder, $"{jobId}.json");

		AttachedJobProperties GetAttachedJobProperties(Guid jobId)
		{
			try
			{
				var jsonFilePath = GetJobJsonFilePath(jobId);
				if (File.Exists(jsonFilePath))
				{
					lock (_jsonFileLock)
					{
						// The file is read and parsed under the lock; any failure is logged and
						// null returned.
						return Newtonsoft.Json.JsonConvert.DeserializeObject<AttachedJobProperties>(File.ReadAllText(jsonFilePath));
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogError("[LocalJobStore.GetAttachedJobProperties] Exception {0}", ex.Message);
			}
			return null;
		}

		void SetAttachedJobProperties(Guid jobId, AttachedJobProperties jobProperties)
		{
			var jsonFilePath = GetJobJsonFilePath(jobId);
			string message = Newtonsoft.Json.JsonConvert.SerializeObject(jobProperties);

			lock (_jsonFileLock)
			{
				File.WriteAllText(jsonFilePath, message);
			}
		}

		/// <summary>
		/// Only the arguments given overwrite stored values; for example PauseJob passes paused
		/// true, and the expiry and offline flag already in the sidecar are kept.
		/// </summary>
		void SetAttachedJobProperties(Guid jobId, string expiryTime = null, bool? paused = null, bool? offline = null)
		{
			var jobProperties = GetAttachedJobProperties(jobId) ?? new AttachedJobProperties();
			jobProperties.JobExpiryTime = expiryTime ?? jobProperties.JobExpiryTime;
			jobProperties.JobPaused = paused ?? jobProperties.JobPaused;
			jobProperties.JobOffline = offline ?? jobProperties.JobOffline;
			SetAttachedJobProperties(jobId, jobProperties);
		}
		#endregion Private json I/O methods

		private void ReaperProc(object state)
		{
			try
			{
				Logger.Log("[LocalJobStore.ReaperProc] Expired job reaping started. expiry period is {0}.", JobExpiryPeriod);

				DirectoryInfo di = new DirectoryInfo(_jobStoreFolder);
				//Linq loves to throw exceptions - wrap it all in a try-catch block.
				var expiredJobGuids = di.GetFiles()
						.Where(file => string.IsNullOrWhiteSpace(file.Extension)) //Grab only files without a file extension.
						.Where(file => IsJobFileExpired(TryParseGuid(file.Name), file.LastWriteTime))
						.Select(x => TryParseGuid(x.Name))
						.Where(x => x != Guid.Empty)
						.ToList();

				foreach (var guid in expiredJobGuids)
				{
					DeleteJob(guid);
				}

				Logger.Log("[LocalJobStore.ReaperProc] {0} jobs removed.", expiredJobGuids.Count);

				if (expiredJobGuids.Count > 0)
					LocalJobPurged(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				// Exceptions end here so a failed reap does not escape the timer callback; the
				// next tick tries again.
				Logger.Log("[LocalJobStore.ReaperProc] Exception occurred: {0}.", ex.Message);
			}
		}
		
		private static Guid TryParseGuid(string str)
		{
			// Guid.Empty marks a failed parse, which the callers filter out.
			return !Guid.TryParse(str, out Guid guid) ? Guid.Empty : guid;
		}

		private void SetJobExpiry(Job job)
		{
			try
			{
				// Expiry is fixed once as submitted time plus the current lifetime, so a later
				// lifetime change does not alter jobs already stored.
				string jobExpiryTime = job.SubmittedTime.Add(JobExpiryPeriod).RoundTripToString();
				SetAttachedJobProperties(job.Identifier, jobExpiryTime);
			}
			catch (Exception ex)
			{
				Logger.Log("[LocalJobStore.SetJobExpiry] Failed to set job expiry to json file, due to '{0}'", ex.Message);
			}
		}

	}
}
