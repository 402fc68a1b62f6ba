using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Json;
using ElteLix.PrintAgent.Communication;
using static ElteLix.PrintAgent.Communication.Channels;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Offline;
using ElteLix.SecurePullPrint.Service.Communication;
using LocalUserAssociation = ElteLix.SecurePullPrint.Service.LocalUserAssociation;

namespace ElteLix.PrintAgent
{
	public class JobPosting : IJobPosting
	{
		#region IJobPosting
		Status IJobPosting.PostJob(Job job)
		{
			return JobPosting.PostJob(job);
		}

		void IJobPosting.PostJobBatch(IEnumerable<Job> jobs)
		{
			JobPosting.PostJobBatch(jobs);
		}

		#endregion

		#region Internal

		/// <summary>Gets the default job posting instance.</summary>
		public static IJobPosting Instance { get; } = new JobPosting();

		/// <summary>Job posting operation result status</summary>
		public enum Status
		{
			/// <summary>Job posting completed successfully.</summary>
			Succeeded,
			/// <summary>The server explicitly rejected the posting with an error response.</summary>
			RejectedByServer,
			/// <summary>The server could not be reached or did not give a definitive response.</summary>
			/// <remarks>
			///	  The Agent saves the posting and will periodically try to post the job again.
			/// </remarks>
			RetryScheduled
		}

		/// <summary>Posts the job to the Beacon service.</summary>
		/// <param name="job">The job.</param>
		public static Status PostJob(Job job)
		{
			try
			{
				// DoJobPosting records the last-posted time and applies any settings change the
				// server reported, whether or not the post throws.
				DoJobPosting(() => BeaconService.PostJob(job));
				Logger.Log("[JobPosting.PostJob] Job '{0}' successfully posted.", job.Identifier);
				return Status.Succeeded;
			}
			catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError)
			{
				// Failed to post. The server returned an error response.
				Logger.LogError("[JobPosting.PostJob] Job '{0}' rejected by the server: {1}", job.Identifier, ex.Message);
				// A server error response is final, so the job is not queued for retry.
				return Status.RejectedByServer;
			}
			catch (Exception ex)
			{
				// Failed to post. Other errors are considered transient.
				Logger.LogWarning("[JobPosting.PostJob] Failed to post job '{0}'. Error:{1}", job?.Identifier, ex.Message);
				// Every other failure, including null or unreachable-host errors, queues the job
				// in the offline store for a later Pump.
				OfflinePosting.Instance.AddJob(job);
				return Status.RetryScheduled;
			}
		}

		/// <summary>Posts a job batch.</summary>
		/// <param name="jobs">The jobs.</param>
		public static void PostJobBatch(IEnumerable<Job> jobs)
		{
			// Posting is skipped only when settings are loaded and ask for a state other than
			// Started. Before settings load, jobs are still posted.
			if (SettingsManager.Instance.SettingsLoaded && SettingsManager.Instance.Settings.DesiredAgentState != DesiredAgentState.Enabled)
				return;
			if (LocalConfig.Current.IsBlueprintServerlessOperatingMode())
				PostJobBatchToBlueprint(jobs);
			else
				PostJobBatchToBeacon(jobs);
		}

		/// <summary>Posts a job batch to the beacon.</summary>
		/// <param name="jobs">The jobs.</param>
		public static void PostJobBatchToBeacon(IEnumerable<Job> jobs)
		{
			var beacon = BeaconService;

			// EndBatching is called only after every job has gone through PostJob inside the same
			// context.
			using (var channelBatchingContext = new ChannelBatchingContext())
			{
				foreach (var job in jobs)
				{
					beacon.PostJob(job);
				}

				using (var multipartContent = channelBatchingContext.EndBatching())
				{
					// Unlike PostJob, a batch failure is not caught here and nothing is queued
					// offline. The exception reaches the caller.
					DoJobPosting(() => beacon.PostJobBatch(multipartContent));
				}
			}
		}

