/*
 * Declares the local HTTP service contract, bound through WebHostSlim attributes, that covers
 * queue setup, user registration and login, jobs, direct queues, privacy regions, delegate
 * printing, telemetry and notifications. Each member maps one HTTP method to one URI template, and
 * brace-named path segments and query values match parameter names. Many routes carry
 * AllowAnonymous = true, while several user-scoped routes under Users, Jobs and DelegatePrint do
 * not. The file also defines the status, prerequisite-check and operation-status enums.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.WebHostSlim;
using Notification = ElteLix.SecurePullPrint.Core.Notification;
using UserInfo = ElteLix.SecurePullPrint.Core.Common.UserInfo;
using DataProtectionSettings = Evritro.Mps.SecurePullPrint.Interfaces.DataProtectionSettings;
using UserDataPrivacyRegion = Evritro.Mps.SecurePullPrint.Interfaces.UserDataPrivacyRegion;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Besides its own routes, the contract inherits every member of IOperationSupport and
    /// IDirectQueueOperations, so an implementation must provide those as well.
    /// </summary>
    [ServiceContract]
    public interface ISecurePrintLocalService : IOperationSupport, IDirectQueueOperations
    {
        [WebInvoke(Method = "GET", UriTemplate = "LocalServiceState", AllowAnonymous = true)]
        LocalServiceState GetLocalServiceState();

        [WebInvoke(Method = "GET", UriTemplate = "IsPrintQueueInstalled", AllowAnonymous = true)]
        bool IsPrintQueueInstalled();

        [WebInvoke(Method = "GET", UriTemplate = "GetSecurePrintQueueInfo", AllowAnonymous = true)]
        PrintQueueInfo GetSecurePrintQueueInfo();

        /// <summary>
        /// The user's SID arrives as a query value; the result is Ok or one of the two error cases
        /// in PrerequisiteCheckResult below.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "CheckPreconditions?userSid={userSid}",
            AllowAnonymous = true)]
        PrerequisiteCheckResult CheckPreconditions(string userSid);


        /// <summary>
        /// POST with no parameters: the call itself is the whole request.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "InstallPrintQueue", AllowAnonymous = true)]
        void InstallPrintQueue();

        [WebInvoke(Method = "GET", UriTemplate = "FeatureFlags", AllowAnonymous = true)]
        FeatureFlagsForLocalUi GetFeatureFlags();

        [WebInvoke(Method = "GET", UriTemplate = "Ping", AllowAnonymous = true)]
        string Ping();

        /// <summary>
        /// The template lists domain before username while the parameter list puts username first;
        /// the same pattern repeats on every Users, Jobs, Notifications and DelegatePrint route.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "AccessToken/{domain}/{username}")]
        string GetAccessTokenQrString(string username, string domain);

        [WebInvoke(Method = "GET", UriTemplate = "JobCount", AllowAnonymous = true)]
        int GetJobCount();

        /// <summary>
        /// maximum comes from the query string; the default of 0 applies only when C# code calls
        /// the method and leaves it out.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "Notifications/{domain}/{username}?maximum={maximum}")]
        Notification[] GetNotifications(string username, string domain, int maximum = 0);

        [WebInvoke(Method = "GET", UriTemplate = "CustomerSettings", AllowAnonymous = true)]
        ElteLix.SecurePullPrint.Core.CustomerSettings GetCustomerSettings();

        [WebInvoke(Method = "GET", UriTemplate = "SecureReleaseSettings", AllowAnonymous = true)]
        ElteLix.SecurePullPrint.Core.SecureReleaseSettings GetSecureReleaseSettings();

        [WebInvoke(Method = "GET", UriTemplate = "OpenIdSettings", AllowAnonymous = true)]
        OpenIdSettings GetOpenIdSettings();

        /// <summary>
        /// The timestamp stays a string and is not parsed in the contract. Unlike GetNotifications
        /// on the same path, this route carries AllowAnonymous.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "Notifications/{domain}/{username}?utctime={utcTime}", AllowAnonymous = true)]
        void AcknowledgeNotification(string username, string domain, string utcTime);

        [WebInvoke(Method = "POST", UriTemplate = "AssociateUser", AllowAnonymous = true)]
        void AssociateUser(LocalUserAssociation userAssociation);

        [WebInvoke(Method = "POST", UriTemplate = "RegisterUserCard", AllowAnonymous = true)]
        RegisterUserCardResponse RegisterUserCard(RegisterUserCardRequest request);

        /// <summary>
        /// Returns a string and carries AllowAnonymous, unlike the other user-scoped POSTs that
        /// follow it.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "RegisterUser/{domain}/{username}", AllowAnonymous = true)]
        string RegisterUser(string username, string domain);

        [WebInvoke(Method = "GET", UriTemplate = "Jobs/{domain}/{username}")]
        JobForLocalUi[] GetJobs(string username, string domain);

        /// <summary>
        /// jobId is a string taken from the path, not a number.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "Jobs/{domain}/{username}/{jobId}")]
        void DeleteJob(string username, string domain, string jobId);

        /// <summary>
        /// The template ends in a trailing slash, unlike the sibling Verify route.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "Users/{domain}/{username}/Email/Register/")]
        RegisterUserEmailResponse RegisterUserEmail(string username, string domain, UserEmailRegistrationRequest request);

        /// <summary>
        /// loginData arrives as a plain string and the result is only a bool.
        /// </summary>
        [WebInvoke(Method = "Post", UriTemplate = "Users/{domain}/{username}/OpenIdLogin")]
        bool OpenIdLogin(string username, string domain, string loginData);

        [WebInvoke(Method = "POST", UriTemplate = "Users/{domain}/{username}/Email/Verify")]
        VerifyUserEmailResponse VerifyUserEmail(string username, string domain, VerifyUserEmailRequest request);

        /// <summary>
        /// Returns nothing; the PIN travels inside the request object.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "Users/{domain}/{username}/Pin")]
        void SetUserPin(string username, string domain, RegisterUserPinRequest request);

        /// <summary>
        /// The email address is a path segment here, not a body field.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/{email}/EmailStatus")]
        EmailStatusEnum EmailStatus(string username, string domain, string email);

        /// <summary>
        /// fromServer is read from the query string; its default of false applies to direct C#
        /// callers.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}?fromServer={fromServer}")]
        UserInfo GetUserInfo(string username, string domain, bool fromServer = false);

        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/UserUPN")]
        string GetUserUPN(string username, string domain);

        [WebInvoke(Method = "POST", UriTemplate = "Users/{domain}/{username}/EmailLogin")]
        UserInfo EmailLogin(string username, string domain, LoginRequest loginInfo);

        /// <summary>
        /// createNew defaults to false for direct callers.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/OpenIdPin?createNew={createNew}")]
        PinCodeResponseForLocalUi OpenIdGetPin(string username, string domain, bool createNew = false);

        /// <summary>
        /// Looks up a queue by its operating-system queue name from the query string.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "PrintQueueInfo?osQueueName={osQueueName}", AllowAnonymous = true)]
        PrintQueueInfo GetPrintQueueInfo(string osQueueName);

        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/OpenIdLoginEmail", AllowAnonymous = true)]
        string OpenIdGetLoginEmail(string username, string domain);

        /// <summary>
        /// maximum defaults to 3 here, unlike GetNotifications where it defaults to 0.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/ReleaseTargets?maximum={maximum}")]
        Evritro.Mps.SecurePullPrint.Interfaces.ReleaseTarget[] GetUserReleaseTargets(string username, string domain, int maximum = 3);

        [WebInvoke(Method = "POST", UriTemplate = "Users/{domain}/{username}/DirectReleaseJobs")]
        void DirectReleaseJobs(string username, string domain, DirectReleaseJobsRequest directReleaseJobsRequest);

        /// <summary>
        /// Paged query: page defaults to 0 and pageSize to 30, so the first call returns the first
        /// page of up to 30; locationId and keyword default to null.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/DirectQueues/Query?locationId={locationId}&keyword={keyword}&page={page}&pageSize={pageSize}")]
        QueryDirectPrinterQueuesForUIResponse QueryDirectPrintQueues(string username, string domain, string locationId = null, string keyword=null, int page = 0, int pageSize=30);

        /// <summary>
        /// Listing on this path carries AllowAnonymous, while creating and deleting on the same
        /// path do not.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/DirectQueues", AllowAnonymous = true)]
        DirectPrinter[] ListDirectPrintQueues(string username, string domain);

        [WebInvoke(Method = "POST", UriTemplate = "Users/{domain}/{username}/DirectQueues")]
        DirectPrinterResponse CreateDirectPrintQueue(string username, string domain, DirectPrinter printer);

        /// <summary>
        /// The queue to delete is named in the query string rather than in the path.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "Users/{domain}/{username}/DirectQueues?osQueueName={osQueueName}")]
        ResponseBase DeleteDirectPrintQueue(string username, string domain, string osQueueName);

        [WebInvoke(Method = "GET", UriTemplate = "Registration/Regions", AllowAnonymous = true)]
        ListRegionsResponse ListRegions();

        /// <summary>
        /// region has no placeholder in the template, so it is not read from the URI.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "Registration/SwitchRegion", AllowAnonymous = true)]
        ResponseBase SwitchRegion(string region);

        /// <summary>
        /// Both the request and the reply are XML carried as raw strings.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "GetUserPolicyInformation", AllowAnonymous = true)]
        string GetUserPolicyInformation(string requestXml);

        /// <summary>
        /// Reading the privacy region and protection settings carries AllowAnonymous; setting the
        /// region does not.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/DataPrivacyRegion", AllowAnonymous = true)]
        UserDataPrivacyRegion GetUserDataPrivacyRegion(string username, string domain);

        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/DataProtectionSettings", AllowAnonymous = true)]
        DataProtectionSettings GetUserDataProtectionSettings(string username, string domain);

        [WebInvoke(Method = "POST", UriTemplate = "Users/{domain}/{username}/DataPrivacyRegion")]
        void SetUserPrivacyRegion(string username, string domain, UserDataPrivacyRegion region);

        /// <summary>
        /// refresh is a query flag with no default value.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "DataPrivacyRegions?refresh={refresh}", AllowAnonymous = true)]
        GetDataPrivacyRegionsResponse GetDataPrivacyRegions(bool refresh);

        /// <summary>
        /// term is the search text, and the result is a single DelegatePrintUser rather than a
        /// list.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "DelegatePrint/{domain}/{username}/Search?term={term}")]
        DelegatePrintUser FindDelegateUser(string username, string domain, string term);

        [WebInvoke(Method = "GET", UriTemplate = "DelegatePrint/{domain}/{username}/AutoDelegate")]
        AutoDelegate GetUserAutoDelegateSettings(string username, string domain);

        [WebInvoke(Method = "POST", UriTemplate = "DelegatePrint/{domain}/{username}/AutoDelegate")]
        void SetUserAutoDelegateSettings(string username, string domain, AutoDelegate delegatePrintSettings);

        /// <summary>
        /// jobId comes from the path and the target users from the body as an array.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "DelegatePrint/{domain}/{username}/Jobs/{jobId}")]
        void DelegateJobToUsers(string username, string domain, string jobId, DelegatePrintUser[] delegatePrintUsers);

        /// <summary>
        /// Unlike ReportUiTelemetryEvent, this takes a full event object and carries
        /// AllowAnonymous.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "Telemetry/Events", AllowAnonymous = true)]
        void ReportTelemetryEvent(ElteLix.SecurePullPrint.Core.TelemetryEvent telemetryEvent);

        [WebInvoke(Method = "GET", UriTemplate = "Users/{domain}/{username}/BillingAccounts")]
        BillingAccountsResponseForLocalUi GetBillingAccounts(string username, string domain);

        /// <summary>
        /// PUT with no parameters or payload; the client kind is fixed in the route.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "ClientHeartbeat/Transporter", AllowAnonymous = true)]
        void ClientHeartbeat_Transporter();

        /// <summary>
        /// Takes only an event property name and has no AllowAnonymous flag.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "Telemetry")]
        void ReportUiTelemetryEvent(string eventPropertyName);

        [WebInvoke(Method = "POST", UriTemplate = "ScanDevices", AllowAnonymous = true)]
        void ScanDevices();

        [WebInvoke(Method = "POST", UriTemplate = "Notifications", AllowAnonymous = true)]
        void PostNotification(Notification notification);

        /// <summary>
        /// The parameter named printQrCodeRequest is typed as PushPrintRequest.
        /// </summary>
        [WebInvoke(Method = "POST", UriTemplate = "PushPrint", AllowAnonymous = true)]
        void PushPrint(ElteLix.SecurePullPrint.Core.PushPrintRequest printQrCodeRequest);

		/// <summary>
		/// Plain bool reply, reachable without AllowAnonymous restrictions on the route.
		/// </summary>
		[WebInvoke(Method = "GET", UriTemplate = "IsInOfflineMode", AllowAnonymous = true)]
        bool IsInOfflineMode();
    }

    /// <summary>
    /// Internal, so only this assembly sees it; besides Ready and NotReady it covers the
    /// installing, configuring and uninstalling steps.
    /// </summary>
    internal enum Status
    {
        Ready,
        NotReady,
        Installing,
        Configuring,
        Uninstalling,
        // the tray status StatusUpdater writes while the cloud cannot be reached
        Offline
    }

    /// <summary>
    /// Result of CheckPreconditions: Ok, or which printing prerequisite is turned off.
    /// </summary>
    public enum PrerequisiteCheckResult
    {
        Ok,
        ErrorIppClientDisabled,
        ErrorHttpPrintingDisabled
    }

    /// <summary>
    /// Unknown is the zero value, so it is what an unset field of this type holds by default.
    /// </summary>
    public enum OperationStatusEnum
    {
        Unknown,
        InProgress,
        Completed,
        Cancelled,
        Failed
    }
}
