// Stand-in for the print cloud: the REST API (ISecurePrintCloudService) the service calls, and the
// drivers portal's cloud print drivers tokens. It keeps what it is sent in memory (jobs and their
// data, users, releases, drivers, devices, reports) and answers from that, or from what a fresh
// customer has (default settings a test can change).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Interfaces;
using ElteLix.SecurePullPrint.Localization;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.Communication;
using ElteLix.SecurePullPrint.Service.Contracts;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using Evritro.Mps.SecurePullPrint.Interfaces;
using Newtonsoft.Json;

namespace SecurePullPrint.Stubs.Cloud
{
    public class SecurePrintCloud : ISecurePrintCloudService, WebServiceHostSlim.IAuthenticationProvider
    {
        private readonly IdentityStandIn _identity;

        public SecurePrintCloud(IdentityStandIn identity, string customerId)
        {
            _identity = identity;
            CustomerId = customerId;
        }

        /// <summary>
        /// The customer whose machines may call; null accepts any customer.
        /// </summary>
        public string CustomerId { get; }

        /// <summary>
        /// The settings a fresh customer has; a test may change them.
        /// </summary>
        public CustomerSettings Settings { get; set; } = new CustomerSettings
        {
            FeatureFlags = new Dictionary<string, string>(),
            SecureReleaseSettings = new SecureReleaseSettings
            {
                ReleaseTypes = ReleaseType.Desktop,
                ReleaseOptions = ReleaseOptions.ReleaseAll,
                JobStorageLocations = JobStorageLocations.Cloud,
                AuthenticationProvider = AuthenticationProvider.Internal,
                JobLifetime = "P1D",
                JobReleasePulseIntervalSeconds = 30,
                MobileRegistrationQrCodeVersion = "4"
            }
        };

        public ListLocationsResponse Locations { get; set; } = new ListLocationsResponse { DateUpdated = DateTime.UtcNow.ToString("o"), Locations = new Location[0] };
        public LocationConfigurations LocationConfigurations { get; set; } = new LocationConfigurations { DateUpdated = DateTime.UtcNow.ToString("o"), Configurations = new LocationConfiguration[0] };

        public ConcurrentDictionary<Guid, Job> Jobs { get; } = new ConcurrentDictionary<Guid, Job>();
        public ConcurrentDictionary<Guid, byte[]> JobData { get; } = new ConcurrentDictionary<Guid, byte[]>();
        public ConcurrentDictionary<string, UserClaims> Users { get; } = new ConcurrentDictionary<string, UserClaims>();
        public ConcurrentDictionary<Guid, JobRelease> Releases { get; } = new ConcurrentDictionary<Guid, JobRelease>();
        public ConcurrentQueue<JobReleaseStatusUpdate> ReleaseStatusUpdates { get; } = new ConcurrentQueue<JobReleaseStatusUpdate>();
        public ConcurrentQueue<object> Reports { get; } = new ConcurrentQueue<object>();
        public ConcurrentDictionary<Guid, Device[]> Discoveries { get; } = new ConcurrentDictionary<Guid, Device[]>();
        public ConcurrentDictionary<string, List<ReleaseActivity>> ReleaseActivities { get; } = new ConcurrentDictionary<string, List<ReleaseActivity>>();
        public ConcurrentDictionary<string, object> UserValues { get; } = new ConcurrentDictionary<string, object>();
        public ConcurrentDictionary<string, byte[]> Uploads { get; } = new ConcurrentDictionary<string, byte[]>();
        public ConcurrentDictionary<Guid, DriverInfo> Drivers { get; } = new ConcurrentDictionary<Guid, DriverInfo>();

        #region IAuthenticationProvider
        public string GetAuthenticateHeaderValue(Uri requestUri) => ChannelProxy.AuthorizationScheme;