		/// <summary>Posts job batch to blueprint.</summary>
		/// <param name="jobs">The jobs.</param>
		public static void PostJobBatchToBlueprint(IEnumerable<Job> jobs)
		{
			// Each job is posted on its own, without DoJobPosting, so the last-posted time and the
			// settings refresh are not updated on this path.
			var channel = BeaconService;
			foreach (var job in jobs)
				channel.PostJob(job);
		}

		/// <summary>Posts any offline jobs that may have been saved earlier due failure to post to the server.</summary>
		/// <returns>`true` if all jobs were posted, `false` is there was an error, or the server has gone away again.</returns>
		public static bool PostOfflineJobs()
		{
			var result = OfflinePosting.Instance.Pump();
			// A null result from Pump is reported as false, the same as a failure.
			return result ?? false;
		}

		public static bool PostUserAssociationToSecurePrintService(Job job)
		{
			try
			{
				// With no User, every field is null.
				var userAssociation = new LocalUserAssociation
				{
					UserName = job.User?.Name,
					DomainName = job.User?.Domain,
					ReportedUserName = job.User?.Name,
					ReportedDomainName = job.User?.Domain,
					IsLocalUser = job.User?.IsLocal
				};
				SecurePrintServiceClient.Instance.AssociateUser(userAssociation);
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogWarning("[JobPosting.PostUserAssociationToSecurePrintService] Failed to register user association at secure print service: {0}", ex.Message);
			}
			return false;
		}

		public static bool PostJobToSecurePrintService(Job job)
		{
			try
			{
				SecurePrintServiceClient.Instance.PostJobMetaData(job.Identifier, Utilities.JsonSerialize(job));
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogWarning("[JobPosting.PostJob] Failed to post job to secure print service: {0}", ex.Message);
			}
			return false;
		}

		public static bool PostRawJobToSecurePrintService(Guid id, UpdateJobRawDataRequest job)
		{
			try
			{
				SecurePrintServiceClient.Instance.PostJobRawData(id, job);
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogWarning("[JobPosting.PostJob] Failed to post job to secure print service: {0}", ex.Message);
			}
			return false;
		}

		public static void PostSavedJobs() => JobUploadProcessing.Instance.Pump();
		#endregion

		#region Helpers

		/// <summary>
		/// Runs postAction inside a channel operation context. A failure still propagates, but the
		/// finally block first applies any SettingsLastModified the reply carried.
		/// </summary>
		private static void DoJobPosting(Action postAction)
		{
			using (var operationContext = new ChannelOperationContext())
			{
				var posted = false;
				try
				{
					postAction();
					posted = true;
				}
				finally
				{
					// This is read inside the using block, before the context is disposed.
					var reply = operationContext.SettingsLastModified;
					if (posted)
						LocalConfig.Current.SetLastJobPostedTime(DateTime.UtcNow);
					if (reply.HasValue)
						SettingsManager.Instance.RefreshSettingsIfNeeded(reply, Utilities.MacOS);
				}
			}
		}

		public static string GetOpenIdLoginEmailNoThrow(User user)
		{
			try
			{
				var settings = SettingsManager.Instance.Settings;
				// The secure print service is only queried when pull print or direct print is
				// enabled. Otherwise null is returned without a call.
				if (settings.SecurePullPrint?.Enabled == true || settings.DirectPrint?.Enabled == true)
				{
					return SecurePrintServiceClient.Instance.GetOpenIdLoginEmail(user);
				}
			}
			catch (Exception ex)
			{
				Logger.LogError("[JobPosting.GetOpenIdLoginEmailNoThrow] " + ex.Message);
			}
			return null;
		}

		public static bool GetIsSecureDirectNoThrow(string printerName)
		{
			try
			{
				// A null queue info or any other queue type gives false.
				return SecurePrintServiceClient.Instance.GetPrintQueueInfo(printerName)?.QueueType == "SecureDirect";
			}
			catch (Exception ex)
			{
				Logger.LogError("[JobPosting.GetIsSecureDirectNoThrow] " + ex.Message);
			}
			return false;
		}
		#endregion
	}
}
