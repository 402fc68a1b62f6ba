/*
 * Turns job manager events into user notifications, job reports and calls to the cloud gateway.
 * The constructor attaches one handler per job manager event, and each handler decides by job
 * flags and current settings whether to notify, report or skip. Release results split into a
 * failure path and a success path, and both stop before calling the cloud when the release id is
 * empty. Every user message goes through the `NotifyJobStatus` overload that takes a callback: it
 * seeds the document name and job id, lets the callback add cost or printer details, and then
 * hands the parameters to the overload that addresses the desktop user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Interfaces;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.Service.BillingAccount;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Handles job store events and takes required actions
    /// </summary>
    internal partial class JobStoreEventDispatcher
    {
        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly INotificationServer _notificationService;
        private readonly IJobReporter _jobReporter;
        private readonly ISettingsManager _settingsManager;
        private readonly IOfflineModeDetector _offlineModeDetector;
        private readonly IReleaseActivityManager _releaseActivityManager;
        private readonly IUserAssociationManager _userAssociationManager;
        private readonly IUserTokenManager _userTokenManager;
        private readonly IPolicyPrint _policyPrint;
        private readonly IDelegatePrintManager _delegatePrintManager;
        private readonly IBillingAccountManager _billingAccountManager;

        private const string InsufficientFund = nameof(InsufficientFund);

        public JobStoreEventDispatcher(
            IJobManager jobManager,
            ICloudApiGateway cloudApiGateway,
            INotificationServer notificationService,
            IJobReporter jobReporter,
            ISettingsManager settingsManager,
            IOfflineModeDetector offlineModeDetector,
            IReleaseActivityManager releaseActivityManager,
            IUserAssociationManager userAssociationManager,
            IUserTokenManager userTokenManager,
            IPolicyPrint policyPrint,
            IDelegatePrintManager delegatePrintManager,
            IBillingAccountManager billingAccountManager)
        {
            // Unlike the collaborators assigned below, these four are stored without a null check,
            // so a null shows up only when a handler first uses it.
            _cloudApiGateway = cloudApiGateway;
            _notificationService = notificationService;
            _jobReporter = jobReporter ?? throw new ArgumentNullException(nameof(jobReporter));
            _settingsManager = settingsManager;
            _offlineModeDetector = offlineModeDetector;
            _releaseActivityManager = releaseActivityManager ?? throw new ArgumentNullException(nameof(releaseActivityManager));
            _userAssociationManager = userAssociationManager ?? throw new ArgumentNullException(nameof(userAssociationManager));
            _userTokenManager = userTokenManager ?? throw new ArgumentNullException(nameof(userTokenManager));
            _policyPrint = policyPrint ?? throw new ArgumentNullException(nameof(policyPrint));
            _delegatePrintManager = delegatePrintManager ?? throw new ArgumentNullException(nameof(delegatePrintManager));
            _billingAccountManager = billingAccountManager ?? throw new ArgumentNullException(nameof(billingAccountManager));

            // `jobManager` is used only to attach these handlers and is not kept in a field.
            jobManager.JobPaused += JobStore_JobPaused;
            jobManager.JobAdding += JobStore_OnJobAdding;
            jobManager.JobAdded += JobStore_JobAdded;
            jobManager.JobUploaded += JobStore_JobUploaded;
            jobManager.JobUploadFailed += JobManager_JobUploadFailed;
            jobManager.JobFailed += JobManager_JobFailed;
            jobManager.JobReleased += JobStore_OnJobReleased;
            jobManager.JobReleasePulseRaised += JobManager_OnJobReleasePulse;
        }

        /// <summary>
        /// Reads `LastKnownGood` on every access, so each handler sees the settings that are
        /// current when its event fires, not those from construction.
        /// </summary>
        private SecureReleaseSettings SecureReleaseSettings => _settingsManager.LastKnownGood.SecureReleaseSettings;

        /// <summary>
        /// Only the pause reason `PendingUserIdentity` starts the login flow for the job owner; any
        /// other reason is ignored.
        /// </summary>
        private void JobStore_JobPaused(object sender, JobPausedEventArgs e)
        {
            if (e.Reason == "PendingUserIdentity")
            {
                _userAssociationManager.StartUserLoginFlow(e.Job.User.Name, e.Job.User.Domain);
            }
        }

        /// <summary>
        /// Returns true only when the error parameters hold an `ExceptionName` entry whose value
        /// contains `DataProtectionException`. A null `Error`, null `Parameters` or a missing key
        /// all give false.
        /// </summary>
        private static bool IsEkmException(MpsWebException ex)
        {
            string exceptionName = null;
            bool throwMe =
                (ex.Error?.Parameters?.TryGetValue("ExceptionName", out exceptionName) ?? false) &&
                (exceptionName?.Contains("DataProtectionException") ?? false);
            return throwMe;
        }

        /// <summary>
        /// Registers the user with the release activity manager and then with policy print as a
        /// single "name@domain" entry. Any exception is logged and swallowed, so if the first call
        /// throws, the second is skipped.
        /// </summary>
        private void TrackPrintUserNoThrow(User user)
        {
            try
            {
                _releaseActivityManager.TrackUser(user);
                _policyPrint.TrackUsers(new[] { $"{user.Name}@{user.Domain}" }, true);
            }
            catch (Exception ex)
            {
                Logger.Log($"[{nameof(JobStoreEventDispatcher)}.{nameof(TrackPrintUserNoThrow)}] Omit Exception: {ex.Message}");
            }
        }

        private void NotifyJobReadyToFailoverRelease(Job job)
        {
            NotifyJobStatus(job, "PrintScoutErrors.JobReadyToDirectRelease", NotificationType.ReadyToRelease);
        }

        /// <summary>
        /// Self-initiated jobs get nothing. Only offline jobs lead to a message: serverless
        /// blueprint mode starts a popup in the user session, and any other mode queues a
        /// direct-release notification.
        /// </summary>
        private void JobStore_JobAdded(object sender, JobAddedEventArgs e)
        {
            if(e.Job.IsSelfInitiatedJob)
            {
                return;
            }

            if (e.IsOfflineJob )
            {
                Logger.Log("[JobStoreEventDispatcher.JobStore_JobAdded] In offline mode, notify ready for direct release.");

                if (ServiceLocator.Registry.IsBlueprintServerlessMode)
                {
                    StartBlueprintFailoverPopupElectronApp(e.Job);
                }
                else
                {
                    NotifyJobReadyToFailoverRelease(e.Job);
                }
                
            }
        }

        /// <summary>
        /// Under any other storage setting the upload is only logged, with no user message.
        /// </summary>
        private void JobStore_JobUploaded(object sender, JobUploadedEventArgs e)
        {
            // if job not delivered to the server, notify client in lan mode
            if (SecureReleaseSettings.PrintServerDeliveryOnly || SecureReleaseSettings.JobStorageLocations == JobStorageLocations.Cloud)
            {
                NotifyJobReadyToRelease(e.Job);
            }

            Logger.Log(
                "[JobStoreEventDispatcher.JobStore_JobUploaded] Job uploaded to the cloud: '{0}'",
                e.Job.Identifier);
        }

        /// <summary>
        /// This uses the same settings test as the upload-success handler, so a user who is told
        /// about a ready job is also told when its upload fails.
        /// </summary>
        private void JobManager_JobUploadFailed(object sender, JobUploadFailedEventArgs e)
        {
            // if job not delivered to server, notify client in lan mode
            if (SecureReleaseSettings.PrintServerDeliveryOnly || SecureReleaseSettings.JobStorageLocations == JobStorageLocations.Cloud)
            {
                const string messageCode = "PrintScoutErrors.JobUploadFailed";
                NotifyJobStatus(e.Job, messageCode, NotificationType.Error);
            }

            Logger.Log(
                "[JobStoreEventDispatcher.JobManager_JobUploadFailed] Job upload failed: '{0}'",
                e.Job.Identifier);
        }

        /// <summary>
        /// The failure detail is added to the message parameters under "Exception" and is also
        /// written to the log.
        /// </summary>
        private void JobManager_JobFailed(object sender, JobFailedEventArgs e)
        {
            const string messageCode = "PrintScoutErrors.JobFailed";
            NotifyJobStatus(e.Job, messageCode, NotificationType.Error, dict =>
            {
                dict["Exception"] = e.Exception;
            });

            Logger.Log(
                $"[{nameof(JobStoreEventDispatcher)}.{nameof(JobManager_JobFailed)}] "
                + $"Job {e.Job.Identifier} failed. {e.Exception}");
        }

        /// <summary>
        /// A null `Job` does not return early here; it reaches the failure or success path, chosen
        /// by `HasError`.
        /// </summary>
        private void JobStore_OnJobReleased(object sender, JobReleaseResultEventArgs e)
        {
            // Skip notifying job-releaser for MFP self-initiated job
            if( e.Job?.IsSelfInitiatedJob == true)
            {
                return;
            }

            if (e.HasError)
            {
                OnJobReleaseFailed(e);
            }
            else
            {
                OnJobReleaseSuccess(e);
            }
        }

        /// <summary>
        /// The pulse is forwarded as is. A gateway failure is logged and not rethrown, so it does
        /// not propagate back to the code that raised the event.
        /// </summary>
        private void JobManager_OnJobReleasePulse(object sender, JobReleasePulseEventArgs e)
        {
            try
            {
                _cloudApiGateway.PostJobReleasePulse(e.JobReleasePulse);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[{nameof(JobStoreEventDispatcher)}.{nameof(JobManager_OnJobReleasePulse)}] Failed calling {nameof(_cloudApiGateway.PostJobReleasePulse)} : {{0}}", ex.Message);
            }
        }

        /// <summary>
        /// The user is told only when the job is direct and a localized error exists. The error
        /// parameters are passed straight to the dictionary overload, so no document name or job id
        /// is added. A failure while notifying is also caught by the same handler and logged under
        /// the `NotifyJobFailed` name.
        /// </summary>
        private void OnJobReleaseFailed(JobReleaseResultEventArgs e)
        {
            try
            {
                if (e?.LocalizedReleaseError != null)
                {
                    var job = e.Job;
                    if (job?.IsDirectJob == true)
                    {
                        // For example, context "PrintScoutErrors" and code "X" give the message
                        // code "PrintScoutErrors.X".
                        var messageCode = e.LocalizedReleaseError.Context + "." + e.LocalizedReleaseError.Code;
                        var messageParameters = e.LocalizedReleaseError.Parameters;
                        NotifyJobStatus(e.Job, messageCode, NotificationType.Error, messageParameters);
                    }
                }

                if (e.JobReleaseId == Guid.Empty)
                {
                    // Which means it's direct release
                    Logger.Log($"[{nameof(JobStoreEventDispatcher)}.{nameof(OnJobReleaseFailed)}] Direct release detected by jobReleaseId, skip notifying cloud job-releaser.");
                    return;
                }

                // Reached only for releases that carry a non-empty id. It passes the reattempt
                // flag from the event together with the localized error.
                _cloudApiGateway.NotifyJobFailed(e.JobReleaseId, e.JobId, e.PrinterAddress, e.LocalizedReleaseError, e.CanReattempt);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[{nameof(JobStoreEventDispatcher)}.{nameof(OnJobReleaseFailed)}] Failed calling {nameof(_cloudApiGateway.NotifyJobFailed)} : {{0}}", ex.Message);
            }
        }

        /// <summary>
        /// Logs the release, reports the job unless it is skipped, sends a user message for direct
        /// jobs and, for cloud releases, tells the gateway whether a report was sent. A job without
        /// `MetaData` is neither reported nor announced to the user.
        /// </summary>
        private void OnJobReleaseSuccess(JobReleaseResultEventArgs e)
        {
            if (e.Job == null)
            {
                Logger.LogError($"[{nameof(JobStoreEventDispatcher)}.{nameof(OnJobReleaseSuccess)}] A succeeded JobReleaseResult should have a Job");
                return;
            }

            // We stop passing the 'jobCost' from job-releaser and instead rely on the job metadata
            // This is to reduce the probability of a mismatch between printscout and job-reporter
            // since now we are saving estimate cost to job-database as a work around
            try
            {
                Logger.Log($"[{nameof(JobStoreEventDispatcher)}.{nameof(OnJobReleaseSuccess)}] Id:{e.JobReleaseId}"
                           + $" Job:{e.Job.Identifier}"
                           + $" IsDirectJob:{e.Job.IsDirectJob}"
                           + $" Transaction:{e.TransactionType}");

                var jobReportedToCloud = false;

                // MS Universal Print job identifiers start with eight 0x11 bytes
                var jobIdentifier = e.Job.Identifier;
                // The identifier is a `Guid`. The check passes only if all of the first eight
                // bytes of `ToByteArray` equal 0x11; a single differing byte sends the job down
                // the metadata branch.
                if (jobIdentifier.ToByteArray().Take(8).All(b => b == 0x11))
                {
                    Logger.Log($"[{nameof(JobStoreEventDispatcher)}.{nameof(OnJobReleaseSuccess)}] MS Universal Print job detected, skip job reporting. JobId={jobIdentifier}");
                }
                else if (e.Job.MetaData != null)
                {
                    // job-reporter needs to distinguish Normal from DirectRelease type
                    var transactionType = e.TransactionType;

                    // This way a direct job released as `Normal` is reported as `SecureDirect`,
                    // while other transaction types pass through unchanged.
                    if (transactionType == JobReleaseTransactionType.Normal && e.Job.IsDirectJob)
                    {
                        Logger.Log($"[JobStoreEventDispatcher.{nameof(OnJobReleaseSuccess)}] " +
                            $"Adjust job {e.Job.Identifier} transcation to SecureDirect.");
                        transactionType = JobReleaseTransactionType.SecureDirect;
                    }

                    // An `Unknown` transaction is not reported, so `jobReportedToCloud` stays
                    // false for it.
                    if (transactionType != JobReleaseTransactionType.Unknown)
                    {
                        _jobReporter.ReportJob(
                            e.Job,
                            e.Options?.Finishing,
                            e.PrinterAddress,
                            e.IsReprint,
                            transactionType);

                        jobReportedToCloud = true;
                    }

                    if (e.Job.IsDirectJob)
                    {
                        // When `ValidateJobResponse` is null the flag is null, which gives the
                        // plain released message. For example, null yields `ReadyToRelease` with
                        // "PrintScoutErrors.JobReleased".
                        var (messageType, messageCode) = GetJobReleasedResultMessageTypeAndCode(e.Job.ValidateJobResponse?.ShowCostWarning);

                        NotifyJobStatus(e.Job, $"PrintScoutErrors.{messageCode}", messageType, dict =>
                        {
                            dict["PrinterAddress"] = e.PrinterAddress;
                            AddJobCostInfo(dict, e.Job);
                        });
                    }
                }   // else: not reporting jobs locally anymore, leave it to job-releaser

                if (e.JobReleaseId == Guid.Empty)
                {
                    // Which means it's direct release
                    Logger.Log($"[{nameof(JobStoreEventDispatcher)}.{nameof(OnJobReleaseSuccess)}] Direct release detected by jobReleaseId, skip notifying cloud job-releaser.");
                    return;
                }

                // `jobReportedToCloud` is false for marker-pattern identifiers, jobs without
                // metadata and `Unknown` transactions.
                _cloudApiGateway.NotifyJobReleased(e.JobReleaseId, e.JobId, e.PrinterAddress, jobReportedToCloud);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[{nameof(JobStoreEventDispatcher)}.{nameof(OnJobReleaseSuccess)}] Failed calling {nameof(_cloudApiGateway.NotifyJobReleased)} : {{0}}", ex.Message);
            }
        }

        private void NotifyJobUploading(Job job)
        {
            NotifyJobStatus(job, "PrintScoutErrors.JobUploading", NotificationType.ReadyToRelease);
        }

        private void NotifyJobReadyToRelease(Job job)
        {
            NotifyJobStatus(job, "PrintScoutErrors.JobReadyToRelease", NotificationType.ReadyToRelease, dict =>
            {
                AddJobCostInfo(dict, job);
            });
        }

        private void NotifyJobReadyWarning(Job job)
        {
            NotifyJobStatus(job, "PrintScoutErrors.JobReadyWarning", NotificationType.ReadyWarning, dict =>
            {
                AddJobCostInfo(dict, job);
            });
        }

        private void NotifyJobRejected(Job job)
        {
            NotifyJobStatus(job, "PrintScoutErrors.JobCanceled", NotificationType.Error, dict =>
            {
                AddJobCostInfo(dict, job);
            });
        }

        /// <summary>
        /// A null or false flag gives (`ReadyToRelease`, "JobReleased"); only true gives
        /// (`ReadyWarning`, "JobReleasedWarning").
        /// </summary>
        private static (NotificationType, string) GetJobReleasedResultMessageTypeAndCode(bool? showCostWarning)
        {
            if (!showCostWarning.GetValueOrDefault())
            {
                return (NotificationType.ReadyToRelease, "JobReleased");
            }

            return (NotificationType.ReadyWarning, "JobReleasedWarning");
        }

        /// <summary>
        /// Does nothing unless the job has a cost with an account id. The account name and code
        /// come from the validation response, and the billing manager is queried only when that
        /// name is null or empty. A missing balance or soft limit is written as "0", and the
        /// account code may stay null.
        /// </summary>
        private void AddJobCostInfo(Dictionary<string, string> parameters, Job job)
        {
            // The cost comes from the job metadata
            if (job.JobCost == null || job.JobCost.AccountId == null)
            {
                return;
            }

            var accountInfo = job.ValidateJobResponse?.AccountInfo;

            var accountName = accountInfo?.AccountName;
            var accountCode = accountInfo?.AccountCode;
            var effectiveBalance = accountInfo?.EffectiveBalance;
            var softLimit = accountInfo?.SoftLimit;

            if (string.IsNullOrEmpty(accountName))
            {
                (accountName, accountCode) = GetAccountDetails(job.JobCost.AccountId!.Value);
            }

            parameters["AccountName"] = accountName;
            parameters["AccountCode"] = accountCode;
            parameters["EffectiveBalance"] = RoundToString(effectiveBalance);
            parameters["SoftLimit"] = RoundToString(softLimit);
            parameters["Cost"] = RoundToString(job.JobCost.Cost);
        }

        /// <summary>
        /// `Math.Round` on a decimal rounds midpoints to even, so 2.5 gives "2", 3.5 gives "4",
        /// 12.7 gives "13", and null gives "0". A value outside the `int` range makes the cast
        /// throw `OverflowException`.
        /// </summary>
        private static string RoundToString(decimal? value) => ((int)Math.Round(value ?? 0)).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The message goes to the desktop name and domain when they are set, and otherwise to the
        /// job owner. A job without a user is logged and dropped.
        /// </summary>
        private void NotifyJobStatus(Job job, string messageCode, NotificationType type, Dictionary<string, string> messageParameters)
        {
            if (job.User == null)
            {
                Logger.LogError($"[{nameof(JobStoreEventDispatcher)}.{nameof(NotifyJobStatus)}] Invalid job - missing job owner.");
                return;
            }

            var notification = new Notification
            {
                UserName = job.User.DesktopName ?? job.User.Name,
                DomainName = job.User.DesktopDomain ?? job.User.Domain,
                Type = type,
                MessageCode = messageCode,
                MessageParameters = messageParameters,
            };

            _notificationService.AddNotification(notification);
        }

        private void NotifyJobStatus(Job job, string messageCode, NotificationType type, Action<Dictionary<string, string>> extraInfo = null)
        {
            var dict = new Dictionary<string, string>
            {
                ["DocumentName"] = job.GetDocumentName(),
                ["JobId"] = $"{job.Identifier}",
            };

            // The callback runs after the two seed keys are set, so it can add keys and can also
            // overwrite "DocumentName" or "JobId".
            extraInfo?.Invoke(dict);

            NotifyJobStatus(job, messageCode, type, dict);
        }

        private void StartBlueprintFailoverPopupElectronApp(Job job)
        {
            // The `!` requires `job.User` to be set. The owner is built before the print server
            // check, although it is used only after it.
            var jobOwner = UserFactory.UserFrom(job.User!.Name, job.User.Domain);

            if (ServiceLocator.Registry.IsPrintServer)
            {
                // No popup when running on a print server
                return;
            }

            var userName = job.User.DesktopName ?? jobOwner.Name;
            var domainName = job.User.DesktopDomain ?? jobOwner.Domain;

            // A negative session id means no session was found for the user, and the popup is not
            // started.
            var userSessionId = ServiceLocator.Users.FindUserSession(userName, domainName, jobOwner.IsLocal);
            if (userSessionId < 0)
            {
                Logger.Log($"[{nameof(JobStoreEventDispatcher)}.ActivateNotificationClient] cannot find the user session, {userName}@{domainName}");
                return;
            }

            var safeDocName = EscapeCommandLineArgument(job.GetDocumentName());
            // The document name is escaped first, so quotes or trailing backslashes inside it
            // cannot close the quoted `--docname` value early.
            ServiceLocator.Users.StartPrintScoutUi(userSessionId, $"--BlueprintFailoverPopup --jobid={job.Identifier} --docname=\"{safeDocName}\"");
        }

        /// <summary>
        /// Follows the usual Windows argument quoting rules. Backslashes in front of a quote are
        /// doubled and the quote gets its own backslash, so `a"b` becomes `a\"b`. Trailing
        /// backslashes are doubled, so `x\` becomes `x\\`, and the closing quote added by the
        /// caller stays a delimiter.
        /// </summary>
        private static string EscapeCommandLineArgument(string value)
        {
            var escaped = Regex.Replace(value, @"(\\*)""", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        /// <summary>
        /// A lookup failure is logged. In that case, or when no account is returned, the name falls
        /// back to the id's string form and the code is null.
        /// </summary>
        private (string name, string code) GetAccountDetails(Guid accountId)
        {
            Account account = null;
            try
            {
                account = _billingAccountManager.GetAccount(accountId);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"[{nameof(JobStoreEventDispatcher)}.{nameof(GetAccountDetails)}]");
            }

            return (account?.AccountName ?? accountId.ToString(), account?.AccountCode);
        }
    }
}
