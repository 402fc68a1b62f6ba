/*
 * Contract for the calls this service makes to the cloud API: user jobs and their data streams,
 * job release and reporting, user registration and tokens, devices and agent reporting, settings,
 * localization, themes, policy-print groups, data privacy regions, delegates, drivers and their
 * configurations, direct print queues, locations, telemetry and billing accounts. Many user-scoped
 * calls take a user token string next to the user or user ID. Token errors are exposed through the
 * UserTokenError event rather than through a method's return value.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using System;
using System.IO;
using ElteLix.SecurePullPrint.Core;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.SecurePullPrint.Localization;

namespace ElteLix.SecurePullPrint.Service
{
	public interface ICloudApiGateway
	{
		event EventHandler<UserTokenErrorArgs> UserTokenError;

		Job AddUserJob(Job job, string userToken);

		Job[] GetUserJobs(User user, string userToken);

		void NotifyJobReleased(Guid jobReleaseGuid, Guid jobGuid, string printerAddress, bool jobReported);

		/// <summary>
		/// canReattempt defaults to true when a caller omits it.
		/// </summary>
		void NotifyJobFailed(Guid jobReleaseGuid, Guid jobGuid, string printerAddress, LocalizedMessage localizedErrorMessage, bool canReattempt = true);

		/// <summary>
		/// The one userHashOrToken parameter carries either value, with authType passed beside it
		/// along with the site key and password.
		/// </summary>
		string GetMobileRegistrationCode(AuthenticationType authType, string userHashOrToken, string siteKey, string sitePassword);

		void AssociateUser(AssociateUserRequest associateUserRequest, string userToken);

		/// <summary>
		/// Unlike AssociateUser, takes no user token and returns an AccessTokenResponse.
		/// </summary>
		AccessTokenResponse RegisterActiveDirectoryUser(AssociateUserRequest associateUserRequest);

		string Ping();

		void PostDevices(Guid discoveryTicket, Device[] devices);

		ReportAgentResponse ReportAgent(ReportAgentRequest reportAgentRequest);

		void UpdateTaskStatus(Guid taskId, TaskStatusRequest taskStatusRequest);

		/// <summary>
		/// Job data moves as streams: PostJobData uploads under a user token, while
		/// GetReadJobStream returns a stream from the job ID alone.
		/// </summary>
		void PostJobData(Guid jobId, Stream dataStream, string userToken);

		Stream GetReadJobStream(Guid jobId);

		CustomerSettings GetCustomerSettings();

		/// <summary>
		/// lastModified is nullable, so a caller holding no earlier resource set can pass null.
		/// </summary>
		LocalizationResourceSet GetLocalizationResourceSet(DateTimeOffset? lastModified);

		void PostJobReleasePulse(JobReleasePulse jobReleasePulse);		

		void RegisterUserCard(User user, string registrationCode, UserClaims userClaims);

		string DownloadPrintTemplates(string existingVersion);

		void DeleteUserJob(User user, Guid jobId);

		void PostUserReleaseActivity(User user, ReleaseActivity releaseActivity);

		ReleaseTarget[] DownloadUserRecentReleaseTargets(User user);

		void RegisterUserEmail(User user, string emailAddress, string registrationActionType);

		/// <summary>
		/// Returns an AccessTokenResponse, as RegisterActiveDirectoryUser, IppAccessToken and
		/// EmailLogin also do.
		/// </summary>
		AccessTokenResponse VerifyUserEmail(User user, string emailAddress, string verificationCode, UserClaims userClaims);

		void RegisterUserPIN(User user, string emailAddress, string pinCode, string token);

		EmailStatusEnum EmailStatus(string email);

		Theme DownloadTheme(string themeName, string lastModified);

		void UpdateReportingUser(string userAccessToken, string userId, string userDomain);

		AccessTokenResponse IppAccessToken(string refreshToken);

		AccessTokenResponse EmailLogin(IUser user, string email, string credentialsHash);

		Stream GetUserPolicyInformation(PolicyPrintUser user);

		void UploadPolicyPrintUserGroups(PolicyPrintUser[] users);

		UserDataPrivacyRegion GetUserDataPrivacyRegion(IUser user, string userAccessToken);

		void SetUserDataPrivacyRegion(IUser user, UserDataPrivacyRegion region, string userAccessToken);

		DataPrivacyRegionForScout[] GetDataPrivacyRegions();

		DelegatePrintUser FindDelegateUser(string term, string userAccessToken);

		AutoDelegate GetUserAutoDelegate(IUser user, string userToken);

		void SetUserAutoDelegate(IUser user, AutoDelegate autoDelegate, string userAccessToken);

		string GetUserEmail(IUser user, string userAccessToken);

		void SetUserEmail(IUser user, string email, string userAccessToken);

		void BatchSetJobDelegates(SetJobDelegatesRequest request, string userId, string userAccessToken);

		GetJobDelegatesResponse BatchGetJobDelegates(GetJobDelegatesRequest request, string userId, string userAccessToken);

		/// <summary>
		/// includeV4Drivers defaults to false when omitted.
		/// </summary>
		DriverInfo[] ListDriverInfo(bool includeV4Drivers = false);

		Stream DownloadDriver(Guid driverId);

		Stream DownloadDriverConfiguration(Guid driverId, Guid configurationId);

		/// <summary>
		/// Both driver uploads carry a checksum and a cloudPrintDriversToken, the same token that
		/// ValidateCloudPrintDriversToken checks on its own.
		/// </summary>
		void UploadDriver(Guid driverId, string name, string version, string manufacturer, string description, string checksum, string cloudPrintDriversToken, string type, Stream stream);

		void UploadDriverConfiguration(Guid driverId, Guid configurationId, string name, string description, string checksum, string cloudPrintDriversToken, Stream stream);

		void ValidateCloudPrintDriversToken(string cloudPrintDriversToken);

		/// <summary>
		/// locationId may be null, and userToken defaults to null; QueryDirectQueues has the same
		/// optional token.
		/// </summary>
		DirectPrinter[] GetPrintQueueDeployment(Guid? locationId, string userToken = null);

		QueryDirectPrinterQueuesResponse QueryDirectQueues(QueryDirectPrinterQueuesRequest request, string userToken = null);

		/// <summary>
		/// dateLastModified defaults to null here and in GetLocationConfigurations.
		/// </summary>
		ListLocationsResponse ListLocations(string dateLastModified = null);

		LocationConfigurations GetLocationConfigurations(string dateLastModified = null);

		void ReportTelemetryEvent(TelemetryEventDto eventDto);

		/// <summary>
		/// BillingAccountManager calls this with the user ID and a user JWT and caches every
		/// returned account; GetAccount below needs no token and backs its single-account lookups.
		/// </summary>
		GetUserAccountsResponse GetUserAccounts(string userId, string userToken);

		Account GetAccount(Guid accountId);

		/// <summary>
		/// Starting a release needs a user token, while GetJobRelease reads one by its ID with no
		/// token.
		/// </summary>
		JobRelease InitiateJobRelease(JobReleaseRequest request, string userToken);

		JobRelease GetJobRelease(Guid jobReleaseId);
	}
}