        /// <summary>
        /// Accepts "MpsAgent customerId:machineId:timestamp:signature" of its customer; the
        /// signature cannot be checked here (no public keys), only its presence.
        /// </summary>
        public IPrincipal Authenticate(Uri requestUri, NameValueCollection headers)
        {
            var value = headers["Authorization"];
            var prefix = ChannelProxy.AuthorizationScheme + " ";
            var parts = value != null && value.StartsWith(prefix) ? value.Substring(prefix.Length).Split(':') : new string[0];
            if (parts.Length < 4 || parts.Last().Length == 0 || (CustomerId != null && parts[0] != CustomerId))
                return null;

            return new GenericPrincipal(new GenericIdentity(parts[1], ChannelProxy.AuthorizationScheme), new string[0]);
        }
        #endregion

        public string Ping() => "OK";

        /// <summary>
        /// Keeps the job as the job of the user its access token belongs to (for a user signed in by
        /// OpenID, not the id hash the job carries).
        /// </summary>
        public Job AddJob(Job job, string accessToken)
        {
            (job.User ??= new User()).Id = RequireUser(accessToken);
            job.Customer = job.Customer ?? (Guid.TryParse(CustomerId, out var customer) ? customer : (Guid?)null);
            return Jobs[job.Identifier] = job;
        }

        /// <summary>
        /// Keeps the update; a Released job leaves its owner's and delegates' lists, whoever initiated
        /// the release. On a release this cloud initiated, completes the job with it (Released a success,
        /// Error and Failed an error); the release completes with its last job.
        /// </summary>
        public void UpdateJobRelease(Guid jobReleaseId, Guid jobId, JobReleaseStatusUpdate status)
        {
            ReleaseStatusUpdates.Enqueue(status);
            if (status.JobReleaseStatus == JobReleaseStatus.Released)
                DeleteUserJobs(null, jobId);
            if (!Releases.TryGetValue(jobReleaseId, out var release))
                return;

            var job = release.Jobs?.FirstOrDefault(x => x.JobId == jobId) ?? throw new ArgumentException("No job " + jobId + " in release " + jobReleaseId);
            job.Status = new JobRelease.Job.JobStatus(JobRelease.Job.JobState.Complete,
                status.JobReleaseStatus == JobReleaseStatus.Released ? JobRelease.Job.JobOutcome.Success : JobRelease.Job.JobOutcome.Error);
            job.StatusMessage = JsonConvert.DeserializeObject<JobRelease.JobReleaseStatusMessage>(JsonConvert.SerializeObject(status.LocalizedMessage));
            release.Updated = DateTime.UtcNow;
            if (release.Jobs.All(x => x.Status?.State == JobRelease.Job.JobState.Complete))
                release.Status = new JobRelease.JobReleaseStatus
                {
                    State = JobRelease.JobReleaseState.Complete,
                    Outcome = release.Jobs.All(x => x.Status.Outcome == JobRelease.Job.JobOutcome.Success) ? JobRelease.JobReleaseOutcome.Success : JobRelease.JobReleaseOutcome.Error
                };
        }

        public MobileRegistrationCodeResponse GetMobileRegistrationCode(string encryptedTokenDetails) =>
            new MobileRegistrationCodeResponse { MobileRegistrationCode = (string)UserValues.GetOrAdd("mobile:" + encryptedTokenDetails, _ => System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000000).ToString("D6")) };

        public AccessTokenResponse AssociateUser(string userHash, UserClaims claims)
        {
            Users[userHash] = claims;
            return _identity.IssueTokens(userHash, null);
        }

        public void PostDevices(string machineId, Guid discoveryTicket, Device[] devices) => Discoveries[discoveryTicket] = devices;

        public ReportAgentResponse ReportAgent(ReportAgentRequest request)
        {
            Reports.Enqueue(request);
            return new ReportAgentResponse();
        }

        public void UpdateTaskStatus(Guid taskId, TaskStatusRequest request) => Reports.Enqueue(request);

        public void PostJobData(Guid jobId, string creationTime, string accessToken, Stream data)
        {
            RequireUser(accessToken);
            using (var copy = new MemoryStream())
            {
                data.CopyTo(copy);
                JobData[jobId] = copy.ToArray();
            }
        }

        public Stream GetJobData(Guid jobId) =>
            JobData.TryGetValue(jobId, out var data) ? new MemoryStream(data) : throw new ArgumentException("No data for job " + jobId);

