/*
 * Adapts the client's calls to the cloud print service, adding logging, null checks, retries and
 * error reporting around each request. Routine calls go through one service instance and bulk
 * transfers (job data, drivers and their configurations) through a second, long-running one. Calls
 * that carry a user token go through TrapIdentityException, which raises UserTokenError for known
 * identity error codes and invokes the offline callback on connect failures or timeouts before
 * rethrowing. Registry flags switch behaviour: serverless mode skips user reduction and name
 * encryption when adding jobs, and location queries return null in either blueprint mode.
 * Conditional downloads turn an HTTP 304 into a null result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Interfaces;
using ElteLix.SecurePullPrint.Core.RetryHelper;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using ElteLix.SecurePullPrint.Localization;
using ElteLix.SecurePullPrint.Service.Communication;
using ElteLix.SecurePullPrint.Service.Contracts;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using IUser = Evritro.Mps.SecurePullPrint.Interfaces.IUser;
using MpsWebException = ElteLix.SecurePullPrint.Core.Interfaces.MpsWebException;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Holds no per-call state beyond the injected services and settings; Dispose does nothing and
    /// releases neither service.
    /// </summary>
    internal class CloudApiGateway : ICloudApiGateway, IDisposable
    {
        /// <summary>
        /// Used for ordinary request/response calls; most methods go through this instance.
        /// </summary>
        private readonly ISecurePrintCloudService _securePrintCloudService;
        /// <summary>
        /// Used only for stream transfers: job data upload and download and driver and driver
        /// configuration upload and download.
        /// </summary>
        private readonly ISecurePrintCloudService _securePrintCloudServiceLongRunning;
        /// <summary>
        /// Copied once from the identity at construction and sent with every job release status
        /// update and device post.
        /// </summary>
        private readonly string _machineId;
        /// <summary>
        /// Read on each call, not cached, so a flag change takes effect on the next request.
        /// </summary>
        private readonly IRegistry _registrySupport;
        private readonly IJobNameCoder _jobNameCoder;

        // We report offline if we catch any of these exceptions
        private readonly Action _reportOffline;

        // Cloud can tell the client that the user seems to have an expired or invalid token. These error codes trigger a user token error.
        private static readonly HashSet<string> KnownIdentityErrorCodes = new HashSet<string>
        {
            "AccessTokenResolutionRequestFailed",
            "InvalidUserAccessToken",
            "UserNotFound",
            "UserTokenNotFound"
        };

        /// <summary>
        /// Starts with an empty handler so ReportIdentityException can raise it without a null
        /// check when nothing has subscribed.
        /// </summary>
        public event EventHandler<UserTokenErrorArgs> UserTokenError = (a, b) => { };

        public CloudApiGateway(ISecurePrintCloudService securePrintCloudService, ISecurePrintCloudService securePrintCloudServiceLongRunning, ISecurePullPrintIdentity sppIdentity, IRegistry registrySupport, IJobNameCoder jobNameCoder, Action reportOffline)
        {
            // Every dependency is checked here; a null MachineId on the identity throws
            // ArgumentException.
            _securePrintCloudService = securePrintCloudService ?? throw new ArgumentNullException(nameof(securePrintCloudService));
            _securePrintCloudServiceLongRunning = securePrintCloudServiceLongRunning ?? throw new ArgumentNullException(nameof(securePrintCloudServiceLongRunning));
            _machineId = sppIdentity.MachineId ?? throw new ArgumentException(nameof(sppIdentity));
            _registrySupport = registrySupport ?? throw new ArgumentException(nameof(registrySupport));
            _jobNameCoder = jobNameCoder ?? throw new ArgumentException(nameof(jobNameCoder));
            _reportOffline = reportOffline ?? throw new ArgumentException(nameof(reportOffline));
        }

        public void Dispose()
        {
        }

        public string Ping()
        {
            Logger.Log("[CloudApiGateway.Ping] Ping PrintScoutSrApi ...");
            return _securePrintCloudService.Ping();
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.Job AddUserJob(Evritro.Mps.SecurePullPrint.Interfaces.Job job, string userToken)
        {
            // The full user is kept before cloning so identity errors are reported against the
            // original user, not the reduced one sent to the cloud.
            var origUser = job.User;
            job = CloneJob(job);

            // In serverless mode the user and document name go out unchanged; only the copy flag
            // may be set.
            if (_registrySupport.IsBlueprintServerlessMode)
            {
                // The comparison with true treats a null or false flag alike, leaving
                // ServerlessCopy as it came from the clone.
                if (_registrySupport.IsBlueprintServerlessCopyMode == true)
                {
                    job.ServerlessCopy = true;
                }
            }
            else
            {
                // Outside serverless mode the user is cut down to its id and the document name is
                // encrypted with the job identifier as input, so only these forms reach the cloud.
                job.User = job.User.WithIdOnly();
                job.DocumentName = _jobNameCoder.EncryptDocumentName(job.DocumentName, job.Identifier);
            }

            Logger.Log("[CloudApiGateway.AddUserJob] Posting job {0} info", job.Identifier);
            // RetryHelper re-runs AddJob up to 3 times starting from a 1 second wait, only for
            // exceptions IsExceptionTransient accepts; the identity trap wraps the whole retry
            // loop, so only an exception that escapes RetryHelper is reported.
            return TrapIdentityException(origUser, userToken, () =>
                RetryHelper.ExecuteWithRetry(() =>
                    _securePrintCloudService.AddJob(job, userToken),
                    retryCount: 3,
                    isTransient: IsExceptionTransient,
                    initialWaitTime: TimeSpan.FromSeconds(1)));
        }

        /// <summary>
        /// Sends a Released status with a localized message naming this machine and the printer;
        /// jobReported is passed through as sent.
        /// </summary>
        public void NotifyJobReleased(Guid jobReleaseGuid, Guid jobGuid, string printerAddress, bool jobReported)
        {
            Logger.Log("[CloudApiGateway.NotifyJobReleased] Notifying job release of {0}", jobGuid);

            // The message dictionary, resource keys and fallback text all use the same two values,
            // MachineId and PrinterAddress.
            var releaseStatus = new Evritro.Mps.SecurePullPrint.Interfaces.JobReleaseStatusUpdate
            {
                JobGuid = jobGuid,
                JobReleaseStatus = Evritro.Mps.SecurePullPrint.Interfaces.JobReleaseStatus.Released,
                PrinterAddress = printerAddress,
                MachineId = _machineId,
                JobReported = jobReported,
                LocalizedMessage = LocalizedMessages.Error(
                    "JobReleased",
                    new Dictionary<string, string>()
                    {
                        {"MachineId", _machineId },
                        {"PrinterAddress", printerAddress }
                    },
                    PrintScoutErrors.JobReleased,
                    PrintScoutErrors.JobReleased_Admin,
                    $"Job released from '{_machineId}' to '{printerAddress}'"
                    )
            };

            // Retried like AddUserJob but with a shorter 250 millisecond initial wait.
            RetryHelper.ExecuteWithRetry(
                () => _securePrintCloudService.UpdateJobRelease(jobReleaseGuid, jobGuid, releaseStatus),
                retryCount: 3,
                isTransient: IsExceptionTransient,
                initialWaitTime: TimeSpan.FromMilliseconds(250));
        }

        /// <summary>
        /// canReattempt picks the status: true sends Error, false sends Failed. A null message is
        /// sent as null with no parameters added.
        /// </summary>
        public void NotifyJobFailed(Guid jobReleaseGuid, Guid jobGuid, string printerAddress, Evritro.Mps.SecurePullPrint.Interfaces.LocalizedMessage localizedErrorMessage, bool canReattempt = true)
        {
            Logger.Log("[CloudApiGateway.NotifyJobFailed] Notifying failed job release of {0}", jobGuid);

            var releaseStatus = new Evritro.Mps.SecurePullPrint.Interfaces.JobReleaseStatusUpdate
            {
                JobGuid = jobGuid,
                JobReleaseStatus = canReattempt ? Evritro.Mps.SecurePullPrint.Interfaces.JobReleaseStatus.Error : Evritro.Mps.SecurePullPrint.Interfaces.JobReleaseStatus.Failed,
                PrinterAddress = printerAddress,
                MachineId = _machineId,
                LocalizedMessage = localizedErrorMessage
            };

            // The update already holds this message, so parameters added below travel with it;
            // existing MachineId or PrinterAddress entries from the caller are kept, not
            // overwritten.
            if (localizedErrorMessage != null)
            {
                if (!localizedErrorMessage.Parameters.ContainsKey("MachineId"))
                {
                    // The machine id here comes from SecurePullPrintIdentity.Current rather than
                    // the _machineId field.
                    localizedErrorMessage.Parameters.Add("MachineId", SecurePullPrintIdentity.Current.MachineId);
                }

                if (!localizedErrorMessage.Parameters.ContainsKey("PrinterAddress"))
                {
                    localizedErrorMessage.Parameters.Add("PrinterAddress", printerAddress);
                }
            }

            RetryHelper.ExecuteWithRetry(
                () => _securePrintCloudService.UpdateJobRelease(jobReleaseGuid, jobGuid, releaseStatus),
                retryCount: 3,
                isTransient: IsExceptionTransient,
                initialWaitTime: TimeSpan.FromMilliseconds(250));
        }

        // Get a cloud generated code for mobile registration based on a local hash
        public string GetMobileRegistrationCode(AuthenticationType authType, string userHashOrToken, string siteKey, string sitePassword)
        {
            // Validation runs before anything is logged or encrypted; sitePassword alone may be
            // null or empty.
            if (authType == AuthenticationType.Unknown)
            {
                throw new ArgumentException("Using an unknown authentication type", nameof(authType));
            }

            if (string.IsNullOrWhiteSpace(userHashOrToken))
            {
                throw new ArgumentException($"{nameof(userHashOrToken)} cannot be null or whitespace", nameof(userHashOrToken));
            }

            if (string.IsNullOrWhiteSpace(siteKey))
            {
                throw new ArgumentException($"{nameof(siteKey)} cannot be null or whitespace", nameof(siteKey));
            }

            // Only the lengths of the site key and password are logged.
            Logger.Log($"Getting mobile registration code for user SiteKeyLength {siteKey.Length} SitePasswordLength {sitePassword?.Length ?? 0}");
            // Fields are joined with '|'; for example authType A, hash h, key k and no password
            // give "A|h|k", while password p gives "A|h|k|p".
            var tokenDetails = string.IsNullOrEmpty(sitePassword) ?
               $"{authType}|{userHashOrToken}|{siteKey}" :
               $"{authType}|{userHashOrToken}|{siteKey}|{sitePassword}";
            // The joined string is passed to AesEncryptContent together with the current
            // CustomerId, and only the result is sent to the cloud.
            var encryptedTokenDetails = Obfuscation.AesEncryptContent(SecurePullPrintIdentity.Current.CustomerId, tokenDetails);
            return _securePrintCloudService.GetMobileRegistrationCode(encryptedTokenDetails).MobileRegistrationCode;
        }

        // Associate a user's active directory name with a generated user hash
        public void AssociateUser(AssociateUserRequest associateUserRequest, string userToken)
        {
            // AssociateUser sends the user token as a claim and ignores the response, unlike
            // RegisterActiveDirectoryUser below.
            Logger.Log("Associating user " + associateUserRequest.UserName + "+" + associateUserRequest.DomainName +
                       " with hash " + associateUserRequest.UserHash);
            var claims = new UserClaims()
            {
                NetworkId = associateUserRequest.UserName,
                ReportingUserId = associateUserRequest.UserName,
                ReportingUserDomain = associateUserRequest.DomainName,
                AccessToken = userToken
            };

            _securePrintCloudService.AssociateUser(associateUserRequest.UserHash, claims);
        }

        /// <summary>
        /// Returns null in serverless mode without contacting the cloud; otherwise registers the
        /// user with ExternalLoginProvider set and no access token, and returns the cloud's token
        /// response.
        /// </summary>
        public AccessTokenResponse RegisterActiveDirectoryUser(AssociateUserRequest associateUserRequest)
        {
            if (_registrySupport.IsBlueprintServerlessMode)
            {
                return null;
            }

            Logger.Log("Registering AD user " + associateUserRequest.UserName + "+" + associateUserRequest.DomainName +
                " with hash " + associateUserRequest.UserHash);
            var claims = new UserClaims()
            {
                NetworkId = associateUserRequest.UserName,
                ReportingUserId = associateUserRequest.UserName,
                ReportingUserDomain = associateUserRequest.DomainName,
                ExternalLoginProvider = "print-scout"
            };

            return _securePrintCloudService.AssociateUser(associateUserRequest.UserHash, claims);
        }

        /// <summary>
        /// Devices are posted under this machine's id together with the discovery ticket from the
        /// caller.
        /// </summary>
        public void PostDevices(Guid discoveryTicket, Device[] devices)
        {
            Logger.Log("[CloudApiGateway.PostDevices] Posting {0} devices. Ticket:{1}", devices.Length, discoveryTicket);
            _securePrintCloudService.PostDevices(_machineId, discoveryTicket, devices);
        }

        public ReportAgentResponse ReportAgent(ReportAgentRequest reportAgentRequest)
        {
            Logger.Log("[CloudApiGateway.ReportAgent]");
            return _securePrintCloudService.ReportAgent(reportAgentRequest);
        }

        public void UpdateTaskStatus(Guid taskId, TaskStatusRequest taskStatusRequest)
        {
            Logger.Log("[CloudApiGateway.UpdateTaskStatus] Update task status, TaskId: {0}, Status: {1}, Progress: {2}%",
                taskId, taskStatusRequest.Status, taskStatusRequest.Progress);
            _securePrintCloudService.UpdateTaskStatus(taskId, taskStatusRequest);
        }

        public void PostJobData(Guid jobId, Stream dataStream, string userToken)
        {
            Logger.Log("[CloudApiGateway.PostJobData] start posting job. Id:{0}", jobId);
            // The creation time is the current UTC time in the round-trip "o" format, stamped on
            // this side at upload.
            var creationTime = DateTime.UtcNow.ToString("o");
            // Goes through the long-running service because the whole job stream is uploaded in
            // this call.
            _securePrintCloudServiceLongRunning.PostJobData(jobId, creationTime, userToken, dataStream);
        }

        /// <summary>
        /// Any failure, whatever its cause, becomes a KeyNotFoundException; the original exception
        /// is only logged by message.
        /// </summary>
        public Stream GetReadJobStream(Guid jobId)
        {
            try
            {
                Logger.Log("[CloudApiGateway.GetReadJobStream] Retrieving job. Id:{0}", jobId);
                return _securePrintCloudServiceLongRunning.GetJobData(jobId);
            }
            catch (Exception ex)
            {
                Logger.Log("[CloudApiGateway.GetReadJobStream] Exception reading job stream - {0}", ex.Message);
                throw new KeyNotFoundException("Cannot find job : " + jobId);
            }
        }

        public CustomerSettings GetCustomerSettings()
        {
            Logger.Log("[CloudApiGateway.GetCustomerSettings] Retrieving settings");
            // A null settings response is turned into an InvalidDataException by ThrowOnNull.
            return _securePrintCloudService.GetCustomerSettings() ?? ThrowOnNull<CustomerSettings>();
        }

        public LocalizationResourceSet GetLocalizationResourceSet(DateTimeOffset? lastModified)
        {
            Logger.Log("[CloudApiGateway.GetLocalizationResourceSet] Retrieving resource set");
            return _securePrintCloudService.GetLocalizationResourceSet(lastModified);
        }

        public void PostJobReleasePulse(Evritro.Mps.SecurePullPrint.Interfaces.JobReleasePulse jobReleasePulse)
        {
            Logger.Log($"[CloudApiGateway.PostJobReleasePulse] Posting pulse containing status for {jobReleasePulse.JobReleaseStatuses.Count} job releases");
            _securePrintCloudService.PostJobReleasePulse(jobReleasePulse);
        }

        public void RegisterUserCard(Evritro.Mps.SecurePullPrint.Interfaces.User user, string registrationCode, UserClaims userClaims)
        {
            Logger.Log("[CloudApiGateway.RegisterUserCard]");
            // The card is registered against the id of the user reduced by WithIdOnly.
            _securePrintCloudService.RegisterUserCard(user.WithIdOnly().Id, registrationCode, userClaims);
        }

        /// <summary>
        /// Returns the path of a new temporary file holding the downloaded templates, or null when
        /// the server answers 304 Not Modified; the caller owns the file.
        /// </summary>
        public string DownloadPrintTemplates(string existingVersion)
        {
            Logger.Log("[CloudApiGateway.DownloadPrintTemplates]");
            // The context is created before the call so it can capture the HTTP status code of the
            // response the catch block inspects.
            using (var operationContextInterceptor = new ChannelOperationContext())
            {
                try
                {
                    // overwriteExisting is always true here; existingVersion is passed through as
                    // given.
                    using (var s = _securePrintCloudService.GetPrintTemplates(existingVersion, overwriteExisting: true))
                    {
                        // GetTempFileName creates an empty file; FileMode.Create then truncates
                        // and reopens it for the copy.
                        var filePath = Path.GetTempFileName();
                        using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                        {
                            s.CopyTo(fs);
                        }

                        return filePath;
                    }
                }
                catch
                {
                    // A 304 answer surfaces as an exception, so the status code, not the exception
                    // type, decides between null and rethrow.
                    if (operationContextInterceptor.StatusCode == HttpStatusCode.NotModified)
                    {
                        return null;
                    }

                    throw;
                }
            }
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.Job[] GetUserJobs(Evritro.Mps.SecurePullPrint.Interfaces.User user, string userToken)
        {
            Logger.Log("[CloudApiGateway.GetUserJobs]");
            // Identity errors are reported through the trap, and a null jobs array becomes an
            // InvalidDataException instead of an empty result.
            return TrapIdentityException(user, userToken,
                           () => _securePrintCloudService.GetUserJobs(user.WithIdOnly().Id, userToken)
                       ) ?? ThrowOnNull<Evritro.Mps.SecurePullPrint.Interfaces.Job[]>();
        }

        public void DeleteUserJob(Evritro.Mps.SecurePullPrint.Interfaces.User user, Guid jobId)
        {
            Logger.Log("[CloudApiGateway.DeleteUserJob]");
            _securePrintCloudService.DeleteUserJobs(user.WithIdOnly().Id, jobId);
        }

        public void PostUserReleaseActivity(Evritro.Mps.SecurePullPrint.Interfaces.User user, Evritro.Mps.SecurePullPrint.Interfaces.ReleaseActivity releaseActivity)
        {
            Logger.Log("[CloudApiGateway.PostUserReleaseActivity] Sending release activity for " + user.Name + "@" + user.Domain + ", " + user.WithIdOnly().Id);
            // The log line carries the user's name and domain, but the cloud receives only the
            // reduced id.
            _securePrintCloudService.PostUserReleaseActivity(user.WithIdOnly().Id, releaseActivity);
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.ReleaseTarget[] DownloadUserRecentReleaseTargets(Evritro.Mps.SecurePullPrint.Interfaces.User user)
        {
            Logger.Log("[CloudApiGateway.DownloadUserRecentReleaseTargets] Recent printers for " + user.WithIdOnly().Id);
            // A null result throws rather than returning an empty list of release targets.
            return _securePrintCloudService.DownloadUserReleaseTargets(user.WithIdOnly().Id)
                ?? ThrowOnNull<Evritro.Mps.SecurePullPrint.Interfaces.ReleaseTarget[]>();
        }

        // Create a clone of the job so that we don't modify the job in the job store
        private static Evritro.Mps.SecurePullPrint.Interfaces.Job CloneJob(Evritro.Mps.SecurePullPrint.Interfaces.Job job)
        {
            // The JSON round trip gives a deep copy of the members Json.NET serializes by default;
            // members it skips come back at their default values.
            return JsonConvert.DeserializeObject<Evritro.Mps.SecurePullPrint.Interfaces.Job>(JsonConvert.SerializeObject(job));
        }

        /// <summary>
        /// Decides which failures the retry helper may repeat; any exception that is not a
        /// WebException is never retried.
        /// </summary>
        private bool IsExceptionTransient(Exception exception)
        {
            if (exception is WebException webException)
            {
                // With an HTTP response, only 500, 502, 503, 504 and 505 count as transient; for
                // example a 404 or 401 returns false and is not retried.
                if (webException.Response is HttpWebResponse response)
                {
                    return new HttpStatusCode[]
                    {
                        HttpStatusCode.InternalServerError,         // HTTP 500.
                        HttpStatusCode.BadGateway,                  // HTTP 502. Request was to a proxy server. Request could not be met right now. Client may retry. Willing to retry.
                        HttpStatusCode.ServiceUnavailable,          // HTTP 503. See BadGateway.
                        HttpStatusCode.GatewayTimeout,              // HTTP 504. See BadGateway.
                        HttpStatusCode.HttpVersionNotSupported      // HTTP 505. See BadGateway.
                    }.Contains(
                        response.StatusCode);
                }

                // Without an HTTP response the WebException status decides; for example Timeout or
                // NameResolutionFailure returns true, while ConnectFailure is not in this list and
                // returns false.
                return new WebExceptionStatus[]
                {
                    WebExceptionStatus.ConnectionClosed,                // Connection has been closed by the server.
                    WebExceptionStatus.Timeout,                         // No response was received during the time-out period for a request.
                    WebExceptionStatus.Pending,                         // Pending I/O operation is in progress. Asynchronous operations only.
                    WebExceptionStatus.SendFailure,                     // A send request failed.
                    WebExceptionStatus.ReceiveFailure,                  // A receive request failed.
                    WebExceptionStatus.PipelineFailure,                 // Pipelined connection has been closed.
                    WebExceptionStatus.RequestCanceled,                 // Request was canceled, the Abort method was previously called.
                    WebExceptionStatus.KeepAliveFailure,                // Send request failed on a connection that was previously successful.
                    WebExceptionStatus.ProxyNameResolutionFailure,      // Proxy name could not be resolved. Check initial client Proxy settings.
                    WebExceptionStatus.NameResolutionFailure,           // Name resolution service is not responding or forwarders cannot be contacted.
                }.Contains(
                    webException.Status);
            }

            return false;
        }

        // Register the user's email address
        public void RegisterUserEmail(Evritro.Mps.SecurePullPrint.Interfaces.User user, string emailAddress, string registrationActionType)
        {
            Logger.Log("[CloudApiGateway.RegisterUserEmail]");
            // Email registration keys the user by IdHash, whereas most other calls use the id from
            // WithIdOnly.
            _securePrintCloudService.RegisterUserEmail(user.IdHash(), emailAddress, registrationActionType);
        }

        // Verify the user's email address
        public AccessTokenResponse VerifyUserEmail(Evritro.Mps.SecurePullPrint.Interfaces.User user, string emailAddress, string verificationCode, UserClaims userClaims)
        {
            Logger.Log("[CloudApiGateway.VerifyUserEmail]");
            // A null verification response is treated as invalid data and throws.
            return _securePrintCloudService.VerifyUserEmail(user.IdHash(), emailAddress, verificationCode, userClaims)
            ?? ThrowOnNull<AccessTokenResponse>();
        }

        public void RegisterUserPIN(Evritro.Mps.SecurePullPrint.Interfaces.User user, string emailAddress, string pinCode, string token)
        {
            Logger.Log("[CloudApiGateway.RegisterUserPIN]");
            // Only the token and the pin code, sent as PinHash, go into the request.
            _securePrintCloudService.RegisterUserPIN(new SetUserPinRequest { AccessToken = token, PinHash = pinCode });
        }

        // Update a user's reporting name
        public void UpdateReportingUser(string userAccessToken, string userId, string userDomain)
        {
            // The reporting user id and domain travel as claims under these two fixed keys.
            var claims = new Dictionary<string, string>
            {
                { "urn:mps:claim:reporting-user-id", userId },
                { "urn:mps:claim:reporting-user-domain", userDomain }
            };

            _securePrintCloudService.UsersUpdate(
                new Evritro.Mps.PrintScoutSrApi.UserUpdateRequest
                {
                    AccessToken = userAccessToken,
                    Claims = claims
                }
                );
        }

        // Is an email email address already registered?
        public EmailStatusEnum EmailStatus(string email)
        {
            Logger.Log("[CloudApiGateway.EmailStatus] Get status of email '" + email + ".");
            return _securePrintCloudService.EmailStatus(email);
        }

        // Download a theme
        public Theme DownloadTheme(string themeName, string lastModified)
        {
            Logger.Log("[CloudApiGateway.DownloadTheme] Downloading theme '" + themeName + "', last modified '" + (lastModified ?? "null") + "'.");
            return _securePrintCloudService.DownloadTheme(themeName, lastModified);
        }

        /// <summary>
        /// Returns a token response, or null when the refresh is rejected with invalid_grant; every
        /// other failure is rethrown.
        /// </summary>
        public AccessTokenResponse IppAccessToken(string refreshToken)
        {
            Logger.Log("[CloudApiGateway.IppAccessToken] Getting Ipp Access Token from refresh token");
            // The two catch clauses are exclusive: an MpsWebException with parameters is handled
            // by the first and rethrown from there without the message check below, while one with
            // a null Error or Parameters falls to the second.
            try
            {
                return _securePrintCloudService.IppAccessToken(refreshToken);
            }
            catch (MpsWebException e) when (e.Error?.Parameters != null)
            {
                // Only an exact "invalid_grant" value under the TokenError key maps to null.
                if (e.Error.Parameters.TryGetValue("TokenError", out var tokenError) && tokenError == "invalid_grant")
                {
                    Logger.Log("[CloudApiGateway.IppAccessToken] server replies with invalid_grant error, returning null");
                    return null;
                }

                throw;

            }
            catch (Exception e)
            {
                // The 'invalid_grant' error may also arrive as an ordinary exception,
                // so the exception message is checked for 'invalid_grant' (case sensitive).
                if (e.Message.Contains("invalid_grant"))
                {
                    Logger.Log("[CloudApiGateway.IppAccessToken] exception: " + e.Message + ", returning null");
                    return null;
                }

                throw;
            }
        }

        public AccessTokenResponse EmailLogin(IUser user, string email, string credentialsHash)
        {
            Logger.Log("[CloudApiGateway.EmailLogin] Email Login " + user.Name + " " + user.Domain + " " + email);
            // The email becomes the username and the hash is passed unchanged; the user argument
            // is used only for the log line, and a null response throws.
            return _securePrintCloudService.EmailLogin(new SppCredentials
            {
                Username = email,
                CredentialsHash = credentialsHash
            }) ?? ThrowOnNull<AccessTokenResponse>();
        }

        /// <summary>
        /// Returns the service's stream directly with no logging or null check; the caller owns and
        /// must dispose it.
        /// </summary>
        public Stream GetUserPolicyInformation(Evritro.Mps.SecurePullPrint.Interfaces.PolicyPrintUser user)
        {
            return _securePrintCloudService.GetUserPolicyInformation(user);
        }

        public void UploadPolicyPrintUserGroups(Evritro.Mps.SecurePullPrint.Interfaces.PolicyPrintUser[] users)
        {
            _securePrintCloudService.UploadPolicyPrintUserGroups(users);
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.UserDataPrivacyRegion GetUserDataPrivacyRegion(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, string userAccessToken)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(GetUserDataPrivacyRegion)}] {user}");
            // The identity trap reports token errors for this user; a null region from the cloud
            // throws.
            return TrapIdentityException(user, userAccessToken,
                () => _securePrintCloudService.GetUserDataPrivacyRegion(userAccessToken)
                ) ?? ThrowOnNull<Evritro.Mps.SecurePullPrint.Interfaces.UserDataPrivacyRegion>();
        }

        public void SetUserDataPrivacyRegion(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, Evritro.Mps.SecurePullPrint.Interfaces.UserDataPrivacyRegion region, string userAccessToken)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(SetUserDataPrivacyRegion)}] {user} set Region='{region.RegionCode}', Fallback='{region.FallbackRegionCode}'");
            // Nothing is returned; failures are reported through the trap and rethrown.
            TrapIdentityException(user, userAccessToken,
                () => _securePrintCloudService.SetUserDataPrivacyRegion(region, userAccessToken));
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.DataPrivacyRegionForScout[] GetDataPrivacyRegions()
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(GetDataPrivacyRegions)}]");
            // A null region list throws rather than returning an empty array.
            return _securePrintCloudService.GetDataPrivacyRegions() ?? ThrowOnNull<Evritro.Mps.SecurePullPrint.Interfaces.DataPrivacyRegionForScout[]>();
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.DelegatePrintUser FindDelegateUser(string term, string userAccessToken)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(FindDelegateUser)}]");
            // The search term and token are passed through unchanged.
            var results = _securePrintCloudService.FindDelegateUser(term, userAccessToken);
            // Several matches are only logged as a count; the first is returned.
            if (results?.Length > 0)
            {
                Logger.Log($"[CloudApiGateway.{nameof(FindDelegateUser)}] {results.Length} users found. Return first one to caller.");
            }

            // A null or empty result returns null instead of throwing.
            return results?.FirstOrDefault();
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.AutoDelegate GetUserAutoDelegate(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, string userAccessToken)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(GetUserAutoDelegate)}]");
            // Unlike the region getter, a null auto-delegate from the cloud is returned as null.
            return TrapIdentityException(user, userAccessToken,
                () => _securePrintCloudService.GetUserAutoDelegate(userAccessToken));
        }

        public void SetUserAutoDelegate(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, Evritro.Mps.SecurePullPrint.Interfaces.AutoDelegate autoDelegate, string userAccessToken)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(SetUserAutoDelegate)}]");
            TrapIdentityException(user, userAccessToken,
                () => _securePrintCloudService.SetUserAutoDelegate(autoDelegate, userAccessToken));
        }

        /// <summary>
        /// The email string is returned as received, including null.
        /// </summary>
        public string GetUserEmail(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, string userAccessToken)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(GetUserEmail)}]");
            return TrapIdentityException(user, userAccessToken,
                () => _securePrintCloudService.GetUserEmail(userAccessToken));
        }

        public void SetUserEmail(Evritro.Mps.SecurePullPrint.Interfaces.IUser user, string email, string userAccessToken)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(SetUserEmail)}]");
            TrapIdentityException(user, userAccessToken,
                () => _securePrintCloudService.SetUserEmail(email, userAccessToken));
        }

        /// <summary>
        /// No identity trap here, so token errors from this call do not raise UserTokenError.
        /// </summary>
        public void BatchSetJobDelegates(Evritro.Mps.SecurePullPrint.Interfaces.SetJobDelegatesRequest request, string userId, string userAccessToken)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(BatchSetJobDelegates)}]");
            _securePrintCloudService.BatchSetJobDelegates(request, userId, userAccessToken);
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.GetJobDelegatesResponse BatchGetJobDelegates(Evritro.Mps.SecurePullPrint.Interfaces.GetJobDelegatesRequest request, string userId, string userAccessToken)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(BatchGetJobDelegates)}]");
            // A null response throws, so callers always get a response object or an exception.
            return _securePrintCloudService.BatchGetJobDelegates(request, userId, userAccessToken)
            ?? ThrowOnNull<Evritro.Mps.SecurePullPrint.Interfaces.GetJobDelegatesResponse>();
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.DriverInfo[] ListDriverInfo(bool includeV4Drivers = false)
        {
            Logger.LogVerbose($"[CloudApiGateway.{nameof(ListDriverInfo)}]");
            // includeV4Drivers defaults to false, so callers that omit it get the list without
            // those drivers.
            return _securePrintCloudService.ListDriverInfo(includeV4Drivers) ?? ThrowOnNull<Evritro.Mps.SecurePullPrint.Interfaces.DriverInfo[]>();
        }

        /// <summary>
        /// Driver binaries go through the long-running service; the returned stream belongs to the
        /// caller.
        /// </summary>
        public Stream DownloadDriver(Guid driverId)
        {
            return _securePrintCloudServiceLongRunning.DownloadDriver(driverId);
        }

        public Stream DownloadDriverConfiguration(Guid driverId, Guid configurationId)
        {
            return _securePrintCloudServiceLongRunning.DownloadDriverConfiguration(driverId, configurationId);
        }

        /// <summary>
        /// Uploads the stream together with its metadata and checksum in a single long-running
        /// call.
        /// </summary>
        public void UploadDriver(Guid driverId, string name, string version, string manufacturer, string description, string checksum, string cloudPrintDriversToken, string type, Stream stream)
        {
            _securePrintCloudServiceLongRunning.UploadDriver(driverId, name, version, manufacturer, description, checksum, cloudPrintDriversToken, type, stream);
        }

        public void UploadDriverConfiguration(Guid driverId, Guid configurationId, string name, string description, string checksum, string cloudPrintDriversToken, Stream stream)
        {
            _securePrintCloudServiceLongRunning.UploadDriverConfiguration(driverId, configurationId, name, description, checksum, cloudPrintDriversToken, stream);
        }
        
        /// <summary>
        /// Only the call is made; what the service does when the token is invalid is left to the
        /// service.
        /// </summary>
        public void ValidateCloudPrintDriversToken(string cloudPrintDriversToken)
        {
            _securePrintCloudService.ValidateCloudPrintDriversToken(cloudPrintDriversToken);
        }

        /// <summary>
        /// Fetches one page of up to 999 auto-install queues for this platform and location; queues
        /// beyond that first page are not requested.
        /// </summary>
        public Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinter[] GetPrintQueueDeployment(Guid? locationId, string userToken = null)
        {
            // Utilities.MacOS selects the platform filter the cloud applies to the queue list.
            var platform = Utilities.MacOS ? "MacOS" : "Windows";
            var request = new QueryDirectPrinterQueuesRequest
            {
                AutoInstallOnly = true,
                Page = 1,
                PageSize = 999,
                LocationGuid = locationId,
                Platform = platform
            };
            // A null Queues collection maps to null rather than an empty array.
            var queuesDto = _securePrintCloudService.QueryDirectPrintQueues(request, userToken).Queues;
            if (queuesDto == null)
            {
                return null;
            }

            // Each queue DTO is converted with DirectPrinter.FromDirectPrinterQueueDto, keeping
            // the order the cloud returned.
            return queuesDto.Select(Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinter.FromDirectPrinterQueueDto).ToArray();
        }

        public QueryDirectPrinterQueuesResponse QueryDirectQueues(QueryDirectPrinterQueuesRequest request, string userToken = null)
        {
            // Page numbers start at 1; a request with Page 0 or below is changed in place to 1
            // before it is sent, so the caller's object sees the change.
            if (request.Page < 1)
            {
                request.Page = 1;
            }
            return _securePrintCloudService.QueryDirectPrintQueues(request, userToken) ?? ThrowOnNull<QueryDirectPrinterQueuesResponse>();
        }

        /// <summary>
        /// Returns null in either blueprint mode, or when the server answers 304 to an
        /// If-Modified-Since request; otherwise the current location list.
        /// </summary>
        public Evritro.Mps.SecurePullPrint.Interfaces.ListLocationsResponse ListLocations(string dateLastModified = null)
        {
            if (_registrySupport.IsBlueprintMode || _registrySupport.IsBlueprintServerlessMode)
            {
                Logger.LogVerbose($"[CloudApiGateway.ListLocationsForUi] Not implemented by BP server.");
                return null;
            }

            using (var operationContextInterceptor = new ChannelOperationContext())
            {
                // The header is added only when dateLastModified parses; a null or unparseable
                // value sends an unconditional request.
                if (TryParseDateLastModified(dateLastModified, out var utc))
                {
                    // The hook runs as the request is built, so it must be attached before
                    // ListLocations is called.
                    operationContextInterceptor.BeforeSendingRequest = request =>
                    {
                        request.Headers.IfModifiedSince = utc;
                    };
                }

                try
                {
                    // Exceptions with any status other than 304 are not caught by the filter below
                    // and reach the caller.
                    return _securePrintCloudService.ListLocations();
                }
                catch (Exception) when (operationContextInterceptor.StatusCode == HttpStatusCode.NotModified)
                {
                    Logger.LogVerbose($"[CloudApiGateway.ListLocationsForUi] Server says 304 Not Modified.");
                    return null;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as ListLocations: null in blueprint modes or on 304, otherwise
        /// the current configurations.
        /// </summary>
        public Evritro.Mps.SecurePullPrint.Interfaces.LocationConfigurations GetLocationConfigurations(string dateLastModified = null)
        {
            if (_registrySupport.IsBlueprintMode || _registrySupport.IsBlueprintServerlessMode)
            {
                Logger.LogVerbose($"[CloudApiGateway.GetLocationConfigurations] Not implemented by BP server.");
                return null;
            }

            using (var operationContextInterceptor = new ChannelOperationContext())
            {
                // Without a parseable date the request is unconditional, so a full result or an
                // exception is the only outcome.
                if (TryParseDateLastModified(dateLastModified, out var utc))
                {
                    operationContextInterceptor.BeforeSendingRequest = request =>
                    {
                        request.Headers.IfModifiedSince = utc;
                    };
                }

                try
                {
                    return _securePrintCloudService.GetLocationConfigurations();
                }
                catch (Exception) when (operationContextInterceptor.StatusCode == HttpStatusCode.NotModified)
                {
                    Logger.LogVerbose($"[CloudApiGateway.GetLocationConfigurations] Server says 304 Not Modified.");
                    return null;
                }
            }
        }

        public void ReportTelemetryEvent(TelemetryEventDto eventDto)
        {
            _securePrintCloudService.ReportTelemetryEvent(eventDto);
        }

        /// <summary>
        /// A direct pass-through with no logging, retry, null check or identity trap; the following
        /// account and release calls work the same way.
        /// </summary>
        public Evritro.Mps.SecurePullPrint.Interfaces.GetUserAccountsResponse GetUserAccounts(string userId, string userToken)
        {
            return _securePrintCloudService.GetUserAccounts(userId, userToken);
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.Account GetAccount(Guid accountId)
        {
            return _securePrintCloudService.GetAccount(accountId);
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.JobRelease InitiateJobRelease(Evritro.Mps.SecurePullPrint.Interfaces.JobReleaseRequest request, string userToken)
        {
            return _securePrintCloudService.InitiateJobRelease(request, userToken);
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.JobRelease GetJobRelease(Guid jobReleaseId)
        {
            return _securePrintCloudService.GetJobRelease(jobReleaseId);
        }

        /// <summary>
        /// Parses with the invariant culture and keeps any time zone designator; returns false and
        /// leaves utc at default when the text is not a date.
        /// </summary>
        private static bool TryParseDateLastModified(string dateLastModified, out DateTime utc)
        {
            utc = default;
            if (DateTime.TryParse(dateLastModified, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            {
                // A value written without a zone is taken as UTC without shifting the clock time;
                // Utc or Local kinds from a trailing Z or an offset are kept as parsed.
                utc = parsed.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The Action overload serves calls with no result; the generic overload below serves calls
        /// that return a value.
        /// </summary>
        private void TrapIdentityException(IUser user, string accessToken, Action action)
        {
            try
            {
                action();
            }
            catch (MpsWebException e)
            {
                // Reporting happens before the rethrow, so UserTokenError handlers run while the
                // caller is still unwinding from the same exception.
                ReportIdentityException(user, accessToken, e);
                throw;
            }
            catch (WebException we)
            {
                // Other exception types pass through without any reporting.
                ReportWebException(we);
                throw;
            }
        }

        /// <summary>
        /// Same handling as the Action overload, returning the function's result when no exception
        /// occurs.
        /// </summary>
        private T TrapIdentityException<T>(IUser user, string accessToken, Func<T> func)
        {
            try
            {
                return func();
            }
            catch (MpsWebException e)
            {
                ReportIdentityException(user, accessToken, e);
                throw;
            }
            catch (WebException we)
            {
                ReportWebException(we);
                throw;
            }
        }

        /// <summary>
        /// Declared with a return type so it can sit on the right of ?? in any method; it never
        /// returns and always throws InvalidDataException naming the expected type.
        /// </summary>
        private T ThrowOnNull<T>()
        {
            throw new InvalidDataException($"Cloud not supposed to return null '{typeof(T)}'");
        }

        private void ReportIdentityException(IUser user, string accessToken, MpsWebException exception)
        {
            // Contains on a HashSet accepts null, so a missing Error or ErrorCode simply fails the
            // check and raises no event; an unlisted code also raises nothing.
            if (KnownIdentityErrorCodes.Contains(exception.Error?.ErrorCode))
            {
                // if exception indicates that the access token is not valid anymore (or any of the other error codes happens), make the identity provider report the error
                UserTokenError(this, new UserTokenErrorArgs(user, accessToken, exception));
            }
        }

        private void ReportWebException(WebException we)
        {
            // Only ConnectFailure and Timeout mark the client offline; other statuses such as
            // NameResolutionFailure are rethrown without the callback.
            if (WebExceptionStatus.ConnectFailure == we.Status ||
                WebExceptionStatus.Timeout == we.Status)
            {
                // The callback runs synchronously on the calling thread before the exception is
                // rethrown.
                _reportOffline();
            }
        }

    }
}
