/*
 * Serves as the local endpoint that desktop UI and agent processes call for secure pull printing.
 * It takes in submitted jobs, lists and deletes a user's jobs, and handles user identity through
 * email, OpenID, PIN and card registration. It also manages direct print queues, drivers,
 * locations, data privacy regions, delegation and billing accounts. Most public methods first
 * validate the remote caller, then build a user from the username and domain through the user
 * factory, and then hand the work to an injected manager or to the cloud gateway. Offline mode
 * decides whether data comes from the cloud or from the local job store. The class also answers
 * session authentication for the slim web host, and it keeps a few caches: the customer display
 * name, the installed direct queue list and the driver token validation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.IppCore;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;
using ElteLix.SecurePullPrint.Core.Interfaces;
using ElteLix.SecurePullPrint.JobManager;
using ElteLix.SecurePullPrint.JobManager.JobStore;
using ElteLix.SecurePullPrint.Service.BillingAccount;
using ElteLix.SecurePullPrint.Service.DeviceDiscovery;
using ElteLix.SecurePullPrint.Service.Extensions;
using ElteLix.SecurePullPrint.Service.OpenId;
using ElteLix.SecurePullPrint.Service.PushPrint;
using Common = ElteLix.SecurePullPrint.Core.Common;
using JobReleaseRequest = ElteLix.SecurePullPrint.JobManager.JobReleaseRequest;
using ElteLix.SecurePullPrint.Service.Utils;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using static ElteLix.SecurePullPrint.Service.WebHostSlim.WebServiceHostSlim;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Pull Print web service host
    /// </summary>
    internal class JobMetaDataService : IJobMetaDataService, ISecurePrintLocalService, IOperationSupport, IDirectQueueOperations, ElteLix.SecurePullPrint.Service.WebHostSlim.WebServiceHostSlim.IAuthenticationProvider
    {
        private readonly IJobManager _jobManager;
        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly INotificationServer _notificationServer;
        private readonly IDeviceManager _deviceManager;
        private readonly ISettingsManager _settingsManager;
        private readonly IUserFactory _userFactory;
        private readonly IUserAssociationManager _userRegistrationManager;
        private readonly IUserIdentityManager _userIdentityManager;
        private readonly IUserTokenManager _userTokenManager;
        private readonly IJobNameCoder _jobNameCoder;
        private readonly ElteLix.SecurePullPrint.Service.OpenId.IOAuth2Client _oauth2Client;
        private readonly IReleaseActivityManager _releaseActivityManager;
        private readonly IOfflineModeDetector _offlineModeDetector;
        private readonly ISecurePullPrintIdentity _sppIdentity;
        private readonly IRemoteUserValidator _remoteUserValidator;
        private readonly IPolicyPrint _policyPrint;
        private readonly IDataPrivacyManager _dataPrivacyManager;
        private readonly IDelegatePrintManager _delegatePrintManager;
        private readonly IQueueManager _queueManager;
        private readonly ILocationManager _locationManager;
        private readonly IOperationManager _operationManager;
        private readonly IBillingAccountManager _billingAccountManager;
        private readonly ITelemetry _telemetry;
        private readonly ISsoHelperClient _ssoHelperClient;
        /// <summary>
        /// Stays null until a customer key file is found. An unregistered state is therefore
        /// checked again on every GetLocalServiceState call, but once a name is cached the file is
        /// never read again by this instance.
        /// </summary>
        private Lazy<string> _customerDisplayName;
        /// <summary>
        /// Shared by QueryDirectPrintQueues and ListDirectPrintQueues, so both read the same cached
        /// list of installed direct queues instead of enumerating installed queues on every UI
        /// query.
        /// </summary>
        private readonly CachedGetter<IEnumerable<DirectPrinter>> _directPrintersCachedGetter = new CachedGetter<IEnumerable<DirectPrinter>>(1);
        /// <summary>
        /// Remembers cloud print driver token checks. ValidateCloudPrintDriversToken then calls the
        /// cloud validation only when this validator invokes its callback, not on every driver
        /// request.
        /// </summary>
        private readonly CachedTokenValidator _cachedCloudPrintDriversTokenValidator = new CachedTokenValidator(60);

        /// <summary>
        /// Every dependency is required and null throws ArgumentNullException, except
        /// remoteUserValidator and policyPrint, which are stored exactly as passed.
        /// </summary>
        public JobMetaDataService(IJobManager jobManager, ICloudApiGateway cloudApiGateway, INotificationServer notificationServer,
            IDeviceManager deviceManager, ISettingsManager settingsManager, IUserFactory userFactory,
            IUserAssociationManager userRegistrationManager, IUserIdentityManager userIdentityManager, IUserTokenManager userTokenManager,
            IJobNameCoder jobNameCoder, ElteLix.SecurePullPrint.Service.OpenId.IOAuth2Client oauth2Client, IReleaseActivityManager releaseActivityManager,
            IOfflineModeDetector offlineModeDetector, ISecurePullPrintIdentity sppIdentity, IRemoteUserValidator remoteUserValidator, IPolicyPrint policyPrint, IDataPrivacyManager dataPrivacyManager, 
            IDelegatePrintManager delegatePrintManager, IQueueManager queueManager, ILocationManager locationManager, 
            IOperationManager operationManager,
            IBillingAccountManager billingAccountManager,
            ITelemetry telemetry,
            ISsoHelperClient ssoHelperClient)
        {
            _jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            _notificationServer = notificationServer ?? throw new ArgumentNullException(nameof(notificationServer));
            _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _userFactory = userFactory ?? throw new ArgumentNullException(nameof(userFactory));
            _userRegistrationManager = userRegistrationManager ?? throw new ArgumentNullException(nameof(userRegistrationManager));
            _userIdentityManager = userIdentityManager ?? throw new ArgumentNullException(nameof(userIdentityManager));
            _jobNameCoder = jobNameCoder ?? throw new ArgumentNullException(nameof(jobNameCoder));
            _userTokenManager = userTokenManager ?? throw new ArgumentNullException(nameof(userTokenManager));
            _oauth2Client = oauth2Client ?? throw new ArgumentNullException(nameof(oauth2Client));
            _releaseActivityManager = releaseActivityManager ?? throw new ArgumentNullException(nameof(releaseActivityManager));
            _offlineModeDetector = offlineModeDetector ?? throw new ArgumentNullException(nameof(offlineModeDetector));
            _sppIdentity = sppIdentity ?? throw new ArgumentNullException(nameof(sppIdentity));
            _remoteUserValidator = remoteUserValidator;
            _policyPrint = policyPrint;
            _dataPrivacyManager = dataPrivacyManager ?? throw new ArgumentNullException(nameof(dataPrivacyManager));
            _delegatePrintManager = delegatePrintManager ?? throw new ArgumentNullException(nameof(delegatePrintManager));
            _queueManager = queueManager ?? throw new ArgumentNullException(nameof(queueManager));
            _locationManager = locationManager ?? throw new ArgumentNullException(nameof(locationManager));
            _operationManager = operationManager ?? throw new ArgumentNullException(nameof(operationManager));
            _billingAccountManager = billingAccountManager ?? throw new ArgumentNullException(nameof(billingAccountManager));
            _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
            _ssoHelperClient = ssoHelperClient ?? throw new ArgumentNullException(nameof(ssoHelperClient));
        }

        #region local services

        /// <summary>
        /// Insert a new Job (from WebDAV/Transporter) into the local job store.
        /// </summary>
        public void UpdateJobMetaData(string jobId, Stream jobMetaStream)
        {
            Logger.Log("Updating Job MetaData...");

            // The whole stream is read into one string because the same JSON is parsed twice: once
            // as a typed Job and once as a raw JObject for fields the Job type does not carry.
            var metaDataAsString = new StreamReader(jobMetaStream).ReadToEnd();
            // A JSON literal of null deserializes to null, and that is turned into an
            // InvalidOperationException before anything touches the job.
            var job = JsonConvert.DeserializeObject<Job>(metaDataAsString) ?? throw new InvalidOperationException("null Job");
            var jobObj = JsonConvert.DeserializeObject<JObject>(metaDataAsString);
            // The null-conditional chain makes the flag false whenever Transaction is missing, is
            // not an object or has no Type. For example, {"Transaction":{"Type":"PolicyBlocked"}}
            // gives true, while {"Transaction":"x"} gives false because the as-cast yields null.
            job.PolicyBlocked = (jobObj["Transaction"] as JObject)?["Type"]?.ToObject<string>() == "PolicyBlocked";
            // The unmodified JSON text travels with the job so it can be stored alongside the
            // parsed fields.
            job.MetaData = metaDataAsString;
            // The user's domain is normalized before the job reaches the job manager, so the
            // stored owner uses the normalized form.
            job.User.NormalizeLocalUserDomain();
            _jobManager.AddJobWithMetaData(job);
        }

        public PrerequisiteCheckResult CheckPreconditions(string userSid)
        {
            // No check is made: every SID, including null or empty, gets Ok.
            return PrerequisiteCheckResult.Ok;
        }

        public LocalServiceState GetLocalServiceState()
        {
            string customer;
            // Fast path: once a display name has been cached, the registration file is not read
            // again.
            if (_customerDisplayName != null)
            {
                customer = _customerDisplayName.Value;
            }
            else
            {
                // GetCustomerKey returns null only when the key file does not exist. Read or
                // decryption errors propagate out of this method.
                var customerKey = GetCustomerKey();
                if (customerKey != null)
                {
                    customer = customerKey.DisplayName;
                    // The name is cached only after a successful read, so a machine that registers
                    // later is picked up on the next call.
                    _customerDisplayName = new Lazy<string>(() => customer);
                }
                else
                {
                    // This placeholder is not cached, so the next call looks for the key file
                    // again.
                    customer = "<Not Registered>";
                }
            }

            // If the branding version string cannot be parsed, the error is logged and the state
            // reports "0.0" instead of failing the call.
            var version = BrandingHelper.ProductVersionString.TryExtractVersion();
            if (version == null)
            {
                Logger.LogError($"[JobMetaDataService.GetLocalServiceState] Failed to extract version from ProductVersionString '{BrandingHelper.ProductVersionString}'.");
                Logger.Log("[JobMetaDataService.GetLocalServiceState] Return '0.0' as product version to caller");
            }

            // Return state with assumption that WorkerService is running if the caller can talk to JobMetaDataService
            var state = new LocalServiceState
            {
                IsPrintServer = ServiceLocator.Registry.IsPrintServer,
                Is64BitOS = Environment.Is64BitOperatingSystem,
                Version = version?.ToString() ?? "0.0",
                Customer = customer
            };
            return state;
        }

        public bool IsPrintQueueInstalled()
        {
            return ServiceLocator.Printers.IsPrintQueueInstalled;
        }

        public void InstallPrintQueue()
        {
            // Queue creation is refused when the secure pull print feature flag is off. The method
            // only logs and returns, so the caller gets no error.
            if (!_settingsManager.FeatureFlagsProvider.SecurePullPrintEnabled)
            {
                Logger.LogError("[InstallPrintQueue] Skip since SecurePullPrint not enabled");
                return;
            }

            // Creation runs on a thread-pool thread, so this method returns before the queue
            // exists. Failures are only logged, so callers must poll IsPrintQueueInstalled to
            // learn the outcome.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    ServiceLocator.Printers.CreateQueue();
                }
                catch (Exception e)
                {
                    Logger.LogError($"[InstallPrintQueue] Exception occurs and ignored, exception message was {e.Message}");
                }
            });
        }

        public FeatureFlagsForLocalUi GetFeatureFlags()
        {
            // When the last-known-good settings carry no mobile value, mobile is reported as
            // enabled.
            var mobile = _settingsManager.LastKnownGood.MobileEnabled;
            return new FeatureFlagsForLocalUi
            {
                SecurePullPrintEnabled = _settingsManager.FeatureFlagsProvider.SecurePullPrintEnabled,
                DirectPrintEnabled = _settingsManager.FeatureFlagsProvider.DirectPrintEnabled,
                PolicyPrintEnabled = _settingsManager.FeatureFlagsProvider.PolicyPrintEnabled,
                WfhModeEnabled = _settingsManager.FeatureFlagsProvider.WfhModeEnabled,
                BlueprintServerlessMode = _settingsManager.FeatureFlagsProvider.BlueprintServerlessMode,
                MobileEnabled = mobile ?? true,
            };
        }

        public PrintQueueInfo GetSecurePrintQueueInfo()
        {
            var queueInfo = ServiceLocator.Printers.GetInstalledSecurePrintQueueInfo();
            // When no secure queue is installed, the configured secure printer name is returned as
            // both name and description so the UI still has something to show.
            if (queueInfo == null)
            {
                // Returning defaults
                queueInfo = new PrintQueueInfo
                {
                    Name = Settings.SecurePrinterName,
                    Description = Settings.SecurePrinterName
                };
            }

            return queueInfo;
        }

        public string Ping()
        {
            Logger.Log("Testing connection to PrintScoutSrApi ...");
            return _cloudApiGateway.Ping();
        }

        public string GetAccessTokenQrString(string username, string domain)
        {
            // The version comes from last-known-good settings, so QR generation still follows the
            // last successfully loaded configuration.
            var qrCodeVersion = _settingsManager.LastKnownGood.SecureReleaseSettings.MobileRegistrationQrCodeVersion;
            var user = _userFactory.UserFrom(username, domain, _userIdentityManager);

            Logger.Log($"Getting QR code version '{qrCodeVersion}' for user {user}");

            // Checks run in this order: exactly "1", any "1." prefix, then blank. For example
            // "1.2" throws NotSupportedException, "4.0" takes the v4 branch and "3" falls through
            // to the ArgumentException below.
            if (qrCodeVersion == "1" || qrCodeVersion.StartsWith("1.") || string.IsNullOrWhiteSpace(qrCodeVersion))
            {
                throw new NotSupportedException("QR code v1 version is no longer supported.");
            }
            
            string qrCode;
            if (qrCodeVersion == "4" || qrCodeVersion.StartsWith("4."))
            {
                // The authentication type is read from the same settings that release uses. SSO
                // sends the user's ID, and every other type sends the user's existing access
                // token.
                var authType = _settingsManager.LastKnownGood.SecureReleaseSettings.AuthenticationType; // Match the auth type with Release
                var siteKey = SecurePullPrintIdentity.Current.SiteKey;
                // The site password comes from the decrypted customer key file on this machine,
                // and the site key comes from the current identity.
                var sitePassword = GetCustomerKey().SitePassword;
                var authValue = authType == AuthenticationType.Sso
                    ? user.WithIdOnly().Id
                    : _userTokenManager.GetExistingUserAccessTokenAsync(user, false).GetAwaiter().GetResult();

                // The gateway turns the auth type, auth value, site key and site password into the
                // mobile registration code string.
                qrCode = _cloudApiGateway.GetMobileRegistrationCode(authType, authValue, siteKey, sitePassword);
            }
            else
            {
                var errorText = $"Unrecognized MobileRegistrationQrCodeVersion ('{qrCodeVersion}')";
                Logger.LogError(errorText);
                throw new ArgumentException(errorText, "MobileRegistrationQrCodeVersion");
            }

            Logger.Log($"QR code for user {user} created");
            return qrCode;
        }

        /// <summary>
        /// Reads the registration file from the application data folder, removes its data
        /// protection with SecurityUtil.Unprotect, and deserializes the bytes with
        /// DataContractSerializer. It returns null only when the file is absent.
        /// </summary>
        private static CustomerKey GetCustomerKey()
        {
            var customerKeyPath = Path.Combine(ServiceLocator.Registry.PrintScoutAppDataPath, "Registration", "CustomerKey.bin");
            if (!File.Exists(customerKeyPath))
                return null;
            var protectedData = File.ReadAllBytes(customerKeyPath);
            var data = SecurityUtil.Unprotect(protectedData);
            using (var stream = new MemoryStream(data))
            {
                var serializer = new DataContractSerializer(typeof(CustomerKey));
                return (CustomerKey)serializer.ReadObject(stream);
            }
        }

        public int GetJobCount()
        {
            return _jobManager.GetLocalStoreJobCount();
        }

        public Notification[] GetNotifications(string username, string domain, int maximum)
        {
            Logger.Log("[JobMetaDataService.GetNotifications] user : " + domain + "/" + username);
            var user = _userFactory.UserFrom(username, domain);
            // A negative maximum is clamped to 0 before it reaches the notification server. For
            // example, -5 becomes 0, while 10 passes through unchanged.
            return _notificationServer.GetNotifications(user, Math.Max(0, maximum));
        }

        public void AcknowledgeNotification(string username, string domain, string utcTime)
        {
            Logger.Log("[JobMetaDataService.AcknowledgeNotification] user : " + domain + "/" + username + " lastUtcTime : " + utcTime);
            var user = _userFactory.UserFrom(username, domain);
            // The timestamp must be in round-trip format. It is parsed here and the server
            // acknowledges notifications for the user relative to that time.
            _notificationServer.AcknowledgeNotification(user, utcTime.RoundTripToDateTime());
        }

        public void PostNotification(Notification notification)
        {
            Logger.Log("[JobMetaDataService.PostNotification] message : " + notification.UserName + " -> " + notification.MessageCode);
            _notificationServer.AddNotification(notification);
        }

        public JobForLocalUi[] GetJobs(string username, string domain)
        {
            Logger.Log($"[JobMetaDataService.GetJobs] {username}@{domain}");
            // The caller's identity is validated before any lookup, so an invalid caller never
            // reaches token or job retrieval.
            _remoteUserValidator.Validate(username, domain);

            var offlineMode = _offlineModeDetector.DetectOfflineMode();
            var user = _userFactory.UserFrom(username, domain, _userIdentityManager);
            // Online with Open authentication, a user without stored user info has not finished
            // email verification, so an empty list is returned. Offline mode skips this check and
            // lists local jobs.
            if (!offlineMode && _userIdentityManager.CurrentAuthenticationType == AuthenticationType.Open && _userIdentityManager.GetUserInfo(user) == null)
            {
                Logger.Log("[JobMetaDataService.GetJobs] Prevent job listing until email verification is complete.");
                return Array.Empty<JobForLocalUi>();
            }

            IEnumerable<Job> jobs;
            if (!offlineMode)
            {
                // Online, the user's existing access token is fetched with a blocking wait and
                // then used for the cloud job query.
                var accessToken = _userTokenManager.GetExistingUserAccessTokenAsync(user).Result;
                var userJobs = _cloudApiGateway.GetUserJobs(user, accessToken);
                jobs = userJobs;
            }
            else
            {
                // Offline, the local offline job store is filtered to jobs whose owner matches
                // this user.
                jobs = _jobManager.GetLocalOfflineJobs().Where(e => e.User.IsSameUser(user));
            }

            var result = new List<JobForLocalUi>();
            foreach (var job in jobs)
            {
                // Each job is converted on its own, so a job whose document name fails to decrypt
                // is logged and left out while the remaining jobs are still returned.
                try
                {
                    result.Add(new JobForLocalUi
                    {
                        Identifier = job.Identifier,
                        SubmittedTime = job.SubmittedTime.RoundTripToString(),
                        DocumentName = _jobNameCoder.DecryptDocumentName(job.DocumentName, job.Identifier),
                        Contents = job.Contents, // For offline printing
                        DelegatePrint = new DelegatePrintForLocalUi
                        {
                            OwnerDisplayName = job.DelegatePrint?.OwnerDisplayName,
                        },
                        JobCost = GetJobCostForLocalUi(job.JobCost),
                        JobState = job.JobState
                    });
                }
                catch (Exception e)
                {
                    Logger.LogError($"Failed to decrypt document name, error was {e.Message}");
                }
            }

            // Delegate details come from a cloud call, so they are added only when online.
            if (!offlineMode)
                FillJobDelegateDetails(user, result);

            return result.ToArray();
        }

        private Evritro.Mps.SecurePullPrint.Interfaces.JobCostForLocalUi GetJobCostForLocalUi(Evritro.Mps.SecurePullPrint.Interfaces.JobCost jobCost)
        {
            // A job without cost data, or with cost data but no account ID, gets no cost block in
            // the UI.
            if (jobCost == null || !jobCost.AccountId.HasValue)
                return null;

            // The account details are looked up through the billing account manager by the job's
            // account ID, and cost and balance are copied over unchanged.
            return new Evritro.Mps.SecurePullPrint.Interfaces.JobCostForLocalUi
            {
                AccountId = jobCost.AccountId,
                AccountDetail = _billingAccountManager.GetAccount(jobCost.AccountId.Value),
                Cost = jobCost.Cost,
                EffectiveBalance = jobCost.EffectiveBalance,
            };
        }

        /// <summary>
        /// Adds delegate targets to online jobs in place. Jobs that are not themselves delegated
        /// are indexed by identifier and queried in one batch call, and each returned entry is
        /// matched back by JobId. Because the dictionary holds the same objects as the result list,
        /// setting DelegateTo updates what GetJobs returns.
        /// </summary>
        private void FillJobDelegateDetails(User requestingUser, List<JobForLocalUi> jobs)
        {
            // Does nothing when delegate printing is disabled in the last-known-good settings.
            if (!_settingsManager.LastKnownGood.SecureReleaseSettings.DelegatePrintEnabled)
                return;

            var dict = jobs
                .Where(x => !x.DelegatePrint.IsDelegatedJob)
                .ToDictionary(x => x.Identifier);

            var getJobDelegatesResponse = _delegatePrintManager.BatchGetJobDelegates(requestingUser, dict.Keys.ToArray());
            // A null or empty delegate array ends the method early, leaving every DelegateTo
            // untouched.
            if ((getJobDelegatesResponse.Delegates?.Length ?? 0) == 0)
                return;
            
            foreach (var x in getJobDelegatesResponse.Delegates)
            {
                // Delegates for job IDs outside the dictionary are ignored.
                if (dict.TryGetValue(x.JobId, out var job))
                    job.DelegatePrint.DelegateTo = x.DelegateTo;
            }
        }

        public void DeleteJob(string username, string domain, string jobId)
        {
            Logger.Log("[JobMetaDataService.DeleteJob] " + jobId + " for " + username + "@" + domain);
            // The caller is validated, and the user is resolved with the identity manager, before
            // anything is deleted.
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain, _userIdentityManager);
            Guid jobIdGuid;
            var hasValidJobId = Guid.TryParse(jobId, out jobIdGuid);
            // An unparseable ID becomes Guid.Empty and still goes through both delete calls rather
            // than raising an error.
            if (!hasValidJobId)
                jobIdGuid = Guid.Empty; // To be deleted anyway

            // The local copy is deleted first. The cloud copy is deleted only when offline
            // detection reports online.
            _jobManager.DeleteJob(jobIdGuid);
            if (!IsInOfflineMode())
                _cloudApiGateway.DeleteUserJob(user, jobIdGuid);
        }

        public ReleaseTarget[] GetUserReleaseTargets(string username, string domain, int maximum)
        {
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(GetUserReleaseTargets)}] Get printers for user {username}@{domain} {nameof(maximum)}={maximum}");
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain, _userIdentityManager);
            // The maximum is passed through unchanged, and the targets come from the release
            // activity manager's per-user cache.
            return _releaseActivityManager.GetUsersCachedReleaseTargets(user, maximum);
        }

        public void PushPrint(PushPrintRequest request)
        {
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(PushPrint)}] Ticket : {request?.Ticket} Printer : {request?.PrinterAddress}");
            // A new PushPrint object is built for each request and printed synchronously, so the
            // call returns only after Print finishes.
            var pushPrint = new PushPrint.PushPrint(_jobManager, request);
            pushPrint.Print();
        }

        public void AssociateUser(LocalUserAssociation registerUser)
        {
            Logger.Log("[JobMetaDataService.AssociateUser] user : " + registerUser.UserName + "@" + registerUser.DomainName + " => " + registerUser.ReportedUserName + "@" + registerUser.ReportedDomainName);
            // Associations without a domain are dropped with only a log entry.
            if (string.IsNullOrEmpty(registerUser.DomainName))
            {
                Logger.Log("[JobMetaDataService.AssociateUser] Skip since domain name is missing.");
                return;
            }
            // Under the SSO authentication provider, associations are ignored.
            if (_settingsManager.LastKnownGood.SecureReleaseSettings.AuthenticationProvider != AuthenticationProvider.Sso)
            {
                _userRegistrationManager.AssociateUser(registerUser);
            }
        }

        public string RegisterUser(string username, string domain)
        {
            Logger.Log("[JobMetaDataService.RegisterUser] user : " + username + "@" + domain);
            // Without a domain the method returns null, the same result as for a user that is
            // already registered.
            if (string.IsNullOrEmpty(domain))
            {
                Logger.Log("[JobMetaDataService.RegisterUser] Skip since domain name is missing.");
                return null;
            }

            var user = _userFactory.UserFrom(username, domain, _userIdentityManager);
            // A user with no ID starts the login flow and receives the current authentication type
            // as text. For example, an unregistered user under Open authentication gets "Open". A
            // user who already has an ID gets null.
            if (user.Id == null)
            {
                _userRegistrationManager.StartUserLoginFlow(username, domain);
                return Convert.ToString(_userIdentityManager.CurrentAuthenticationType);
            }

            return null;
        }

        public void ScanDevices()
        {
            // Discovery starts with a null argument, and the method returns whatever the discovery
            // task does not block on.
            _deviceManager.RunDeviceDiscoveryTask(null);
        }

        public CustomerSettings GetCustomerSettings()
        {
            // Offline, the last successfully loaded settings are returned. Online, the current
            // settings are returned.
            return _offlineModeDetector.InOfflineMode
                ? _settingsManager.LastKnownGood
                : _settingsManager.Settings;
        }

        public SecureReleaseSettings GetSecureReleaseSettings()
        {
            return GetCustomerSettings().SecureReleaseSettings;
        }

        public OpenIdSettings GetOpenIdSettings()
        {
            var customerId = SecurePullPrintIdentity.Current.CustomerId;

            var identitySts = Settings.IdentitySts;

            // The login URL has the form {identity STS}/{customerId}/login. CallBackBaseUrl
            // becomes an empty string when no SSO helper URL is configured.
            return new OpenIdSettings
            {
                LoginBaseUrl = $"{identitySts}/{customerId}/login",
                CustomerId = customerId,
                CallBackBaseUrl = Settings.SsoHelperUrl ?? ""
            };
        }

        public RegisterUserCardResponse RegisterUserCard(RegisterUserCardRequest request)
        {
            var user = _userFactory.UserFrom(request.Username, request.UserDomain, _userIdentityManager);
            var userClaims = new UserClaims { NetworkId = request.Username };
            // The access token is fetched outside the try block, so token failures propagate as
            // they are, while gateway failures below are turned into error codes.
            userClaims.AccessToken = _userTokenManager.GetExistingUserAccessTokenAsync(user).GetAwaiter().GetResult();

            try
            {
                _cloudApiGateway.RegisterUserCard(user, request.RegistrationCode, userClaims);
                return new RegisterUserCardResponse();
            }
            catch (Exception e)
            {
                Logger.Log("RegisterUserCard exception '{0}'.", e.Message);

                // Only an expired registration code maps to the expired error code. Every other
                // failure, including non-web exceptions, reports an invalid code.
                if (e is MpsWebException { Error: { ErrorCode: "RegistrationCodeActivationExpiredToken" } })
                {
                    return new RegisterUserCardResponse { ErrorCode = "Errors_ExpiredCardRegistrationCode" };
                }

                return new RegisterUserCardResponse { ErrorCode = "Errors_InvalidCardRegistrationCode" };
            }
        }

        public void UpdateJobRawData(string jobId, UpdateJobRawDataRequest request)
        {
            Logger.Log("[UpdateJobRawData] Job owner:" + request.Owner);

            Guid jobIdGuid;
            // Any job ID that is not a GUID becomes Guid.Empty rather than rejecting the request.
            var hasValidJobId = Guid.TryParse(jobId, out jobIdGuid);
            if (!hasValidJobId)
                jobIdGuid = Guid.Empty; // To be deleted anyway

            // The raw data file must already exist on disk, otherwise the job is not created.
            if (!File.Exists(request.RawDataFilename))
            {
                throw new InvalidOperationException("RawDataFile does not exist.");
            }

            var ippAttributes = request.IppAttributes;
            IppMessage ippMessage = null;
            // Attributes starting with the CUPS options marker (matched regardless of case) are
            // converted into an IPP message and re-encoded as base64, so IppAttributes ends up
            // holding base64 IPP bytes whichever form arrived.
            if (ippAttributes?.StartsWith("!CUPSOPTIONS!", StringComparison.OrdinalIgnoreCase) == true)
            {
                ippMessage = CupsHelper.ConvertCupsOptions(request);
                ippAttributes = Convert.ToBase64String(ippMessage.GetBytes(false));
            }
            else if (ippAttributes != null)
            {
                // Other non-null attributes are treated as base64 IPP bytes. TryUnpackIppMessage
                // yields null when they cannot be decoded or parsed.
                ippMessage = TryUnpackIppMessage(ippAttributes);
            }

            var job = new Job
            {
                Identifier = jobIdGuid,
                User = new User { Name = request.Owner },
                DocumentName = request.DocumentName,
                SubmittedTime = DateTime.UtcNow,
                JobDataProvider = new TempFileJobDataProvider(request.RawDataFilename, true),
                Contents = null,
                IppAttributes = ippAttributes,
                IppJobOptions = ippMessage.ToIppJobOptions()
            };

            // Raw-data jobs go through their own job manager entry point, separate from the
            // metadata jobs added by UpdateJobMetaData.
            _jobManager.AddJobWithRawData(job);
        }

        public RegisterUserEmailResponse RegisterUserEmail(string username, string domain, UserEmailRegistrationRequest request)
        {
            // The caller is validated before the registration request is sent.
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain);
            var email = request.Email;
            try
            {
                _cloudApiGateway.RegisterUserEmail(user, email, request.RegistrationActionType);
                return new RegisterUserEmailResponse
                {
                    Email = email,
                    Success = true,
                };
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to RegisterUserEmail '{0}'.", e.Message);
                // Failures that are not web exceptions from the cloud gateway return the generic
                // registration error code.
                if (e is not MpsWebException mpsWebException)
                {
                    return new RegisterUserEmailResponse { Success = false, ErrorCode = "EmailRegistrationError" };
                }

                switch (mpsWebException.Error.Status)
                {
                    // Only 400, 403 and 406 pass the server's own error code to the UI. Every
                    // other status collapses into the generic code.
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.Forbidden:
                    case HttpStatusCode.NotAcceptable:
                        return new RegisterUserEmailResponse { Success = false, ErrorCode = mpsWebException.Error.ErrorCode };
                    default:
                        return new RegisterUserEmailResponse { Success = false, ErrorCode = "EmailRegistrationError" };
                }
            }
        }

        public bool OpenIdLogin(string username, string domain, string loginData)
        {
            _remoteUserValidator.Validate(username, domain);
            // The login data must be a JSON object of string values. The indexer lookups below
            // throw KeyNotFoundException if state, authcode_url, code_verifier or redirect_uri is
            // missing.
            Dictionary<string, string> loginDataDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(loginData) 
                ?? throw new InvalidOperationException("null LoginData");
            var state = loginDataDict["state"];
            var user = _userFactory.UserFrom(username, domain);

            // The SSO helper is asked for the authorization code tied to this state value. An
            // empty result is treated as a timeout, and false is returned without attempting a
            // login.
            var authCode = _ssoHelperClient.GetAuthCode(loginDataDict["authcode_url"], state);
            if (string.IsNullOrEmpty(authCode))
            {
                Logger.LogError("Failed to get auth code after timeout for state $" + state);
                return false;
            }

            // The code is exchanged together with the code verifier and redirect URI from the same
            // login data, and the wait blocks until the login completes.
            var openIdUserLoginAsync = _userTokenManager.OpenIdUserLoginAsync(user, authCode, loginDataDict["code_verifier"], loginDataDict["redirect_uri"]);
            var result = openIdUserLoginAsync.GetAwaiter().GetResult();
            // The user is tracked for release activity only after a successful login.
            if (result)
                _releaseActivityManager.TrackUser(user);
            return result;
        }

        public VerifyUserEmailResponse VerifyUserEmail(string username, string domain, VerifyUserEmailRequest request)
        {
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain);
            try
            {
                // The claims use the local username as both network ID and reporting user, and the
                // domain as the reporting domain.
                var userClaims = new UserClaims { NetworkId = username, ReportingUserDomain = domain, ReportingUserId = username };
                var accessTokenResponse = _cloudApiGateway.VerifyUserEmail(user, request.Email, request.Code, userClaims);
                // The token is pooled and user info stored only when an identity token arrives and
                // a user reference ID can be read from it. Otherwise the call still reports
                // success and returns the access token.
                if (!string.IsNullOrEmpty(accessTokenResponse.IdentityToken))
                {
                    var userReferenceIdFromToken = accessTokenResponse.IdentityToken.TryGetUserReferenceIdFromToken();
                    if (userReferenceIdFromToken != null)
                    {
                        _userTokenManager.PoolToken(user, new Token(
                            accessTokenResponse.AccessToken,
                            accessTokenResponse.TokenType,
                            accessTokenResponse.ExpiresIn ?? 0,
                            accessTokenResponse.RefreshToken));

                        // The stored user info marks the account as Open authentication and keeps
                        // the refresh token, which later lets GetUserInfo refresh from the server.
                        _userIdentityManager.SetUserInfo(user, new ElteLix.SecurePullPrint.Core.Common.UserInfo
                        {
                            Id = userReferenceIdFromToken,
                            Email = request.Email,
                            RefreshToken = accessTokenResponse.RefreshToken,
                            AuthenticationType = AuthenticationType.Open,
                        });
                    }
                }

                // The user is tracked on every successful verification, even when no identity
                // token was returned.
                _releaseActivityManager.TrackUser(user);
                return new VerifyUserEmailResponse
                {
                    Email = request.Email,
                    ExpiresIn = accessTokenResponse.ExpiresIn,
                    TokenType = accessTokenResponse.TokenType,
                    Success = true,
                    Token = accessTokenResponse.AccessToken
                };
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to RegisterUserPIN '{0}'.", e.Message);
                // Only a web exception with status 400 passes its server error code through.
                // Everything else reports a generic verification failure.
                if (e is MpsWebException { Error.Status: HttpStatusCode.BadRequest } mpsWebException)
                {
                    return new VerifyUserEmailResponse { Email = request.Email, Success = false, ErrorCode = mpsWebException.Error.ErrorCode };
                }

                return new VerifyUserEmailResponse { Email = request.Email, Success = false, ErrorCode = "EmailVerificationFailed" };
            }
        }

        public EmailStatusEnum EmailStatus(string username, string domain, string email)
        {
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain);
            
            var emailStatusEnum = _cloudApiGateway.EmailStatus(email);
            // Two statuses update local identity state: UserNotFound removes every local user with
            // that email, and HasPin marks this user's PIN as created. All other statuses are only
            // returned.
            switch (emailStatusEnum)
            {
                case EmailStatusEnum.UserNotFound:
                    _userIdentityManager.RemoveUsersOfEmail(email);
                    break;
                case EmailStatusEnum.HasPin:
                    _userIdentityManager.SetUserPinCreated(user);
                    break;
            }

            return emailStatusEnum;
        }

        public void SetUserPin(string username, string domain, RegisterUserPinRequest pinRequest)
        {
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain);
            try
            {
                // The PIN is combined with the email into a hash, and only that hash is sent to
                // the gateway. A failure is logged and rethrown with its original stack.
                var pinHash = Obfuscation.AssembleEmailPinHash(pinRequest.Email, pinRequest.Pin);
                _cloudApiGateway.RegisterUserPIN(user, pinRequest.Email, pinHash, pinRequest.Token);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[JobMetaDataService.SetUserPin] Exception: {0}", e.Message);
                throw;
            }
        }

        public Common.UserInfo GetUserInfo(string username, string domain, bool fromServer)
        {
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain);
            var userInfo = _userIdentityManager.GetUserInfo(user);

            // Refreshing from the server can replace the local info with null when the user's
            // token or PIN cannot be confirmed.
            if (fromServer)
                userInfo = UpdateUserInfoFromServer(user, userInfo);

            // Group tracking starts on every call, whether or not the info was refreshed.
            TrackUserForGroupsUpload(user);

            if (_userIdentityManager.CurrentAuthenticationType != AuthenticationType.Sso)
            {
                // Outside SSO, the result is a copy that leaves out the refresh token and other
                // stored fields.
                return userInfo == null
                    ? null
                    : new Common.UserInfo
                    {
                        AuthenticationType = userInfo.AuthenticationType,
                        Id = userInfo.Id,
                        Email = userInfo.Email,
                        HasPin = userInfo.HasPin,
                    };
            }

            // Under SSO, the registry's customized domain takes precedence over the caller's
            // domain when building a fallback email.
            var customizedDomain = ServiceLocator.Registry?.CustomizedDomain ?? domain;
            // The ID is exposed only when a refresh token exists. For example, user "ann" in
            // domain "CORP" with no stored info and no customized domain gets a null ID and the
            // email "ann@CORP".
            var id = string.IsNullOrEmpty(userInfo?.RefreshToken) ? null : userInfo.Id;
            var email = string.IsNullOrEmpty(userInfo?.Email) ? username + "@" + customizedDomain : userInfo.Email;

            return new Common.UserInfo
            {
                AuthenticationType = AuthenticationType.Sso,
                Id = id,
                Email = email,
            };
        }

        /// <summary>
        /// Builds a Name@Domain principal name and hands it to policy print on a background task.
        /// The call does not wait, and errors are only logged.
        /// </summary>
        private void TrackUserForGroupsUpload(IUser user)
        {
            // Don't wait for the result
            bool triggerUpload = !_offlineModeDetector.InOfflineMode;
            var userPrincipalName = user.Name + "@" + user.Domain;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    _policyPrint.TrackUsers(new[] { userPrincipalName }, triggerUpload);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, $"[{nameof(JobMetaDataService)}.{nameof(TrackUserForGroupsUpload)}]");
                }
            });
        }

        private UserInfo UpdateUserInfoFromServer(User user, UserInfo userInfo)
        {
            // Users are tracked for release activity here only under the default provider with
            // email authentication turned off.
            var secureReleaseSettings = _settingsManager?.LastKnownGood.SecureReleaseSettings;
            if (secureReleaseSettings is { AuthenticationProvider: AuthenticationProvider.Default, EmailAuthenticationEnabled: false })
            {
                _releaseActivityManager.TrackUser(user);
            }

            // Without a refresh token, the stored info (possibly null) is returned unchanged and
            // no server call is made.
            if (userInfo?.RefreshToken == null)
            {
                // Could be normal user account
                return userInfo;
            }

            // The access token is refreshed by force. A null token means the user counts as signed
            // out.
            var accessToken = _userTokenManager.GetExistingUserAccessTokenAsync(user, force: true).Result;
            if (accessToken == null)
            {
                // Handled as not signed in
                return null;
            }

            // Only an explicit false skips the PIN check. A null PinCodeEnabled value, or missing
            // settings, still goes on to query the PIN.
            if (secureReleaseSettings?.PinCodeEnabled == false)
                return userInfo;
            
            var pinCode = _oauth2Client.GetPinCodeAsync(accessToken).GetAwaiter().GetResult();
            // The user info is kept only when the server returns a PIN. A null PIN response makes
            // the user appear not signed in.
            return pinCode != null ? userInfo : null;
        }

        public string GetUserUPN(string username, string domain)
        {
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain);
            // The user's hashed ID is returned in place of a plain UPN.
            return user.IdHash();
        }

        public Common.UserInfo EmailLogin(string username, string domain, LoginRequest loginInfo)
        {
            try
            {
                _remoteUserValidator.Validate(username, domain);
                var user = _userFactory.UserFrom(username, domain);
                // The login credentials come from the request body, while the local user comes
                // from the username and domain arguments. Errors are logged and rethrown.
                var userInfo = _userTokenManager.UserLogin(user, loginInfo.Username, loginInfo.Password);

                return userInfo;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[JobMetaDataService.EmailLogin] Exception: {0}", e.Message);
                throw;
            }
        }

        public PinCodeResponseForLocalUi OpenIdGetPin(string username, string domain, bool createNew = false)
        {
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain);
            // Both a stored user and a stored email are required before a PIN can be fetched.
            var userInfo = _userIdentityManager.GetUserInfo(user) ?? throw new InvalidOperationException("User not found");
            if (userInfo.Email == null)
            {
                throw new InvalidOperationException("User email not found");
            }

            var accessToken = _userTokenManager.GetExistingUserAccessTokenAsync(user).GetAwaiter().GetResult();
            // The createNew flag is forwarded so the OAuth client can issue a new PIN rather than
            // return the current one.
            var pinCodeResponse = _oauth2Client.GetPinCodeAsync(accessToken, createNew).GetAwaiter().GetResult();

            // local agent just need to know if user has pin, it doesn't need to know what is the text
            userInfo.HasPin = pinCodeResponse?.Code != null;
            // HasPin is saved even when the response is null, in which case it becomes false.
            _userIdentityManager.SetUserInfo(user, userInfo);

            return pinCodeResponse == null 
                ? null 
                : new PinCodeResponseForLocalUi
                {
                    PinCode = pinCodeResponse.Code,
                    Username = pinCodeResponse.Username,
                    ExpiresAt = pinCodeResponse.ExpiresAt,
                    WarnAboutExpirationAfter = pinCodeResponse.WarnAboutExpirationAfter,
                    SuppressNotifications = pinCodeResponse.SuppressNotifications
                };
        }

        public PrintQueueInfo GetPrintQueueInfo(string osQueueName)
        {
            Logger.Log("[JobMetaDataService.GetPrintQueueInfo] " + osQueueName);
            var queue = ServiceLocator.Printers.DetectDirectPrint(osQueueName);
            // Queues that are not detected as direct queues report "Unknown". Detected ones are
            // "Wfh" when flagged as work-from-home and "SecureDirect" otherwise.
            var queueType = queue == null ? "Unknown" : queue.IsWfh ? "Wfh" : "SecureDirect";

            return new PrintQueueInfo {Name = osQueueName, QueueType = queueType};
        }

        public string OpenIdGetLoginEmail(string username, string domain)
        {
            // Under the default authentication provider there is no login email, so null is
            // returned without a lookup.
            if (_settingsManager.LastKnownGood.SecureReleaseSettings?.AuthenticationProvider == AuthenticationProvider.Default)
            {
                return null;
            }
            var user = _userFactory.UserFrom(username, domain);
            var userInfo = _userIdentityManager.GetUserInfo(user);

            return userInfo?.Email;
        }

        public void DirectReleaseJobs(string username, string domain, DirectReleaseJobsRequest directReleaseJobsRequest)
        {
            // Checks run before any work, in this order: printer address, non-empty job list,
            // failover allowed in settings, then caller validation.
            if (string.IsNullOrWhiteSpace(directReleaseJobsRequest?.PrinterAddress))
            {
                throw new ArgumentException($"{nameof(directReleaseJobsRequest.PrinterAddress)} cannot both be null or whitespace");
            }

            if (directReleaseJobsRequest.JobIdList == null || directReleaseJobsRequest.JobIdList.Length == 0)
            {
                throw new ArgumentException($"{nameof(directReleaseJobsRequest.JobIdList)} is empty");
            }

            if (_settingsManager.LastKnownGood.SecureReleaseSettings?.SecurePrintFailoverAllowed != true)
            {
                throw new InvalidOperationException("SecurePrintFailover is not allowed in settings.");
            }

            _remoteUserValidator.Validate(username, domain);

            // Each job ID becomes a bare release entry that carries only its ID.
            var jobs = directReleaseJobsRequest.JobIdList.Select(id =>
                new JobReleaseRequest.Job
                {
                    JobId = id
                });

            var printer = new Printer
            {
                Address = directReleaseJobsRequest.PrinterAddress
            };

            // The release uses Guid.Empty as its release ID and is marked as a completed direct
            // release.
            var jobReleaseRequest = new JobReleaseRequest(Guid.Empty, jobs, printer)
            {
                TransactionType = JobReleaseTransactionType.DirectReleaseComplete
            };

            // Jobs is a deferred projection, so Count() enumerates the job list once here just for
            // the log message.
            Logger.Log($"[JobMetaDataService.DirectReleaseJobs] JobReleaseId {jobReleaseRequest.JobReleaseId} JobCount {jobReleaseRequest.Jobs.Count()} PrinterAddress {jobReleaseRequest.Printer.Address}");

            _jobManager.ReleaseJobs(jobReleaseRequest);
        }

        public bool IsInOfflineMode()
        {
            return _offlineModeDetector.DetectOfflineMode();
        }

        public QueryDirectPrinterQueuesForUIResponse QueryDirectPrintQueues(string username, string domain, string locationId = null, string keyword = null, int page = 0, int pageSize = 30)
        {
            Logger.Log("[JobMetaDataService.QueryDirectPrintQueues] " + username + "@" + domain + " location " + (locationId ?? "null") + ", filtered by " + (keyword ?? "null"));
            _remoteUserValidator.Validate(username, domain);
            // Offline, an empty response is returned instead of querying the queue manager.
            if (_offlineModeDetector.InOfflineMode)
            {
                Logger.Log($"[{nameof(JobMetaDataService)}.GetDirectPrinters] Unable to get printers as in offline mode.");
                return new QueryDirectPrinterQueuesForUIResponse();
            }

            var user = _userFactory.UserFrom(username, domain, _userIdentityManager);
            var request = new QueryDirectPrinterQueuesRequest
            {
                Keyword = keyword,
                LocationGuid = Guid.TryParse(locationId, out var locationGuid) ? locationGuid : null,
                Page = page,
                PageSize = pageSize,
                Platform = Utilities.MacOS ? "MacOS" : "Windows"
            };
            // Installed queues come from the shared cache, so recently installed queues can show
            // stale status until the cache refreshes.
            var installedQueues = _directPrintersCachedGetter.Get(() => _queueManager.ListInstalledQueues());
            // Arm64 does not support SecureDirect ATM
            // In WPP mode, the virtual printer can only print to WFH printers.
            var pdfDriverInstalled = ServiceLocator.Printers.PdfDriverInstalled();
            // Arm64 Windows, or Windows protected print being enabled, rules out SecureDirect
            // queues in GetQueueStatus.
            var arm64OrWppOn = Utilities.IsWindowsOnArm64 || ServiceLocator.Registry.IsWindowsProtectedPrintEnabled() == true;
            var response = _queueManager.QueryDirectPrintQueues(user, request);
            // Map to UI DTO to populate arm64 and wpp
            return new QueryDirectPrinterQueuesForUIResponse
            {
                Total = response.Total,
                Queues = response.Queues.Select(q =>
                {
                    var queue = DirectPrinterQueueForUIDto.FromDirectPrinterQueueDto(q);
                    queue.Status = GetQueueStatus(queue, installedQueues, pdfDriverInstalled, arm64OrWppOn);
                    return queue;
                })
            };
        }

        /// <summary>
        /// Chooses a queue's UI status. An installed match decides first, then the driver and OS
        /// check for release queues, then the Arm64 and protected-print check for SecureDirect, and
        /// otherwise the queue is Available.
        /// </summary>
        private DirectPrinterQueueStatus GetQueueStatus(DirectPrinterQueueForUIDto queue, 
            IEnumerable<DirectPrinter> installedQueues, 
            bool pdfDriverInstalled,
            bool arm64OrWppOn)
        {
            // Already installed and (sync) enabled?
            var installed = installedQueues.FirstOrDefault(i => i.QueueId == queue.QueueId);
            var isSecureDirectQueue = queue.QueueType == DirectPrinterQueueType.SecureRelease || queue.QueueType == DirectPrinterQueueType.DirectRelease;
            
            if (installed != null)
            {
                // An installed queue with no recorded status is reported as Installed.
                return installed.Status ?? DirectPrinterQueueStatus.Installed;
            }
            
            // SecureRelease and DirectRelease queues need either the PDF driver or Windows 11 24H2
            // or later. For example, with no PDF driver on an older build a DirectRelease queue is
            // NotSupported.
            if (isSecureDirectQueue && (!pdfDriverInstalled && !Utilities.IsWin11_24H2OrHigher))
            {
                return DirectPrinterQueueStatus.NotSupported;
            }
            
            // A SecureDirect queue that is not installed is unavailable on Arm64 or when Windows
            // protected print is on.
            if (queue.QueueType == DirectPrinterQueueType.SecureDirect && arm64OrWppOn)
            {
                return DirectPrinterQueueStatus.NotSupported;
            }
            
            return DirectPrinterQueueStatus.Available;
        }

        public DirectPrinter[] ListDirectPrintQueues(string username, string domain)
        {
            Logger.Log("[JobMetaDataService.ListDirectPrintQueues] " + username + "@" + domain);
            // Reads the same cache as QueryDirectPrintQueues. No caller validation is done here.
            return _directPrintersCachedGetter.Get(() => _queueManager.ListInstalledQueues()).ToArray();
        }

        public DirectPrinterResponse CreateDirectPrintQueue(string username, string domain, DirectPrinter printer)
        {
            Logger.Log("[JobMetaDataService.CreateDirectPrintQueue] " + username + "@" + domain + " creating " + (printer.Name ?? printer.IpAddress));
            _remoteUserValidator.Validate(username, domain);
            // CreatedByUser is set on the caller's object before branching, so both creation paths
            // keep the flag.
            printer.CreatedByUser = true;

            if (printer.IsWfh)
            {
                return CreateWfhDirectPrintQueue(printer);
            }

            // Non-WFH queues need either a name or a queue name.
            if (string.IsNullOrEmpty(printer.Name) && string.IsNullOrEmpty(printer.QueueName))
            {
                throw new InvalidOperationException("queue name is missing");
            }

            // For example, domain "CORP" and user "ann" give "CORP\ann". An empty domain gives
            // "\ann", which Trim reduces to "ann".
            var userAccountName = string.Join("\\", domain, username).Trim('\\');
            // Creation runs as a background operation whose status is discarded, so the returned
            // printer does not confirm that the queue exists yet.
            CreateDirectQueueAsync(printer, userAccountName);
            return new DirectPrinterResponse { DirectPrinter = printer };
        }

        public string GetUserPolicyInformation(string requestXml)
        {
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(GetUserPolicyInformation)}]");
            return _policyPrint.GetUserPolicyInformation(requestXml);
        }

        /// <summary>
        /// Builds the WFH printer record. Missing name, host or description fall back to the IP
        /// address or "WFH Device", and the printer's reported info string, when present, becomes
        /// both queue and display name.
        /// </summary>
        private static DirectPrinter PopulateWfhPrinterFields(DirectPrinterDto printer, IppJobReleaser.PrinterAttributes attributes)
        {
            return new DirectPrinter()
            {
                Name = printer.Name ?? printer.IpAddress,
                HostName = printer.HostName ?? printer.IpAddress,
                Uri = printer.Uri,
                Description = printer.Description ?? "WFH Device",
                MakeAndModel = printer.MakeAndModel,
                IpAddress = printer.IpAddress,
                QueueName = attributes.Info ?? printer.IpAddress,
                DisplayName = attributes.Info ?? printer.IpAddress,
                IsWfh = true,
            };
        }

        private DirectPrinterResponse CreateWfhDirectPrintQueue(DirectPrinter printer)
        {
            Logger.Log("[JobMetaDataService.CreateWfhDirectPrintQueue] creating " + (printer.Name ?? printer.IpAddress));
            // The printer is queried directly over IPP at its IP address before any queue is
            // created.
            var releaser = new IppJobReleaser(printer.IpAddress);
            var attributes = releaser.QueryPrinterAttributes();
            printer = PopulateWfhPrinterFields(printer, attributes);

            var wfhSupportedFormats = new[] { "application/pdf", "image/urf", "PCL" };
            // A format counts as supported when any reported format contains it as a substring.
            // For example, "application/pdf; version=1.7" matches "application/pdf". The result
            // keeps the PDF, URF, PCL order.
            var supportedFormats = wfhSupportedFormats.Where(knownFormat => attributes?.DocumentSupportedFormats?.Any(x => x.Contains(knownFormat)) == true).ToArray();
            // A printer with none of the three formats is rejected, and the formats it did report
            // are logged.
            if (supportedFormats.Length == 0)
            {
                var formats = string.Join(",", attributes?.DocumentSupportedFormats ?? Array.Empty<string>());
                Logger.Log($"[JobMetaDataService.CreateWfhDirectPrintQueue] Not supported printer document formats:'{formats}'");
                throw new NotSupportedException("Printer support for PDF/URF/PCL format not detected.");
            }

            // A false result means a queue with this name already exists, which is reported as an
            // error code rather than an exception.
            if (!ServiceLocator.Printers.CreateWfhDirectPrintQueue(printer, supportedFormats))
            {
                return new DirectPrinterResponse
                {
                    ErrorCode = "AlreadyExists",
                    ErrorMessage = $"Printer '{printer.QueueName}' already exists."
                };
            }

            return new DirectPrinterResponse { DirectPrinter = printer };
        }

        public ResponseBase DeleteDirectPrintQueue(string username, string domain, string queueName)
        {
            Logger.Log("[JobMetaDataService.DeleteDirectPrintQueue] " + username + "@" + domain + " deleting queue " + queueName);
            _remoteUserValidator.Validate(username, domain);
            // Deletion is done by queue name only, and the response carries no error details.
            ServiceLocator.Printers.DeleteDirectPrintQueue(queueName);
            return new ResponseBase();
        }

        public ListRegionsResponse ListRegions()
        {
            Logger.Log("[JobMetaDataService.ListRegions] Listing regions");
            return new ListRegionsResponse
            {
                CurrentRegion = ServiceLocator.Services.CurrentRegion(),
                Regions = ServiceLocator.Services.ListRegions(),
            };
        }

        public ResponseBase SwitchRegion(string region)
        {
            Logger.Log("[JobMetaDataService.SwitchRegion] Switching region to " + region);
            // The region is passed through as given, and an empty response is returned.
            ServiceLocator.Services.SwitchRegion(region);
            return new ResponseBase();
        }

        public GetDataPrivacyRegionsResponse GetDataPrivacyRegions(bool refresh)
        {
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(GetDataPrivacyRegions)}]");
            // Refresh runs before the reads, so the regions returned reflect the refreshed data.
            if (refresh)
            {
                _dataPrivacyManager.Refresh();
            }
            return new GetDataPrivacyRegionsResponse { Regions = _dataPrivacyManager.GetRegions(), DeploymentDefaultRegion = _dataPrivacyManager.GetDeploymentDefaultRegion() };
        }

        public UserDataPrivacyRegion GetUserDataPrivacyRegion(string username, string domain)
        {
            var user = _userFactory.UserFrom(username, domain);
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(GetUserDataPrivacyRegion)}] User {user}");
            var result = _dataPrivacyManager.GetUserDataPrivacyRegion(user);

            // A result with an empty region code is shown as "*", keeping its fallback code. A
            // null result, or one with a region code, is returned unchanged.
            return result != null && string.IsNullOrEmpty(result.RegionCode)
                ? new UserDataPrivacyRegion
                {
                    RegionCode = "*",
                    FallbackRegionCode = result.FallbackRegionCode
                }
                : result;
        }

        public void SetUserPrivacyRegion(string username, string domain, UserDataPrivacyRegion region)
        {
            if (region == null)
            {
                // A null region is rejected before the user is built. Empty codes inside the
                // region are passed through.
                throw new ArgumentException("region cannot be null");
            }

            var user = _userFactory.UserFrom(username, domain);
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(SetUserPrivacyRegion)}] User {user}, Region={region.RegionCode ?? "null"}, Fallback={region.FallbackRegionCode ?? "null"}");
            _dataPrivacyManager.SetUserDataPrivacyRegion(user, region);
        }

        public DataProtectionSettings GetUserDataProtectionSettings(string username, string domain)
        {
            var user = _userFactory.UserFrom(username, domain);
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(GetUserDataProtectionSettings)}] User {user}");
            return _dataPrivacyManager.GetUserDataProtectionSettings(user);
        }

        public DelegatePrintUser FindDelegateUser(string username, string domain, string search)
        {
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(FindDelegateUser)}]");
            _remoteUserValidator.Validate(username, domain);
            var user = UserFactory.UserFrom(username, domain);
            return _delegatePrintManager.FindUser(search, user);
        }

        public AutoDelegate GetUserAutoDelegateSettings(string username, string domain)
        {
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(GetUserAutoDelegateSettings)}]");
            _remoteUserValidator.Validate(username, domain);
            // Offline, null is returned instead of asking the delegate print manager.
            if (_offlineModeDetector.InOfflineMode)
            {
                Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(GetUserAutoDelegateSettings)}] return null due to offline mode detected.");
                return null;
            }
            var user = UserFactory.UserFrom(username, domain);
            return _delegatePrintManager.GetUserAutoDelegate(user);
        }

        public void SetUserAutoDelegateSettings(string username, string domain, AutoDelegate delegatePrintSettings)
        {
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(SetUserAutoDelegateSettings)}]");
            _remoteUserValidator.Validate(username, domain);
            var user = UserFactory.UserFrom(username, domain);
            _delegatePrintManager.SetUserAutoDelegate(user, delegatePrintSettings);
        }

        public void DelegateJobToUsers(string username, string domain, string jobId, DelegatePrintUser[] delegatePrintUsers)
        {
            Logger.Log($"[{nameof(JobMetaDataService)}.SetJobDelegatePrint]");
            _remoteUserValidator.Validate(username, domain);
            var user = UserFactory.UserFrom(username, domain);
            // The job ID must be a valid GUID string, otherwise the Guid constructor throws before
            // any delegation is made.
            _delegatePrintManager.SetJobDelegatedUsers(user, new Guid(jobId), delegatePrintUsers);
        }

        public OperationStatus GetOperationStatus(string domain, string username, Guid operationId)
        {
            Logger.LogVerbose($"[{nameof(JobMetaDataService)}.{nameof(GetOperationStatus)}] {username}@{domain} {operationId}");
            // The username and domain are only logged. The operation is looked up by ID alone.
            return _operationManager.QueryOperation(operationId);
        }

        public OperationStatus CancelOperation(string domain, string username, Guid operationId)
        {
            Logger.LogVerbose($"[{nameof(JobMetaDataService)}.{nameof(CancelOperation)}] {username}@{domain} {operationId}");
            return _operationManager.CancelOperation(operationId);
        }

        public DriverInfoForLocalUi[] ListPrintDrivers()
        {
            // The passed driver token is validated before anything is listed. Failures surface as
            // UnauthorizedAccessException.
            ValidateCloudPrintDriversToken();

            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(ListPrintDrivers)}] ");
            // Cloud drivers are placed before local ones. When entries share the same Name-Version
            // key, GroupBy keeps the first occurrence, so the cloud entry wins. For example, a
            // cloud "X-1.0" and a local "X-1.0" return only the cloud one.
            return _queueManager.DriverManager.ListCloudDriverInfo()
                .Select(x => x.ToDriverInfoForLocalUi(true))
                .Concat(_queueManager.DriverManager.ListLocalDriverInfo()
                .Select(x => x.ToDriverInfoForLocalUi(false)))
                .GroupBy(x => x.Name + "-" + x.Version)
                .Select(x => x.First())
                .ToArray();
        }

        public OperationStatus EquipPrintDriver(string username, string domain, string driverId, string profileId, string networkAddress)
        {
            ValidateCloudPrintDriversToken();

            return _operationManager.StartOperation(context =>
                {
                    var userAccountName = string.Join("\\", domain, username).Trim('\\');
                    // The temporary queue is created inside the operation, and the operation
                    // context is passed along.
                    var tempQueueName = _queueManager.CreateTempQueue(driverId, profileId, networkAddress, userAccountName, context);

                    // The queue name is recorded in the operation's properties before the null
                    // check, so a failed creation still stores a TempQueueName entry, with a null
                    // value, before the operation fails.
                    context.CustomProperties.Add("TempQueueName", tempQueueName);

                    if (tempQueueName == null)
                    {
                        throw new OperationManager.OperationException("Create temp queue failed");
                    }
                });
        }

        public OperationStatus UploadPrintDriver(string username, string domain, string driverId, string configurationId, string profileName)
        {
            ValidateCloudPrintDriversToken();

            // The token is decrypted here, outside the operation, so the background work uses the
            // plaintext value captured at call time.
            string cloudPrinterDriverToken = DecryptPassedToken();
            return _operationManager.StartOperation(context =>
                {
                    var userAccountName = string.Join("\\", domain, username).Trim('\\');
                    _queueManager.UploadTempQueue(driverId, configurationId, profileName, cloudPrinterDriverToken, userAccountName, context);
                });
        }

        public void RefreshService(string domain, string username)
        {
            Logger.Log($"[{nameof(JobMetaDataService)}.{nameof(RefreshService)}] {username}@{domain}");
            _remoteUserValidator.Validate(username, domain);
            // The location data is refreshed only after the caller passes validation.
            _locationManager.Refresh();
        }

        public LocationInfoForLocalUi CurrentLocation(string domain, string username)
        {
            Logger.LogVerbose($"[{nameof(JobMetaDataService)}.{nameof(CurrentLocation)}] {username}@{domain}");
            // A null location is shown as auto-detected. The cache timeout comes from
            // LocationManager.
            var currentLocation = _locationManager.GetLocation(LocationManager.LocationDataCacheTimeoutForServices) ?? new LocationInfo { AutoDetect = true };
            var result = new LocationInfoForLocalUi
            {
                AutoDetect = currentLocation.AutoDetect,
                Id = currentLocation.Id,
                IsDefault = currentLocation.IsDefault,
                MatchedRules = new[]
                {
                    new MatchedRuleForLocalUi{ Name="IpRange", Value = string.Join(",", currentLocation.MatchedRules?.IpRanges ?? Enumerable.Empty<string>())},
                    new MatchedRuleForLocalUi{ Name="Ssid", Value = string.Join(",", currentLocation.MatchedRules?.WiFiSsids ?? Enumerable.Empty<string>())},
                    new MatchedRuleForLocalUi{ Name="Gateway", Value = string.Join(",", currentLocation.MatchedRules?.NetworkGateways ?? Enumerable.Empty<string>())},
                }
            };
            return result;
        }

        public bool SetManualLocation(string domain, string username, LocationInfoForLocalUi location)
        {
            Logger.LogVerbose($"[{nameof(JobMetaDataService)}.{nameof(SetManualLocation)}] {username}@{domain}");
            _remoteUserValidator.Validate(username, domain);
            return _locationManager.SetLocation(location);
        }

        public LocationForLocalUi[] ListLocations(string domain, string username)
        {
            Logger.LogVerbose($"[{nameof(JobMetaDataService)}.{nameof(ListLocations)}] {username}@{domain}");
            var result = _locationManager.ListLocationsForUi();
            // A null list is passed through as null. Otherwise each location, and its children
            // recursively, is mapped into the UI shape.
            return result is null ? null : result.Select(FromLocation).ToArray();
        }

        public Evritro.Mps.SecurePullPrint.Interfaces.Location[] GetLocations()
        {
            Logger.LogVerbose($"[{nameof(JobMetaDataService)}.{nameof(GetLocations)}]");
            var result = _locationManager.ListLocationsForUi();
            return result;
        }

        private static LocationForLocalUi FromLocation(Evritro.Mps.SecurePullPrint.Interfaces.Location location)
        {
            // A null location or null children stay null instead of becoming empty.
            return location is null ? null : new LocationForLocalUi
            {
                Id = location.Id,
                Label = location.Name,
                Children = location.Children?.Select(FromLocation).ToArray(),
            };
        }

        /// <summary>
        /// Start creating a direct print queue in the background. 
        /// </summary>
        /// <param name="directPrinter">Printer</param>
        /// <param name="userAccountName">userAccountName to used for testing the new queue</param>
        private OperationStatus CreateDirectQueueAsync(DirectPrinter directPrinter, string userAccountName)
        {
            // The operation manager runs queue creation as a tracked operation, and its status is
            // the return value.
            return _operationManager.StartOperation(context =>
                {
                    _queueManager.TryCreateQueue(directPrinter, userAccountName, context);
                }
            );
        }

        public void ClientHeartbeat_Transporter()
        {
            // Heartbeats are not accepted through this service and always throw.
            throw new NotSupportedException();
        }

        public void ReportUiTelemetryEvent(string eventPropertyName)
        {
            // Each UI event is reported with a count of 1.
            _telemetry.ReportUiTelemetryEvent(eventPropertyName, 1);
        }

        private void ValidateCloudPrintDriversToken()
        {
            // The token is decrypted first, so a missing or undecryptable token fails before any
            // cached or cloud check.
            var token = DecryptPassedToken();

            _cachedCloudPrintDriversTokenValidator.Validate(token, () =>
            {
                try
                {
                    // A rejection from the cloud is turned into UnauthorizedAccessException that
                    // includes the server's user message. Other exception types pass through
                    // unchanged.
                    _cloudApiGateway.ValidateCloudPrintDriversToken(token);
                }
                catch (MpsWebException e)
                {
                    throw new UnauthorizedAccessException("Invalid token " + e.Error.UserMessage);
                }
            });
        }

        /// <summary>
        /// Takes the token passed with the request as base64, RSA-decrypts it with this service's
        /// identity and decodes it as UTF-8. Every failure, including an empty result, surfaces as
        /// UnauthorizedAccessException.
        /// </summary>
        private string DecryptPassedToken()
        {
            try
            {
                var encryptedBytes = Convert.FromBase64String(_remoteUserValidator.GetPassedToken());
                var token = Encoding.UTF8.GetString(_sppIdentity.RsaDecrypt(encryptedBytes));
                if (string.IsNullOrEmpty(token))
                {
                    throw new UnauthorizedAccessException("Invalid token - decrypted token is null or empty");
                }
                return token;
            }
            catch (Exception e)
            {
                throw new UnauthorizedAccessException("Invalid token - " + e.Message);
            }
        }

        public void ReportTelemetryEvent(TelemetryEvent telemetryEvent)
        {
            Logger.LogVerbose($"[{nameof(JobMetaDataService)}.{nameof(ReportTelemetryEvent)}] {telemetryEvent}");
            _telemetry.ReportEvent(telemetryEvent);
        }


        public BillingAccountsResponseForLocalUi GetBillingAccounts(string username, string domain)
        {
            Logger.Log($"[JobMetaDataService.GetBillingAccounts] {username}@{domain}");
            _remoteUserValidator.Validate(username, domain);
            var user = _userFactory.UserFrom(username, domain, _userIdentityManager);
            // The accounts call is awaited by blocking, so this request thread waits for the
            // billing manager.
            var response = _billingAccountManager.GetUserAccountsAsync(user).Result;

            var userPortalUrl = _settingsManager.LastKnownGood.UserPortalUrl;
            var result = new BillingAccountsResponseForLocalUi
            {
                ActiveAccountId = response.ActiveAccountId,
                EffectiveBalance = response.EffectiveBalance,
                Accounts = response.Accounts,
                UserPortalUrl = userPortalUrl,
                UserPortalUrlChangeActiveAccount = UrlTryAddSuffix(userPortalUrl, "/jobs/list?fromScout=true"),
            };
            return result;
        }

        /// <summary>
        /// For acquiring session login.
        /// </summary>
        string IAuthenticationProvider.GetAuthenticateHeaderValue(Uri requestUri)
        {
            // The WWW-Authenticate value comes from the session principal helper, and the request
            // URI is not used.
            return SppSessionPrincipal.GetAuthenticateHeaderValue();
        }

        /// <summary>
        /// For validating session login from the Authorization header.
        /// </summary>
        IPrincipal IAuthenticationProvider.Authenticate(Uri requestUri, NameValueCollection headers)
        {
            // Only the Authorization header is inspected, so the session principal helper decides
            // which principal, if any, is returned.
            return SppSessionPrincipal.GetPrincipal(headers["Authorization"]);
        }

        /// <summary>
        /// Appends the suffix only to a plain URL. A null or empty URL is returned as is, and a URL
        /// containing '?' or '#' is left unchanged. For example, a portal URL ending in "/p"
        /// becomes ".../p/jobs/list?fromScout=true".
        /// </summary>
        private static string UrlTryAddSuffix(string url, string suffix)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            const string urlCharsToCheck = "?#";
            if (url.Any(c => urlCharsToCheck.Contains(c)))
            {
                return url;
            }

            return $"{url}{suffix}";
        }

        internal static IppMessage TryUnpackIppMessage(string base64)
        {
            try
            {
                // Both invalid base64 and bytes that do not parse as an IPP message are logged and
                // return null instead of throwing.
                var rawBytes = Convert.FromBase64String(base64);
                return new IppMessage(rawBytes, 0, rawBytes.Length);
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"[{nameof(JobMetaDataService)}.{nameof(TryUnpackIppMessage)}]");
            }
            return null;
        }

        #endregion
    }
}