        public CustomerSettings GetCustomerSettings() => Settings;

        /// <summary>
        /// A fresh customer has no localized texts of its own: never anything newer.
        /// </summary>
        public LocalizationResourceSet GetLocalizationResourceSet(DateTimeOffset? lastModified) => null;

        public void PostJobReleasePulse(JobReleasePulse pulse) => Reports.Enqueue(pulse);

        public void RegisterUserCard(string userId, string registrationCode, UserClaims claims) => UserValues["card:" + userId] = registrationCode;

        public Stream GetPrintTemplates(string existingVersion, bool overwriteExisting) =>
            Uploads.TryGetValue("templates", out var data) ? new MemoryStream(data) : throw new ArgumentException("No print templates");

        /// <summary>
        /// The jobs of the user of the access token, and those delegated to that user, each a copy
        /// with its owner's display name.
        /// </summary>
        public Job[] GetUserJobs(string userId, string accessToken)
        {
            var user = RequireUser(accessToken);
            var owners = UserValues.Where(x => x.Key.StartsWith("jobdelegates:")).SelectMany(x => ((SetJobDelegatesRequest)x.Value).Delegates)
                .Where(x => x.DelegateTo?.Any(y => y.UserId == user) == true).ToDictionary(x => x.JobId, x => x.OwnerDisplayName);
            return Jobs.Values.Where(x => x.User?.Id == user)
                .Concat(Jobs.Values.Where(x => owners.ContainsKey(x.Identifier)).Select(x =>
                {
                    var job = JsonConvert.DeserializeObject<Job>(JsonConvert.SerializeObject(x));
                    job.DelegatePrint = new DelegatePrint { OwnerDisplayName = owners[x.Identifier] };
                    return job;
                })).ToArray();
        }

        public void DeleteUserJobs(string userId, Guid jobId)
        {
            Jobs.TryRemove(jobId, out _);
            JobData.TryRemove(jobId, out _);
        }

        public void PostUserReleaseActivity(string userId, ReleaseActivity releaseActivity) =>
            ReleaseActivities.GetOrAdd(userId, _ => new List<ReleaseActivity>()).Add(releaseActivity);

        /// <summary>
        /// The printers of the user's release activities, the one used last first.
        /// </summary>
        public ReleaseTarget[] DownloadUserReleaseTargets(string userId) =>
            (ReleaseActivities.TryGetValue(userId, out var activities) ? activities.ToArray() : new ReleaseActivity[0])
            .GroupBy(x => x.PrinterAddress, (address, uses) =>
            {
                var last = uses.OrderBy(x => x.UtcTime).Last();
                return new ReleaseTarget
                {
                    PrinterAddress = address, AssetId = last.PrinterAssetId, MakeAndModel = last.PrinterMakeAndModel, FriendlyName = last.PrinterFriendlyName,
                    LastDocumentName = last.LastDocumentName, LastUseUtcTime = last.UtcTime, UseCount = uses.Count()
                };
            })
            .OrderByDescending(x => x.LastUseUtcTime).ToArray();

        public void RegisterUserEmail(string userHash, string emailAddress, string registrationActionType) => UserValues["email:" + userHash] = emailAddress;

        public AccessTokenResponse VerifyUserEmail(string userHash, string emailAddress, string verificationCode, UserClaims claims)
        {
            if (!UserValues.TryGetValue("email:" + userHash, out var registered) || (string)registered != emailAddress)
                throw new ArgumentException("Email not registered");
            return _identity.IssueTokens(userHash, emailAddress);
        }

        public void RegisterUserPIN(SetUserPinRequest request) => UserValues["login:" + (_identity.EmailOf(request.AccessToken) ?? RequireUser(request.AccessToken))] = request.PinHash;

        public void UsersUpdate(Evritro.Mps.PrintScoutSrApi.UserUpdateRequest request) => UserValues["claims:" + RequireUser(request.AccessToken)] = request.Claims;

        public EmailStatusEnum EmailStatus(string email) =>
            UserValues.ContainsKey("login:" + email) ? EmailStatusEnum.HasPin
            : UserValues.Any(x => x.Key.StartsWith("email:") && (string)x.Value == email) ? EmailStatusEnum.NoPin : EmailStatusEnum.UserNotFound;

