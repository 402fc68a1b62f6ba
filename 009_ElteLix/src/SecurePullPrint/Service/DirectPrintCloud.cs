/*
 * Releases a held print job to a direct-print printer through a cloud API and waits for the
 * outcome. ReleaseJobViaCloudAsync builds a release request from the job, with a printer code
 * taken from the asset id or else the network address. It then fetches the user's existing access
 * token and asks the gateway to start the release. After that it polls the gateway by release id
 * until the release completes or the configured timeout passes. Reachability checks go to an
 * injectable function, which defaults to a core utility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using PHU = ElteLix.SecurePullPrint.Core.Utilities;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// Enables release of a <see cref="Job"/> on a Direct Print printer.
	///
	/// Notes:
	/// - The Direct Print request is relayed via the Cloud service.
	/// - The printer is identified by its asset id; when the asset id is missing, its IP address
	/// (or host name) is used instead.
	///
	/// </summary>
	class DirectPrintCloud : IDirectPrintCloud
	{
		private readonly ICloudApiGateway _cloudApiGateway;
		private readonly IUserTokenManager _userTokenManager;
		/// <summary>
		/// Takes an address and a timeout and reports whether the printer answers; it is injectable
		/// so callers can replace the default network check.
		/// </summary>
		private readonly Func<string, TimeSpan, bool> _isPrinterReachable;
		/// <summary>
		/// Defaults to 10 minutes, with a 10-second poll interval, so the release loop makes about
		/// 60 status polls before giving up.
		/// </summary>
		private readonly TimeSpan _timeout;
		private readonly TimeSpan _pollInterval;

		public DirectPrintCloud(
					ICloudApiGateway cloudApiGateway,
					IUserTokenManager userTokenManager,
					Func<string, TimeSpan, bool> isPrinterReachable = null,
					TimeSpan? timeout = null,
					TimeSpan? pollInterval = null)
		{
			_cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
			_userTokenManager = userTokenManager ?? throw new ArgumentNullException(nameof(userTokenManager));
			_isPrinterReachable = isPrinterReachable ?? DefaultReachabilityChecker;
			_timeout = timeout ?? TimeSpan.FromMinutes(10);
			_pollInterval = pollInterval ?? TimeSpan.FromSeconds(10);

			Logger.Log($"[{nameof(DirectPrintCloud)}.ctor] Constructed with " +
						$"timeout={_timeout}, poll={_pollInterval}");
		}

		public bool IsPrinterReachable(string address, TimeSpan timeout)
		{
			return _isPrinterReachable(address, timeout);
		}

		public async Task<DirectPrintCloudReleaseResult> ReleaseJobViaCloudAsync(Job job)
		{
			Logger.Log($"[{nameof(DirectPrintCloud)}.{nameof(ReleaseJobViaCloudAsync)}] " +
						$"Creating cloud release record... Job:{job.Identifier} Asset:{job.DirectPrinter?.AssetGuid}");
			var releaseRequest = CreateJobReleaseRequest(job);

			// A missing token aborts with an exception before any cloud release record is created.
			var userToken = await _userTokenManager.GetExistingUserAccessTokenAsync(job.User) ??
							throw new InvalidOperationException("User identity missing.");

			var jobRelease = _cloudApiGateway.InitiateJobRelease(releaseRequest, userToken);
			Logger.Log($"[{nameof(DirectPrintCloud)}.{nameof(ReleaseJobViaCloudAsync)}] Cloud release record created. " +
						$"Job:{job.Identifier} ReleaseId:{jobRelease.Id}");

			DateTime startTimeUtc = DateTime.UtcNow;

			// Elapsed time is checked before each wait, so the total can exceed _timeout by about
			// one poll interval plus the gateway calls.
			while (DateTime.UtcNow - startTimeUtc < _timeout)
			{
				// Waiting first gives the cloud time to act before the first status read.
				await Task.Delay(_pollInterval);

				var checkRelease = _cloudApiGateway.GetJobRelease(jobRelease.Id);
				// A missing status, or any state other than Complete, counts as still in progress
				// and keeps polling.
				if (checkRelease.Status is null ||
					checkRelease.Status.State != JobRelease.JobReleaseState.Complete)
				{
					LogReleaseInProgress(checkRelease, job.Identifier);
					continue;
				}

				// A release can list several jobs; only the entry matching this job's identifier
				// supplies the message and the error code.
				var jobResult = checkRelease.Jobs?.FirstOrDefault(x => x.JobId == job.Identifier);
				var adminMessage = jobResult?.StatusMessage?.AdminMessage;
				// A completed release whose outcome is neither Success nor Error matches no case,
				// so the loop keeps polling until the timeout.
				switch (checkRelease.Status?.Outcome)
				{
					case JobRelease.JobReleaseOutcome.Success:
						Logger.Log($"[{nameof(DirectPrintCloud)}.{nameof(ReleaseJobViaCloudAsync)}] Success. Job:{job.Identifier} ");
						return new DirectPrintCloudReleaseResult { ReleaseId = jobRelease.Id, Message = adminMessage };
					case JobRelease.JobReleaseOutcome.Error:
						LogReleaseError(checkRelease, job.Identifier);
						// Without a per-job status code, the error code falls back to
						// "UnknownError".
						return new DirectPrintCloudReleaseResult
						{
							ReleaseId = jobRelease.Id,
							ErrorCode = jobResult?.StatusMessage?.Code ?? "UnknownError",
							Message = adminMessage
						};
				}
			}

			// timed out
			Logger.Log($"[{nameof(DirectPrintCloud)}.{nameof(ReleaseJobViaCloudAsync)}] Timed out in {_timeout.TotalMinutes} minutes. Job:{job.Identifier} ");
			// A timeout is returned as an ordinary result with ErrorCode "Timeout", not thrown.
			return new DirectPrintCloudReleaseResult
			{
				ReleaseId = jobRelease.Id,
				ErrorCode = "Timeout",
				Message = $"Timed out in {_timeout.TotalMinutes} minutes.",
			};
		}

		private static void LogReleaseInProgress(JobRelease jobRelease, Guid jobId)
		{
			var jobResult = jobRelease.Jobs?.FirstOrDefault(x => x.JobId == jobId);
			var adminMessage = jobResult?.StatusMessage?.AdminMessage;
			Logger.Log($"[{nameof(DirectPrintCloud)}.{nameof(LogReleaseInProgress)}] Job:{jobId}. " +
						$"Updated:'{jobRelease.Updated}' Status:'{jobResult?.Status?.State}' {adminMessage}");
			DumpRoutesLog(jobResult?.RouteLog);
		}

		private static void LogReleaseError(JobRelease jobRelease, Guid jobId)
		{
			var jobResult = jobRelease.Jobs?.FirstOrDefault(x => x.JobId == jobId);
			Logger.Log($"[{nameof(DirectPrintCloud)}.{nameof(LogReleaseError)}] Cloud returned error state for Job:{jobId}. " +
						$"Error:{jobResult?.StatusMessage?.Code} Detail:{jobResult?.StatusMessage?.DeveloperMessage}");
			DumpRoutesLog(jobResult?.RouteLog);
		}

		private static void DumpRoutesLog(IList<string> routesLog)
		{
			// Logs only when the route log is present and non-empty; its entries are joined with
			// commas at verbose level.
			if (routesLog is { Count: > 0 })
			{
				Logger.LogVerbose($"[{nameof(DirectPrintCloud)}.{nameof(DumpRoutesLog)}] Cloud release routes log - " + string.Join(", ", routesLog));
			}
		}

		/// <summary>
		/// Create a <see cref="JobReleaseRequest"/> for a <see cref="DirectPrintCloud"/> <see cref="Job"/>.
		/// </summary>
		internal static JobReleaseRequest CreateJobReleaseRequest(Job job)
		{
			// Fails fast when the job has no direct printer, since the printer code is derived
			// from it.
			var directPrinter = job.DirectPrinter ?? throw new InvalidOperationException("job.DirectPrinter is missing");

			var jobRelease = new JobReleaseRequest
			{
				UserId = job.User.Id,
				Jobs = new List<JobReleaseRequest.Job>(1)
				{
					new JobReleaseRequest.Job
					{
						JobId = job.Identifier,
					}
				},
				PrinterCode = GetPrinterCode(directPrinter),
				Initiator = JobRelease.JobReleaseInitiator.PusherLandscape,
			};

			return jobRelease;
		}

		internal static string GetPrinterCode(DirectPrinter directPrinter)
		{
			if (directPrinter.AssetGuid != default)
			{
				return $"id:{directPrinter.AssetGuid}";
			}

			var address = directPrinter.IpAddress?.Length > 0 ? directPrinter.IpAddress : directPrinter.HostName;
			Logger.Log($"[{nameof(DirectPrintCloud)}.{nameof(GetPrinterCode)}] Warning - Queue {directPrinter.QueueId} AssetGuid is missing. Fallback to network address {address}");
			return "net:" + address;
		}

		private static bool DefaultReachabilityChecker(string address, TimeSpan timeout)
		{
			// Blocks the calling thread on the asynchronous utility to fit the synchronous
			// delegate signature.
			return PHU.IsPrinterReachableAsync(address, timeout).Result;
		}
	}
}
