/*
 * Declares the cloud endpoints as methods that ChannelProxy turns into HTTP calls, with each
 * WebInvoke giving the verb and a URI template relative to the channel's base URI. Arguments whose
 * names match template variables are bound into the path or query by name, so parameter order does
 * not matter. The one other argument becomes the body: a Stream is sent raw, anything else as
 * JSON. The return type decides how the answer is read: void drops it, Stream hands back the open
 * response body, and any other type is parsed from JSON.
 */
using System;
using System.IO;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Localization;
using ElteLix.SecurePullPrint.Service.Contracts;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service.Communication
{
    /// <summary>
    /// The print cloud's REST API (base Settings.PrintScoutServerUrl) as CloudApiGateway calls it.
    /// User access tokens travel in the accessToken query value; the machine is known from the
    /// channel's authorization.
    /// </summary>
    [ServiceContract]
    public interface ISecurePrintCloudService
    {
        /// <summary>
        /// There is no body; the answer is parsed as JSON into a string, and an empty answer gives
        /// null.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "ping")]
        string Ping();

        /// <summary>
        /// job goes as the JSON body and accessToken into the query; the returned Job is parsed
        /// from the answer.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "jobs?accessToken={accessToken}")]
        Job AddJob(Job job, string accessToken);

        /// <summary>
        /// Both Guids go into the path in hyphenated form, and status is the JSON body.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jobreleases/{jobReleaseId}/jobs/{jobId}")]
        void UpdateJobRelease(Guid jobReleaseId, Guid jobId, JobReleaseStatusUpdate status);

        /// <summary>
        /// The single string is not a template variable, so it is posted as a quoted JSON string.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "mobile/registrationcode")]
        MobileRegistrationCodeResponse GetMobileRegistrationCode(string encryptedTokenDetails);

        [WebInvoke(Method = "POST", UriTemplate = "users/{userHash}/associate")]
        AccessTokenResponse AssociateUser(string userHash, UserClaims claims);

        /// <summary>
        /// The explicit machineId argument replaces the identity's machine id in this URI; devices
        /// is sent as a JSON array body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "machines/{machineId}/discoveries/{discoveryTicket}/devices")]
        void PostDevices(string machineId, Guid discoveryTicket, Device[] devices);

        /// <summary>
        /// request is the JSON body, and the answer is parsed into ReportAgentResponse.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "agents/report")]
        ReportAgentResponse ReportAgent(ReportAgentRequest request);

        [WebInvoke(Method = "PUT", UriTemplate = "tasks/{taskId}/status")]
        void UpdateTaskStatus(Guid taskId, TaskStatusRequest request);

        /// <summary>
        /// creationTime goes into the query unchanged, exactly as the caller formatted it; data is
        /// streamed raw as application/octet-stream.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "jobs/{jobId}/data?creationTime={creationTime}&accessToken={accessToken}")]
        void PostJobData(Guid jobId, string creationTime, string accessToken, Stream data);

        /// <summary>
        /// Returns the open response stream; disposing it releases the response.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "jobs/{jobId}/data")]
        Stream GetJobData(Guid jobId);

        /// <summary>
        /// The answer is parsed from JSON; if it carries the settings header, a
        /// ChannelOperationContext opened around the call exposes it as SettingsLastModified.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "settings")]
        CustomerSettings GetCustomerSettings();

        /// <summary>
        /// Null when nothing changed since lastModified.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "localization")]
        LocalizationResourceSet GetLocalizationResourceSet(DateTimeOffset? lastModified);

        /// <summary>
        /// pulse is the JSON body, and nothing is read from the answer.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "jobreleases/pulse")]
        void PostJobReleasePulse(JobReleasePulse pulse);

        /// <summary>
        /// userId goes into the path, registrationCode into the query, and claims is the JSON body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "users/{userId}/cards?registrationCode={registrationCode}")]
        void RegisterUserCard(string userId, string registrationCode, UserClaims claims);

        /// <summary>
        /// Answers 304 when existingVersion is current.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "templates?version={existingVersion}&overwrite={overwriteExisting}")]
        Stream GetPrintTemplates(string existingVersion, bool overwriteExisting);

        /// <summary>
        /// An empty answer gives null rather than an empty array.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "users/{userId}/jobs?accessToken={accessToken}")]
        Job[] GetUserJobs(string userId, string accessToken);

        /// <summary>
        /// Both ids are bound into the path, and there is no body.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "users/{userId}/jobs/{jobId}")]
        void DeleteUserJobs(string userId, Guid jobId);

        [WebInvoke(Method = "POST", UriTemplate = "users/{userId}/releaseactivities")]
        void PostUserReleaseActivity(string userId, ReleaseActivity releaseActivity);

        [WebInvoke(Method = "GET", UriTemplate = "users/{userId}/releasetargets")]
        ReleaseTarget[] DownloadUserReleaseTargets(string userId);

        /// <summary>
        /// All three arguments are template variables, so the POST goes without a body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "users/{userHash}/email?address={emailAddress}&action={registrationActionType}")]
        void RegisterUserEmail(string userHash, string emailAddress, string registrationActionType);

        /// <summary>
        /// claims is the body; the other three arguments go into the path and query.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "users/{userHash}/email/verify?address={emailAddress}&code={verificationCode}")]
        AccessTokenResponse VerifyUserEmail(string userHash, string emailAddress, string verificationCode, UserClaims claims);

        [WebInvoke(Method = "POST", UriTemplate = "users/pin")]
        void RegisterUserPIN(SetUserPinRequest request);

        [WebInvoke(Method = "POST", UriTemplate = "users/update")]
        void UsersUpdate(Evritro.Mps.PrintScoutSrApi.UserUpdateRequest request);

        /// <summary>
        /// EmailStatusEnum is a value type, so an empty answer yields its zero value rather than
        /// null.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "emails/status?email={email}")]
        EmailStatusEnum EmailStatus(string email);

        /// <summary>
        /// lastModified is a string sent as given; formatting it is left to the caller.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "themes/{themeName}?lastModified={lastModified}")]
        Theme DownloadTheme(string themeName, string lastModified);

        /// <summary>
        /// The refresh token travels in the body as a JSON string, not in the URI.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "token/ipp")]
        AccessTokenResponse IppAccessToken(string refreshToken);

        [WebInvoke(Method = "POST", UriTemplate = "login/email")]
        AccessTokenResponse EmailLogin(SppCredentials credentials);

        /// <summary>
        /// user is posted as JSON, and the answer comes back as a raw stream that is not parsed.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "policy/user")]
        Stream GetUserPolicyInformation(PolicyPrintUser user);

        [WebInvoke(Method = "POST", UriTemplate = "policy/usergroups")]
        void UploadPolicyPrintUserGroups(PolicyPrintUser[] users);

        [WebInvoke(Method = "GET", UriTemplate = "user/dataprivacyregion?accessToken={accessToken}")]
        UserDataPrivacyRegion GetUserDataPrivacyRegion(string accessToken);

        /// <summary>
        /// region is the JSON body, and the token stays in the query.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "user/dataprivacyregion?accessToken={accessToken}")]
        void SetUserDataPrivacyRegion(UserDataPrivacyRegion region, string accessToken);

        [WebInvoke(Method = "GET", UriTemplate = "dataprivacyregions")]
        DataPrivacyRegionForScout[] GetDataPrivacyRegions();

        [WebInvoke(Method = "GET", UriTemplate = "delegates?term={term}&accessToken={accessToken}")]
        DelegatePrintUser[] FindDelegateUser(string term, string accessToken);

        [WebInvoke(Method = "GET", UriTemplate = "user/autodelegate?accessToken={accessToken}")]
        AutoDelegate GetUserAutoDelegate(string accessToken);

        [WebInvoke(Method = "PUT", UriTemplate = "user/autodelegate?accessToken={accessToken}")]
        void SetUserAutoDelegate(AutoDelegate autoDelegate, string accessToken);

        [WebInvoke(Method = "GET", UriTemplate = "user/email?accessToken={accessToken}")]
        string GetUserEmail(string accessToken);

        /// <summary>
        /// email is sent as a JSON string body while accessToken goes into the query.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "user/email?accessToken={accessToken}")]
        void SetUserEmail(string email, string accessToken);

        /// <summary>
        /// The parameter order differs from the template, but binding is by name, so request is
        /// still taken as the body.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "users/{userId}/jobdelegates?accessToken={accessToken}")]
        void BatchSetJobDelegates(SetJobDelegatesRequest request, string userId, string accessToken);

        [WebInvoke(Method = "POST", UriTemplate = "users/{userId}/jobdelegates?accessToken={accessToken}")]
        GetJobDelegatesResponse BatchGetJobDelegates(GetJobDelegatesRequest request, string userId, string accessToken);

        /// <summary>
        /// The boolean becomes lowercase true or false in the query.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "drivers?includeV4={includeV4Drivers}")]
        DriverInfo[] ListDriverInfo(bool includeV4Drivers);

        [WebInvoke(Method = "GET", UriTemplate = "drivers/{driverId}/package")]
        Stream DownloadDriver(Guid driverId);

        [WebInvoke(Method = "GET", UriTemplate = "drivers/{driverId}/configurations/{configurationId}")]
        Stream DownloadDriverConfiguration(Guid driverId, Guid configurationId);

        /// <summary>
        /// The path Guid plus seven query values, with stream sent as the raw body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "drivers/{driverId}/package?name={name}&version={version}&manufacturer={manufacturer}&description={description}&checksum={checksum}&token={cloudPrintDriversToken}&type={type}")]
        void UploadDriver(Guid driverId, string name, string version, string manufacturer, string description, string checksum, string cloudPrintDriversToken, string type, Stream stream);

        /// <summary>
        /// Two path Guids and four query values, with the configuration stream as the raw body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "drivers/{driverId}/configurations/{configurationId}?name={name}&description={description}&checksum={checksum}&token={cloudPrintDriversToken}")]
        void UploadDriverConfiguration(Guid driverId, Guid configurationId, string name, string description, string checksum, string cloudPrintDriversToken, Stream stream);

        /// <summary>
        /// The token is posted as a JSON string body.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "drivers/token")]
        void ValidateCloudPrintDriversToken(string cloudPrintDriversToken);

        [WebInvoke(Method = "POST", UriTemplate = "directqueues?accessToken={accessToken}")]
        QueryDirectPrinterQueuesResponse QueryDirectPrintQueues(QueryDirectPrinterQueuesRequest request, string accessToken);

        /// <summary>
        /// Answers 304 when the If-Modified-Since sent is current.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "locations")]
        ListLocationsResponse ListLocations();

        /// <summary>
        /// No conditional header is added by itself; an open context with IfModifiedSince set adds
        /// one, as it does for any call.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "locations/configurations")]
        LocationConfigurations GetLocationConfigurations();

        [WebInvoke(Method = "POST", UriTemplate = "telemetry")]
        void ReportTelemetryEvent(TelemetryEventDto eventDto);

        [WebInvoke(Method = "GET", UriTemplate = "users/{userId}/accounts?accessToken={accessToken}")]
        GetUserAccountsResponse GetUserAccounts(string userId, string accessToken);

        /// <summary>
        /// accountId is bound into the path in hyphenated form.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "accounts/{accountId}")]
        Account GetAccount(Guid accountId);

        /// <summary>
        /// request is the body and accessToken the query value; the answer is parsed into a
        /// JobRelease.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "jobreleases?accessToken={accessToken}")]
        JobRelease InitiateJobRelease(JobReleaseRequest request, string accessToken);

        [WebInvoke(Method = "GET", UriTemplate = "jobreleases/{jobReleaseId}")]
        JobRelease GetJobRelease(Guid jobReleaseId);
    }
}