        public Theme DownloadTheme(string themeName, string lastModified) => null;

        public AccessTokenResponse IppAccessToken(string refreshToken) =>
            _identity.Refresh(refreshToken) ?? throw new InvalidOperationException("invalid_grant");

        public AccessTokenResponse EmailLogin(SppCredentials credentials) =>
            UserValues.TryGetValue("login:" + credentials.Username, out var hash) && (string)hash == credentials.CredentialsHash
                ? _identity.IssueTokens(null, credentials.Username)
                : throw new UnauthorizedAccessException("Wrong email or PIN");

        public Stream GetUserPolicyInformation(PolicyPrintUser user) => new MemoryStream(new byte[0]);

        public void UploadPolicyPrintUserGroups(PolicyPrintUser[] users) => Reports.Enqueue(users);

        public UserDataPrivacyRegion GetUserDataPrivacyRegion(string accessToken) =>
            UserValues.TryGetValue("region:" + RequireUser(accessToken), out var region) ? (UserDataPrivacyRegion)region : new UserDataPrivacyRegion();

        public void SetUserDataPrivacyRegion(UserDataPrivacyRegion region, string accessToken) => UserValues["region:" + RequireUser(accessToken)] = region;

        public DataPrivacyRegionForScout[] GetDataPrivacyRegions() => new DataPrivacyRegionForScout[0];

        /// <summary>
        /// The associated users whose network id holds the term.
        /// </summary>
        public DelegatePrintUser[] FindDelegateUser(string term, string accessToken)
        {
            RequireUser(accessToken);
            return Users.Where(x => x.Value.NetworkId?.Contains(term ?? "", StringComparison.OrdinalIgnoreCase) == true)
                .Select(x => new DelegatePrintUser { UserId = x.Key, DisplayName = x.Value.NetworkId }).ToArray();
        }

        public AutoDelegate GetUserAutoDelegate(string accessToken) =>
            UserValues.TryGetValue("autodelegate:" + RequireUser(accessToken), out var value) ? (AutoDelegate)value : null;

        public void SetUserAutoDelegate(AutoDelegate autoDelegate, string accessToken) => UserValues["autodelegate:" + RequireUser(accessToken)] = autoDelegate;

        public string GetUserEmail(string accessToken) =>
            UserValues.TryGetValue("useremail:" + RequireUser(accessToken), out var value) ? (string)value : null;

        public void SetUserEmail(string email, string accessToken) => UserValues["useremail:" + RequireUser(accessToken)] = email;

        public void BatchSetJobDelegates(SetJobDelegatesRequest request, string userId, string accessToken) =>
            UserValues.AddOrUpdate("jobdelegates:" + userId, request, (_, stored) => new SetJobDelegatesRequest
            {
                Delegates = ((SetJobDelegatesRequest)stored).Delegates.Where(x => request.Delegates.All(y => y.JobId != x.JobId)).Concat(request.Delegates).ToArray()
            });

        public GetJobDelegatesResponse BatchGetJobDelegates(GetJobDelegatesRequest request, string userId, string accessToken) => new GetJobDelegatesResponse
        {
            Delegates = UserValues.TryGetValue("jobdelegates:" + userId, out var stored)
                ? ((SetJobDelegatesRequest)stored).Delegates.Where(x => request.JobIds.Contains(x.JobId)).ToArray()
                : new JobDelegate[0]
        };

        /// <summary>
        /// The drivers uploaded here; V3 drivers only unless V4 drivers are included.
        /// </summary>
        public DriverInfo[] ListDriverInfo(bool includeV4Drivers) => Drivers.Values.Where(x => includeV4Drivers || x.Type == "V3").ToArray();

        public Stream DownloadDriver(Guid driverId) => Download("driver:" + driverId);

        public Stream DownloadDriverConfiguration(Guid driverId, Guid configurationId) => Download("configuration:" + configurationId);

