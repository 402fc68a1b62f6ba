/*
 * Calls the local secure print service over REST, using relative paths under a configured base
 * address. Every public method gets a new WebClient from GetWebClient, makes one request, and
 * disposes the client. No state is held between calls. Request bodies and response values are
 * passed as JSON, except the job metadata string, which is posted unchanged. When no endpoint is
 * configured, GetWebClient throws a WebException with ConnectFailure status;
 * GetUserPolicyInformation retries on that status, and GetOpenIdLoginEmail returns null instead.
 */
using System;
using System.Net;
using System.Net.Mime;
using System.Runtime.Serialization;

using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;
using LocalUserAssociation = ElteLix.SecurePullPrint.Service.LocalUserAssociation;
using Newtonsoft.Json;
using System.Threading;
using System.Text;
using System.Threading.Tasks;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// Implementation of REST client to SecurePrintService
    /// </summary>
    public class SecurePrintServiceClient : ISecurePrintServiceClient
    {
        /// <summary>
        /// A shared instance. It is safe to share across callers only because the class has no
        /// fields; the public constructor still allows other instances.
        /// </summary>
        public static readonly SecurePrintServiceClient Instance = new SecurePrintServiceClient();
        #region SecurePrintService Methods

        public void PostJobMetaData(Guid jobId, string metaData)
        {
            Logger.Log("[SecurePrintServiceClient.PostJobMetaData] '{0}'", jobId);

            using (var webClient = GetWebClient(MediaTypeNames.Application.Octet))
            {
                // The string is posted unchanged with an octet-stream content type, and is encoded
                // as UTF-8 by the client setting.
                webClient.UploadString($"JobMetaData/{jobId}", "POST", metaData);
            }
        }

        /// <summary>
        /// The request is JSON-serialized but sent with an octet-stream content type. A null
        /// request is rejected before any client is created.
        /// </summary>
        public void PostJobRawData(Guid jobId, UpdateJobRawDataRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            Logger.Log($"[SecurePrintServiceClient.PostJobRawMetaData] '{request.DocumentName}' from '{request.Owner}'");

            using (var webClient = GetWebClient(MediaTypeNames.Application.Octet))
            {
                webClient.UploadString($"JobRawData/{jobId}", "POST", Utilities.JsonSerialize(request));
            }
        }

        public void AssociateUser(LocalUserAssociation userAssociation)
        {
            if (userAssociation == null)
            {
                throw new ArgumentNullException(nameof(userAssociation));
            }

            Logger.Log($"[SecurePrintServiceClient.AssociateUser] '{userAssociation.UserName}'");

            using (var webClient = GetWebClient())
            {
                webClient.UploadString("AssociateUser", "POST", Utilities.JsonSerialize(userAssociation));
            }

        }

        /// <summary>
        /// Returns null when Domain or Name is empty, or when no endpoint is configured. Network
        /// and parsing errors still reach the caller. For example, domain "CORP" and name "j doe"
        /// request Users/CORP/j%20doe/OpenIdLoginEmail.
        /// </summary>
        public string GetOpenIdLoginEmail(User user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            Logger.Log($"[SecurePrintServiceClient.GetOpenIdLoginEmail] '{user.Domain}\\{user.Name}'");
            if (string.IsNullOrEmpty(user.Domain) || string.IsNullOrEmpty(user.Name))
            {
                return null;
            }

            var webClient = GetWebClient(dontThrow: true);
            if (webClient == null)
            {
                Logger.Log("[SecurePrintServiceClient.GetOpenIdLoginEmail] Secure Pull Print is not enabled. Return null.");
                return null;
            }

            var apiUrl = $@"Users/{Uri.EscapeDataString(user.Domain)}/{Uri.EscapeDataString(user.Name)}/OpenIdLoginEmail";

            // A using block on the existing variable disposes the client once the download
            // finishes or throws.
            using (webClient)
            {
                // The body is a JSON string literal, so it is deserialized to remove the quotes
                // and escapes.
                var emailAddress = Utilities.JsonDeserialize<string>(webClient.DownloadString(apiUrl));
                return emailAddress;
            }
        }

        /// <summary>
        /// With the default of 3 retries, the attempts at i=3 and i=2 that fail with ConnectFailure
        /// each wait 5 seconds and try again. At i=1 the filter is false, so the exception reaches
        /// the caller. Any other exception propagates at once. Success breaks with i at least 1.
        /// </summary>
        public string GetUserPolicyInformation(string requestXml, int retries = 3)
        {
            int i;
            string response = null;
            for (i = retries; i > 0; i--)
            {
                try
                {
                    response = GetUserPolicyInformationInternal(requestXml);
                }
                catch (WebException we) when (we.Status == WebExceptionStatus.ConnectFailure && i > 1)
                {
                    Logger.Log("[SecurePrintServiceClient.GetUserPolicyInformation] Cannot connect to local SecurePrintService. Retry in 5 seconds");
                    Thread.Sleep(5000);
                    continue;
                }

                break;
            }

            // i reaches 0 or below only when retries was 0 or less, so no attempt was made.
            if (i <= 0)
            {
                throw new InvalidOperationException();
            }

            return response;
        }

        /// <summary>
        /// Serialized with Newtonsoft.Json. Any failure reaches the caller.
        /// </summary>
        public void ReportTelemetryEvent(TelemetryEvent telemetryEvent)
        {
            var relativeUrl = "Telemetry/Events";
            using (WebClient webClient = GetWebClient("application/json"))
            {
                webClient.UploadString(relativeUrl, "POST", JsonConvert.SerializeObject(telemetryEvent));
            }
        }

        private string GetUserPolicyInformationInternal(string requestXml)
        {
            Logger.Log("[SecurePrintServiceClient.GetUserPolicyInformationInternal]");

            var apiUrl = $@"GetUserPolicyInformation";

            using (WebClient webClient = GetWebClient("application/json"))
            {
                // The XML travels as a JSON string in both directions: it is serialized into the
                // body and deserialized out of the reply.
                string policyInformationXml = Utilities.JsonDeserialize<string>(webClient.UploadString(apiUrl, "POST", Utilities.JsonSerialize(requestXml)));
                return policyInformationXml;
            }
        }

        #endregion SecurePullPrint\GetUserPolicyInformation

        #region User registration

        /// <summary>
        /// Posts an empty body. The user details go only in the escaped path, and the service's
        /// reply is returned as the id.
        /// </summary>
        public string RegisterUser(User user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            Logger.Log($"[SecurePrintServiceClient.RegisterUser] '{user.Name}@{user.Domain}'");

            // Uri.EscapeDataString throws ArgumentNullException when Domain or Name is null.
            var apiEndpoint = $"RegisterUser/{Uri.EscapeDataString(user.Domain)}/{Uri.EscapeDataString(user.Name)}";
            using (var webClient = GetWebClient("application/json"))
            {
                var userId = JsonConvert.DeserializeObject<string>(webClient.UploadString(apiEndpoint, "POST", string.Empty));
                return userId;
            }
        }

        #endregion User registration

        #region Data Protection
        /// <summary>
        /// Unlike GetOpenIdLoginEmail, this does not check for empty names or a missing endpoint.
        /// Those cases reach the server or throw.
        /// </summary>
        public DataProtectionSettings GetUserDataProtectionSettings(User user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            Logger.Log($"[SecurePrintServiceClient.GetUserDataProtectionSettings] '{user.Name}@{user.Domain}'");

            var apiEndpoint = $"Users/{Uri.EscapeDataString(user.Domain)}/{Uri.EscapeDataString(user.Name)}/DataProtectionSettings";
            using (var webClient = GetWebClient("application/json"))
            {
                return Utilities.JsonDeserialize<DataProtectionSettings>(webClient.DownloadString(apiEndpoint));
            }
        }
        #endregion Data Protection

        public GetDataPrivacyRegionsResponse GetDataPrivacyRegions(bool refresh = false)
        {
            Logger.Log("[SecurePrintServiceClient.GetDataPrivacyRegions]");

            // The bool is formatted as "True" or "False", for example
            // DataPrivacyRegions?refresh=False.
            var apiEndpoint = string.Format("DataPrivacyRegions?refresh={0}", refresh);
            using (var webClient = GetWebClient("application/json"))
            {
                return Utilities.JsonDeserialize<GetDataPrivacyRegionsResponse>(webClient.DownloadString(apiEndpoint));
            }
        }

        /// <summary>
        /// Same request as GetDataPrivacyRegions. ConfigureAwait(false) keeps the continuation off
        /// the caller's synchronization context, and the client is disposed only after the download
        /// completes.
        /// </summary>
        public async Task<GetDataPrivacyRegionsResponse> GetDataPrivacyRegionsAsync(bool refresh = false)
        {
            Logger.Log("[SecurePrintServiceClient.GetDataPrivacyRegionsAsync]");

            var apiEndpoint = string.Format("DataPrivacyRegions?refresh={0}", refresh);
            using (var webClient = GetWebClient("application/json"))
            {
                var jsonString = await webClient.DownloadStringTaskAsync(apiEndpoint).ConfigureAwait(false);
                return Utilities.JsonDeserialize<GetDataPrivacyRegionsResponse>(jsonString);
            }
        }


        #region PrintQueue
        /// <summary>
        /// Return PrintQueue information 
        /// (For Secure queue, this could return extended attributes defined for the Secure Queue)
        /// </summary>
        /// <param name="osQueueName">OS PrinterQueue Name</param>
        public PrintQueueInfo GetPrintQueueInfo(string osQueueName)
        {
            // A null or empty queue name is rejected before any request is made.
            if (string.IsNullOrEmpty(osQueueName))
            {
                throw new ArgumentException(nameof(osQueueName));
            }

            Logger.Log($"[SecurePrintServiceClient.GetPrintQueueInfo] '{osQueueName}'");

            // The queue name is escaped so spaces and slashes in it stay inside the query value.
            var apiEndpoint = $@"PrintQueueInfo?osQueueName=" + Uri.EscapeDataString(osQueueName);
            using (var webClient = GetWebClient("application/json"))
            {
                return Utilities.JsonDeserialize<PrintQueueInfo>(webClient.DownloadString(apiEndpoint));
            }
        }
        #endregion PrintQueue

        /// <summary>
        /// Downloads the full location tree in one call. No null handling is applied to the
        /// deserialized array.
        /// </summary>
        public async Task<Location[]> GetLocationsAsync()
        {
            using (var webClient = GetWebClient("application/json"))
            {
                string jsonString = await webClient.DownloadStringTaskAsync("Locations").ConfigureAwait(false);
                return Utilities.JsonDeserialize<Location[]>(jsonString);
            }
        }

        #region Private methods

        /// <summary>
        /// Returns null only when dontThrow is set and no endpoint is configured. Otherwise a
        /// missing endpoint throws a WebException with ConnectFailure status, which
        /// GetUserPolicyInformation treats as retryable.
        /// </summary>
        private WebClient GetWebClient(string requestContentType = "application/json", bool dontThrow = false)
        {
            var endPoint = SecurePrintServiceConfigHelper.GetSecurePrintServiceEndPoint();
            if (string.IsNullOrEmpty(endPoint))
            {
                if (dontThrow)
                {
                    return null;
                }
                throw new WebException("Secure Pull Print Service is not running.", WebExceptionStatus.ConnectFailure);
            }

            endPoint = endPoint.TrimEnd('/', ' ') + "/";

            var client = new WebClient();
            client.BaseAddress = endPoint;
            client.Encoding = Encoding.UTF8;
            // Setting the proxy to null sends requests to the service directly, without any
            // system-configured proxy.
            client.Proxy = null;
            // A null or empty content type adds no Content-Type header.
            if (!string.IsNullOrEmpty(requestContentType))
            {
                client.Headers.Add(HttpRequestHeader.ContentType, requestContentType);
            }
            return client;
        }
        #endregion Private methods
    }

    /// <summary>
    /// Body posted by PostJobRawData. Owner, DocumentName and RawDataFilename are marked required,
    /// and IppAttributes is optional.
    /// </summary>
    [DataContract]
    public class UpdateJobRawDataRequest
    {
        public Guid Identifier { get; set; }

        [DataMember(IsRequired = true)]
        public string Owner { get; set; }

        [DataMember(IsRequired = true)]
        public string DocumentName { get; set; }

        /// <summary>
        /// Full path to the file containing unmodified raw document data
        /// </summary>
        [DataMember(IsRequired = true)]
        public string RawDataFilename { get; set; }

        /// <summary>
        /// job ipp attributes (in json encoded)
        /// </summary>
        [DataMember(IsRequired = false)]
        public string IppAttributes { get; set; }

        /// <summary>
        /// IsSecurePrint ?
        /// </summary>
        public bool IsSecurePrint { get; set; }
    }
}
