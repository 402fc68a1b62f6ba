/*
 * Steers what the job manager does with a job being added, only through the event args: the
 * handler sets e.Offline or e.Cancel and returns early after each. Outside offline mode it tracks
 * the user, fetches the user's existing access token synchronously and sends the job to the cloud
 * gateway. It then merges the validation result and cost that the cloud returns into the job.
 * Which notification announces an accepted job depends on the storage settings and the cost
 * warning flag.
 */
using System;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Interfaces;
using ElteLix.SecurePullPrint.JobManager;

namespace ElteLix.SecurePullPrint.Service
{
    internal partial class JobStoreEventDispatcher
    {
        /// <summary>
        /// Registers a job with the cloud before the job manager stores it. Offline, or when the
        /// cloud cannot be reached, the job is kept as an offline job; a job the cloud refuses for
        /// lack of funds is cancelled.
        /// </summary>
        private void JobStore_OnJobAdding(object sender, JobAddingEventArgs e)
        {
            var job = e.Job;
            // Offline mode returns before any cloud call, so such jobs get no user tracking, token
            // fetch or auto-delegation.
            if (_offlineModeDetector.InOfflineMode)
            {
                Logger.Log($"[{nameof(JobStoreEventDispatcher)}.{nameof(JobStore_OnJobAdding)}] In offline mode, job {job.Identifier} kept as offline job.");
                e.Offline = true;
                return;
            }

            // Runs before the try, so an exception from here is not turned into an offline job by
            // the catches below.
            TrackPrintUserNoThrow(job.User);

            try
            {
                _delegatePrintManager.AddUserEmailWhenNeeded(job.User, true);
                // GetAwaiter().GetResult() blocks this synchronous event handler until the token
                // task completes.
                var userToken = _userTokenManager.GetExistingUserAccessTokenAsync(job.User).GetAwaiter().GetResult();
                var addedJob = _cloudApiGateway.AddUserJob(job, userToken);
                if (addedJob != null)
                {
                    // Only non-null values from the cloud overwrite the job's own: a null JobCost
                    // in the answer leaves the job's existing cost in place.
                    job.ValidateJobResponse = addedJob.ValidateJobResponse ?? job.ValidateJobResponse;
                    job.JobCost = addedJob.JobCost ?? job.JobCost;
                }

                // Comparing with false keeps a null response or a null CanProceed as accepted;
                // only an explicit false cancels the job.
                if (job.ValidateJobResponse?.CanProceed == false)
                {
                    Logger.Log($"[{nameof(JobStoreEventDispatcher)}.{nameof(JobStore_OnJobAdding)}] Job {job.Identifier} refused by the cloud.");
                    NotifyJobRejected(job);
                    e.Cancel = true;
                    return;
                }

                // Reached only when the cloud did not refuse the job, so auto-delegated users are
                // set just for accepted jobs.
                _delegatePrintManager.SetJobAutoDelegatedUsers(job.User, job.Identifier);
            }
            catch (MpsWebException ex) when (ex.Error?.ErrorCode == InsufficientFund)
            {
                // This filter is tried first, so insufficient funds cancels the job instead of
                // falling into the offline fallback below.
                Logger.Log($"[{nameof(JobStoreEventDispatcher)}.{nameof(JobStore_OnJobAdding)}] Job {job.Identifier} cancelled: {InsufficientFund}");
                NotifyJobRejected(job);
                e.Cancel = true;
                return;
            }
            catch (MpsWebException ex) when (!IsEkmException(ex))
            {
                // Other web errors keep the job offline, except those IsEkmException matches;
                // those are not caught by any clause and leave the handler.
                Logger.LogError($"[{nameof(JobStoreEventDispatcher)}.{nameof(JobStore_OnJobAdding)}] Job {job.Identifier} kept as offline job: {ex.Message}");
                e.Offline = true;
                return;
            }
            catch (Exception ex) when (ex is not MpsWebException)
            {
                // Any failure that is not a web error, from the gateway, the token fetch or
                // delegation, also keeps the job offline.
                Logger.LogError($"[{nameof(JobStoreEventDispatcher)}.{nameof(JobStore_OnJobAdding)}] Job {job.Identifier} kept as offline job: {ex.Message}");
                e.Offline = true;
                return;
            }

            // Jobs kept in the cloud are announced once uploaded (JobStore_JobUploaded).
            if (SecureReleaseSettings.PrintServerDeliveryOnly || SecureReleaseSettings.JobStorageLocations == JobStorageLocations.Cloud)
            {
                // These jobs are announced as uploading here, not as ready to release.
                NotifyJobUploading(job);
            }
            else if (job.ValidateJobResponse?.ShowCostWarning == true)
            {
                // A cost warning from validation replaces the plain ready notice.
                NotifyJobReadyWarning(job);
            }
            else
            {
                NotifyJobReadyToRelease(job);
            }
        }
    }
}