        public void UploadDriver(Guid driverId, string name, string version, string manufacturer, string description, string checksum, string cloudPrintDriversToken, string type, Stream stream)
        {
            ValidateCloudPrintDriversToken(cloudPrintDriversToken);
            Upload("driver:" + driverId, stream);
            Drivers[driverId] = new DriverInfo
            {
                Id = driverId, Name = name, Version = version, Manufacturer = manufacturer, Description = description, ChecksumSHA256 = checksum, Type = type,
                Configurations = new DriverConfig[0]
            };
        }

        public void UploadDriverConfiguration(Guid driverId, Guid configurationId, string name, string description, string checksum, string cloudPrintDriversToken, Stream stream)
        {
            ValidateCloudPrintDriversToken(cloudPrintDriversToken);
            var driver = Drivers.TryGetValue(driverId, out var uploaded) ? uploaded : throw new ArgumentException("No driver " + driverId);
            Upload("configuration:" + configurationId, stream);
            driver.Configurations = driver.Configurations.Where(x => x.Id != configurationId)
                .Append(new DriverConfig { Id = configurationId, Name = name, Description = description, ChecksumSHA256 = checksum, IsCustomerSpecific = true }).ToArray();
        }

        /// <summary>
        /// The cloud print drivers tokens the drivers portal issued for this cloud.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _driversTokens = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// The drivers portal's part: a new cloud print drivers token as the portal hands it to the
        /// local UI of a machine, encrypted with the machine's RSA key (XML) and in base64.
        /// </summary>
        public string IssueCloudPrintDriversToken(string rsaKey)
        {
            var token = Guid.NewGuid().ToString("N");
            _driversTokens[token] = true;
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(rsaKey);
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(token), RSAEncryptionPadding.Pkcs1));
            }
        }

        /// <summary>
        /// Accepts the tokens the drivers portal issued; refuses others as the cloud refuses a bad token.
        /// </summary>
        public void ValidateCloudPrintDriversToken(string cloudPrintDriversToken)
        {
            if (cloudPrintDriversToken == null || !_driversTokens.ContainsKey(cloudPrintDriversToken))
                throw new MpsWebException(new MpsError { ErrorCode = "InvalidCloudPrintDriversToken", DeveloperMessage = "Invalid cloud print drivers token" });
        }

        public QueryDirectPrinterQueuesResponse QueryDirectPrintQueues(QueryDirectPrinterQueuesRequest request, string accessToken) =>
            new QueryDirectPrinterQueuesResponse { Queues = new DirectPrinterQueueDto[0] };

        public ListLocationsResponse ListLocations() => Locations;

        public LocationConfigurations GetLocationConfigurations() => LocationConfigurations;

        public void ReportTelemetryEvent(TelemetryEventDto eventDto) => Reports.Enqueue(eventDto);

        public GetUserAccountsResponse GetUserAccounts(string userId, string accessToken) => new GetUserAccountsResponse();

        public Account GetAccount(Guid accountId) => throw new ArgumentException("No account " + accountId);

        public JobRelease InitiateJobRelease(JobReleaseRequest request, string accessToken)
        {
            RequireUser(accessToken);
            var release = JsonConvert.DeserializeObject<JobRelease>(JsonConvert.SerializeObject(request)) ?? new JobRelease();
            release.Id = Guid.NewGuid();
            return Releases[release.Id] = release;
        }

        public JobRelease GetJobRelease(Guid jobReleaseId) =>
            Releases.TryGetValue(jobReleaseId, out var release) ? release : throw new ArgumentException("No release " + jobReleaseId);

        /// <summary>
        /// The user the access token belongs to; a token this cloud did not issue is refused with
        /// the error code the service reads as an invalid user token.
        /// </summary>
        private string RequireUser(string accessToken) =>
            _identity.UserIdOf(accessToken) ?? throw new MpsWebException(new MpsError { ErrorCode = "InvalidUserAccessToken", DeveloperMessage = "Invalid user access token" });

        private void Upload(string key, Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                Uploads[key] = copy.ToArray();
            }
        }

        private Stream Download(string key) => Uploads.TryGetValue(key, out var data) ? new MemoryStream(data) : throw new ArgumentException("Not uploaded: " + key);
    }
}
