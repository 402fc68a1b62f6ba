/*
 * Releases a held print job to a network printer over IPP. It first finds a working endpoint by
 * probing candidate URLs with Get-Printer-Attributes, then picks one of the URIs the printer
 * advertises, preferring TLS. Next it sends a Validate-Job request built from the job metadata and
 * the consolidated finishing options. Finally it sends a Print-Job request that copies those same
 * attributes and appends the job data. The IPP version is settled by the first probe response and
 * stored on the instance, so GetPrinterIppUrl runs before any request is built. HTTP goes through
 * two clients that differ only in timeout: a short one for queries and validation, and a long one
 * for posts that carry job data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.IppCore;
using ElteLix.SecurePullPrint.Core;
using SecurePullPrint.JobParser;
using Logger = ElteLix.SecurePullPrint.Core.Logger;

namespace ElteLix.SecurePullPrint.JobManager
{
    /// <summary>
    /// Bound to one printer address. The IPP version negotiated by the first successful probe is
    /// kept on the instance and reused by every later request instead of being negotiated again.
    /// </summary>
    public class IppJobReleaser
    {
        /// <summary>
        /// Stays null until GetIppEndpoint gets its first response. It then holds the lower of the
        /// printer's reported version and initialVersion.
        /// </summary>
        private Version negotiatedVersion;
        private readonly string printerAddress;
        private readonly bool strictIpps;
        private readonly HttpClient httpClient;
        private readonly HttpClient httpClientLongRunning;

        /// <summary>
        /// Before negotiation this is 2.0. If the printer answers with version 1.1, every later
        /// message is built as 1.1.
        /// </summary>
        private Version ProtocolVersion => negotiatedVersion ?? initialVersion;

        public IppJobReleaser(string printerAddress, bool strictIpps = false, HttpMessageHandler httpMessageHandler = null)
        {
            // Whitespace-only addresses are rejected here as well. The exception message is only
            // the parameter name.
            if (string.IsNullOrWhiteSpace(printerAddress))
            {
                throw new ArgumentException(nameof(printerAddress));
            }
            this.printerAddress = printerAddress;
            this.strictIpps = strictIpps;
            // Both clients wrap the same handler when one is supplied. Otherwise each client
            // builds its own handler with the certificate and proxy settings from
            // CreateHttpClient.
            httpClient = CreateHttpClient(httpMessageHandler, strictIpps, defaultIppTimeout);
            httpClientLongRunning = CreateHttpClient(httpMessageHandler, strictIpps, postJobTimeout);
        }

        public void ReleaseJob(Job job, FinalFinishingOptions finalFinishing, FinishingOptions finishing)
        {
            // Resolving the URL makes network calls and throws JobReleaseException when no
            // candidate answers. It also fixes the protocol version used by the requests built
            // below.
            var printerUri = GetPrinterIppUrl();
            Logger.Log("[IppJobReleaser.ReleaseJob] Printing using ipp uri: " + printerUri);

            var jobPdl = GetJobPdl(job);
            var jobFinishing = ConsolidateFinishingOption(finalFinishing, finishing);
            // ValidateJob returns the request it sent, not the printer's reply. TryPrintJob copies
            // that request's attributes into Print-Job, so a validation failure throws here and
            // the job is never sent.
            var validatedMessage = ValidateJob(job, printerUri, jobPdl, jobFinishing);
            TryPrintJob(job, validatedMessage, jobPdl, jobFinishing, printerUri);
        }
        public static string NormalizeIppUri(string uri)
        {
            var uriBuilder = new UriBuilder(uri);
            if (string.Compare(uriBuilder.Scheme, "ipps", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (uriBuilder.Port == -1)
                {
                    uriBuilder.Port = 631;
                }

                uriBuilder.Scheme = Uri.UriSchemeHttps;
            }
            else if (string.Compare(uriBuilder.Scheme, "ipp", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (uriBuilder.Port == -1)
                {
                    uriBuilder.Port = 631;
                }

                uriBuilder.Scheme = Uri.UriSchemeHttp;
            }
            return uriBuilder.ToString();
        }
        public PrinterAttributes QueryPrinterAttributes()
        {
            // query printer attributes
            var printerUri = GetPrinterIppUrl();

            var m = new IppMessage(IppOperation.GetPrinterAttributes) { Version = ProtocolVersion };
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", printerUri));
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", new[] {
                    "document-format-supported", "printer-info"
                }));

            Logger.Log("[QueryPrinterAttributes] Requesting the supported formats of the printer '" + printerUri + "'.");
            // HTTP-level failures surface as exceptions from DoPost. Only an IPP error status
            // leads to the null return below.
            var response = DoPost(m, printerUri);
            // IPP status codes at or above the client-error range count as failure. Success codes,
            // including successful-ok variants, fall below it.
            if (response.StatusCode >= IppStatusCode.ClientErrorBadRequest)
            {
                Logger.Log($"[{nameof(QueryPrinterAttributes)}] Failed to query attributes, statusCode:{response.StatusCode}.");
                return null;
            }

            // Either property is null when the printer leaves that attribute out of its reply.
            return new PrinterAttributes()
            {
                Info = response.PrinterAttributes.FirstOrDefault(a => a.Name == "printer-info")?.GetValue<string>(),
                DocumentSupportedFormats = response.PrinterAttributes.FirstOrDefault(a => a.Name == "document-format-supported")?.GetValue<string[]>()
            };
        }
        private string GetPrinterIppUrl()
        {
            // A colon marks an IPv6 literal, which must be bracketed inside a URL. When the
            // address is already an ipp or ipps URI, hostForUrl is not used.
            var hostForUrl = printerAddress.IndexOf(':') >= 0 ? $"[{printerAddress}]" : printerAddress;
            // An address given as an ipp/ipps URI (e.g. a CUPS queue) is queried as it is.
            var ippAddress =
                (Uri.TryCreate(printerAddress, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("ipp") ? new[] { printerAddress } :
                new[] { $"ipp://{hostForUrl}/", $"ipps://{hostForUrl}/", $"ipps://{hostForUrl}:443/", $"ipp://{hostForUrl}/ipp/print" })
                .Select(GetIppEndpointNoThrow)
                .FirstOrDefault(x => x != null);
            // Select is lazy, so candidates are probed one at a time in the listed order and
            // probing stops at the first non-null result. Without a port, the ipps candidate is
            // sent to 631 by NormalizeIppUri. Null means every probe failed or threw.
            if (ippAddress == null)
            {
                throw new JobReleaseException("Target printer does not support " + (strictIpps ? "ipps" : "ipp") + " printing");
            }
            return ippAddress;
        }
        /// <summary>
        /// Asks the printer for its paired lists of URI security keywords and advertised printer
        /// URIs. The pairing decides which endpoint the job is released to.
        /// </summary>
        private string GetIppEndpoint(string printerIppUrl)
        {
            var m = new IppMessage(IppOperation.GetPrinterAttributes) { Version = ProtocolVersion };
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", printerIppUrl));
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", new[] {
                "uri-security-supported", "printer-uri-supported"
            }));

            Logger.Log("[GetIppEndpoint] Requesting the 'uri-security-supported' and 'printer-uri-supported' to determine if the printer '" + printerIppUrl + "' supports IPP.");
            var r = DoPost(m, printerIppUrl);

            // Runs only on the first probe of the instance. Example: a 2.0 request is answered
            // with version 1.1 and version-not-supported, so the version drops to 1.1 and the
            // probe is resent once. Because negotiatedVersion is now set, the recursion cannot
            // repeat.
            if (negotiatedVersion == null)
            {
                // A printer reporting a version above 2.0 still gets 2.0.
                negotiatedVersion = r.Version < initialVersion ? r.Version : initialVersion;
                if (r.StatusCode == IppStatusCode.ServerErrorVersionNotSupported)
                {
                    return GetIppEndpoint(printerIppUrl);
                }
            }
            if (r.StatusCode >= IppStatusCode.ClientErrorBadRequest)
            {
                Logger.Log($"[{nameof(GetIppEndpoint)}] Failed to query attributes, statusCode:{r.StatusCode}.");
                return null;
            }

            // A missing attribute yields null here, and the check below then treats this URL as
            // unusable.
            var uriSecuritySupported = r.PrinterAttributes.FirstOrDefault(a => a.Name == "uri-security-supported")?.GetValue<UriSecuritySupportedKeyword[]>();
            var printerUriSupported = r.PrinterAttributes.FirstOrDefault(a => a.Name == "printer-uri-supported")?.GetValue<Uri[]>();

            // IPP server SHOULD return one result for each specified value of "attributes"; so the length of uriSecuritySupported and length printerUriSupported should be the same
            if (uriSecuritySupported == null || printerUriSupported == null || uriSecuritySupported.Length != printerUriSupported.Length)
            {
                Logger.Log("[GetIppEndpoint] Target printer did not return proper uri-security-supported and printer-uri-supported");
                return null;
            }

            // The two lists are paired by index, and a candidate counts as ipps when its security
            // keyword is tls. The host that was actually contacted is passed along so a similar
            // advertised host can be preferred.
            return SelectPrinterUri(printerUriSupported.Select((uri, index) => new UriCandidate(uri, uriSecuritySupported[index] == UriSecuritySupportedKeyword.Tls)), strictIpps, new Uri(printerIppUrl).DnsSafeHost);
        }
        /// <summary>
        /// In strict mode, only TLS candidates qualify, DNS names rank before IP literals, and null
        /// is returned when no TLS URI exists. In the other mode, TLS candidates come first, then
        /// the closest host by SimpleDistance. OrderBy is stable, so ties keep the printer's order.
        /// </summary>
        public static string SelectPrinterUri(IEnumerable<UriCandidate> uriCandidates, bool strictIpps, string hostInRequest)
        {
            if (strictIpps)
            {
                return uriCandidates
                    .Where((x) => x.SupportsIpps)
                    .OrderBy((x) => x.HostTypeIsDns ? 0 : 1)
                    .FirstOrDefault()?.Uri.ToString();
            }
            else
            {
                var selected = uriCandidates
                    .OrderBy((x) => x.SupportsIpps ? 0 : 1)
                    .ThenBy((x) => SimpleDistance(x.Uri.DnsSafeHost, hostInRequest))
                    .FirstOrDefault();
                if (selected?.HostTypeIsDns == false && Uri.CheckHostName(hostInRequest) == UriHostNameType.Dns)
                {
                    return new UriBuilder(selected.Uri) { Host = hostInRequest }.ToString();
                }
                else
                {
                    return selected?.Uri.ToString();
                }
            }
        }
        // simple metrics to find similar hostname in configuration.
        //   0:equal
        //   1:same prefix
        // 100:unrelated
        private static int SimpleDistance(string addressA, string addressB)
        {
            // Example: "prn01.corp" and "PRN01.corp.local" are not equal. Both are DNS names,
            // though, and their first labels match ignoring case, so the result is 1. IP literals
            // never score 1 because CheckHostName does not classify them as Dns.
            if (string.Equals(addressA, addressB, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if (Uri.CheckHostName(addressA) == UriHostNameType.Dns && Uri.CheckHostName(addressB) == UriHostNameType.Dns)
            {
                if (string.Equals(addressA.Split('.').First(), addressB.Split('.').First(), StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }
            }

            return 100;
        }

        /// <summary>
        /// Used only during discovery. Timeouts, non-200 replies and unparsable responses become
        /// null so that the next candidate URL is tried.
        /// </summary>
        private string GetIppEndpointNoThrow(string printerIppUrl)
        {
            try
            {
                return GetIppEndpoint(printerIppUrl);
            }
            catch (Exception ex)
            {
                Logger.LogError("[IppJobReleaser.GetIppsEndpointNoThrow] Exception " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the full request as a Validate-Job. Busy replies are retried, and any other error
        /// status throws before printing.
        /// </summary>
        private IppMessage ValidateJob(Job job, string printerUri, JobPdl jobPdl, FinishingOptionsEx jobFinishing)
        {
            var request = CreateIppRequest(IppOperation.ValidateJob, printerUri, job, jobPdl, jobFinishing);
            Logger.Log($"[{nameof(IppJobReleaser)}.{nameof(ValidateJob)}] Validating job {job.Identifier}. jobPdl:{jobPdl}, jobFinishing:{jobFinishing}");
            var response = RetryOnServerBusy(() =>
                {
                    // Each attempt takes the ID from a throwaway message, so a resent request
                    // carries a fresh request ID instead of repeating the last one.
                    request.RequestId = new IppMessage(request.OperationId).RequestId; // This will generate (random) ID - IPP 1.1 only
                    var response = DoPost(request, printerUri);
                    return response;
                },
                nameof(ValidateJob),
                retryCountOnServerBusy);
            Logger.Log("[IppJobReleaser.ValidateJob] Job {0} validated. Status: {1}", job.Identifier, response.StatusCode);
            return request;
        }
        private void TryPrintJob(Job job, IppMessage ippMessage, JobPdl jobPdl, FinishingOptionsEx jobFinishing, string printerUri)
        {
            // Every attempt goes through DoPrintJob, which opens the job data stream again. A
            // retry after a busy reply therefore resends the document from its start.
            RetryOnServerBusy(() =>
                {
                    Logger.Log("[IppJobReleaser.TryPrintJob] Try sending {0} ...", job.Identifier);
                    var response = DoPrintJob(job, ippMessage, jobPdl, jobFinishing, printerUri);
                    return response;
                },
                nameof(TryPrintJob),
                retryCountOnServerBusy);
            Logger.Log("[IppJobReleaser.TryPrintJob] Job {0} released.", job.Identifier);
        }
        /// <summary>
        /// Makes up to retryCount attempts, six by default, sleeping retryInterval (5 s) after each
        /// busy reply. Any status below the client-error range is success. An unsupported document
        /// format gets its own exception reason, and every other error throws at once. Exceptions
        /// thrown by the action itself are not retried.
        /// </summary>
        private IppMessage RetryOnServerBusy(Func<IppMessage> action, string actionDescription, int retryCount)
        {
            for (int i = 0; i < retryCount; i++)
            {
                var response = action();
                if (response.StatusCode < IppStatusCode.ClientErrorBadRequest)
                {
                    return response;
                }
                else if (response.StatusCode == IppStatusCode.ServerErrorBusy)
                {
                    Logger.Log("[IppJobReleaser.RetryOnServerBusy] The target printer is busy. Action:{0} Retry:{1}.", actionDescription, i);
                    System.Threading.Thread.Sleep(retryInterval);
                }
                else if (response.StatusCode == IppStatusCode.ClientErrorDocumentFormatNotSupported)
                {
                    throw new JobReleaseException($"{actionDescription} Failed. Target printer does not support requested document format", JobReleaseException.ReasonEnum.ClientErrorDocumentFormatNotSupported);
                }
                else
                {
                    throw new JobReleaseException($"{actionDescription} Failed. Target printer returned status code: {response.StatusCode}.");
                }
            }
            // Reached only when every attempt came back busy. A sleep has already followed the
            // last attempt, so the worst case adds about 30 s of waiting.
            throw new JobReleaseException($"{actionDescription} Failed. Target printer is still busy after {retryCount} retries.");
        }
        /// <summary>
        /// Operation attributes are added first, then the job's submission-time attributes, then
        /// the finishing options. AddOrUpdateAttribute lets the finishing values replace any
        /// same-named attribute taken from the job. For PCL, the finishing goes into the data
        /// stream in DoPrintJob instead.
        /// </summary>
        private IppMessage CreateIppRequest(IppOperation op, string printerUri, Job job, JobPdl jobPdl, FinishingOptionsEx jobFinishing)
        {
            var docName = job.GetDocumentName(32);
            // An empty document name is replaced with a fixed placeholder, so job-name is never
            // empty.
            if (string.IsNullOrEmpty(docName))
            {
                docName = "Unknown document name";
            }
            // PCL, XPS and unknown PDLs are all declared as application/octet-stream, leaving the
            // printer to detect the format itself.
            string mimeType = jobPdl switch
            {
                JobPdl.Urf => "image/urf",
                JobPdl.Pdf => "application/pdf",
                _ => "application/octet-stream"
            };

            IppMessage m = new IppMessage(op)
            {
                Version = ProtocolVersion
            };
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", printerUri));
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage, "requesting-user-name", "IppJobReleaser"));
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage, "job-name", docName));
            m.OperationAttributes.Add(new IppAttribute(IppAttributeTag.MimeMediaType, "document-format", mimeType));

            // append job attributes supported in Submission Time Job Attributes https://www.pwg.org/ipp/client/rfc9110.html
            // this is copied from delegated print job
            ApplySubmissionTimeJobAttributes(m, job);

            // CBAC-4704 Reflect the final finishing setting to the job data for non-PCL job also.
            if (jobPdl != JobPdl.Pcl && jobFinishing.HasValueToApply)
            {
                Logger.Log($"[{nameof(IppJobReleaser)}.{nameof(CreateIppRequest)}] Setting IPP attributes for non-PCL job with finishing: {jobFinishing}");
                // The lifted comparison is false for null, so a missing copy count or a count of
                // zero or less adds nothing.
                if (jobFinishing.Copies > 0)
                {
                    AddOrUpdateAttribute(m.JobAttributes, new IppAttribute(IppAttributeTag.Integer, "copies", jobFinishing.Copies.Value));
                }

                if (jobFinishing.DuplexMode != null)
                {
                    AddOrUpdateAttribute(m.JobAttributes, new IppAttribute(IppAttributeTag.Keyword, "sides", SidesFrom(jobFinishing.DuplexMode.Value)));
                }

                // Only true forces monochrome. False or null leaves print-color-mode as it came
                // from the job attributes.
                if (jobFinishing.Mono == true)
                {
                    AddOrUpdateAttribute(m.JobAttributes, new IppAttribute(IppAttributeTag.Keyword, "print-color-mode", PrintColorModeKeyword.Monochrome));
                }

                // Any attribute applied before an exception remains on the message. The job is
                // still released with whatever was applied.
                try
                {
                    ApplyAdditionalOptions(m, jobFinishing.AdditionalOptions);
                    ApplyAdvancedOptions(m, jobFinishing.AdvancedOptions);
                }
                catch (Exception ex)
                {
                    // If there is an exception while apply these options (e.g. option value is not support), we can't let the printing fail; so we just log the error.
                    Logger.LogError(ex, "[IppJobReleaser.CreateIppRequest] Error in applying additional/advanced options. Continue.");
                }
            }

            return m;
        }
        /// <summary>
        /// Only media-source and output-bin are recognised. Other keys are logged and skipped, and
        /// later keys with the same attribute replace earlier ones.
        /// </summary>
        internal static void ApplyAdditionalOptions(IppMessage request, IReadOnlyDictionary<string, string> additionalOptions)
        {
            if (additionalOptions == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string> item in additionalOptions)
            {
                switch (item.Key)
                {
                    case "media-source":   // Tray
                        var m = new IppAttribute(IppAttributeTag.Keyword, item.Key, item.Value);
                        // media-source is sent inside a media-col collection. Members of any
                        // existing media-col are merged in, except its old media-source. Example:
                        // {media-size, media-source=auto} plus tray option "tray-2" gives
                        // {media-source=tray-2, media-size}.
                        var mediaCol = new Collection() { m };

                        // append missing attributes from current
                        var currentMedia_Col = request.JobAttributes.FirstOrDefault(x => x.Name == "media-col");
                        var addMedia = currentMedia_Col?.GetValue<Collection>().Where(x => x.Name != "media-source");
                        if (addMedia != null)
                        {
                            mediaCol.AddRange(addMedia);
                        }

                        Logger.Log("[IppJobReleaser.ApplyAdditionalOptions] Apply media-source: " + item.Value);
                        AddOrUpdateAttribute(request.JobAttributes, new IppAttribute(IppAttributeTag.BegCollection, "media-col", mediaCol));
                        break;
                    case "output-bin":  // OutputTray
                        Logger.Log("[IppJobReleaser.ApplyAdditionalOptions] Apply output-bin: " + item.Value);
                        AddOrUpdateAttribute(request.JobAttributes, new IppAttribute(IppAttributeTag.Keyword, item.Key, item.Value));
                        break;
                    default:
                        Logger.LogError("[IppJobReleaser.ApplyAdditionalOptions] Option not yet supported - '" + item.Key + ": " + item.Value + "'");
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces the whole finishings attribute, including any copied from the job's
        /// submission-time attributes. Null or empty lists leave the message untouched.
        /// </summary>
        internal static void ApplyAdvancedOptions(IppMessage request, IReadOnlyList<string> advancedOptions)
        {
            if (advancedOptions == null || advancedOptions.Count == 0)
            {
                return;
            }
            // Values that already contain a dash are kept as given. All others go through
            // IppFormatter.CamelCaseToDashSeparated.
            var finishings = advancedOptions.Select(option => option.Contains('-') ? option : IppFormatter.CamelCaseToDashSeparated(option)).ToArray();
            Logger.Log("[IppJobReleaser.ApplyAdvancedOptions] Apply finishings: " + string.Join(", ", finishings));
            AddOrUpdateAttribute(request.JobAttributes, new IppAttribute(IppAttributeTag.Enum, "finishings", finishings));
        }

        private IppMessage DoPrintJob(Job job, IppMessage validatedMessage, JobPdl jobPdl, FinishingOptionsEx jobFinishing, string printerUri)
        {
            Logger.Log("[IppJobReleaser.DoPrintJob] Sending job {0}... jobPdl:{1}, finishing:{2}, printerUri:{3}", job.Identifier, jobPdl, jobFinishing, printerUri);
            // Create new message with same content as the request
            IppMessage m = new IppMessage(IppOperation.PrintJob)
            {
                Version = validatedMessage.Version
            };
            // Clearing first makes the operation attributes exactly the validated request's
            // entries.
            m.OperationAttributes.Clear();
            m.OperationAttributes.AddRange(validatedMessage.OperationAttributes);
            m.JobAttributes.AddRange(validatedMessage.JobAttributes);
            m.PrinterAttributes.AddRange(validatedMessage.PrinterAttributes);

            using (Stream jobDataStream = job.JobDataProvider.GetJobDataStream())
            {
                Stream postDataStream = jobDataStream;
                if (jobPdl == JobPdl.Pcl)
                {
                    if (jobFinishing.HasValueToApply)
                    {
                        Logger.Log($"[{nameof(IppJobReleaser)}.{nameof(DoPrintJob)}] " +
                            $"PCL job ({job.Identifier}): Applying modified finishing options to job data. {jobFinishing}");

                        // Maps to the integer codes that JobModifierStream takes: null stays null,
                        // Simplex is 0, ShortEdge is 2, and any other mode, such as LongEdge, is
                        // 1.
                        int? modifiedDuplexMode =
                            jobFinishing.DuplexMode == null ? null :
                            jobFinishing.DuplexMode == DuplexMode.Simplex ? 0 :
                            jobFinishing.DuplexMode == DuplexMode.ShortEdge ? 2 : 1;

                        // For PCL the finishing is rewritten into the job data rather than sent as
                        // IPP attributes, because CreateIppRequest skips those attributes for PCL.
                        postDataStream = new JobModifierStream(jobFinishing.Copies, modifiedDuplexMode, jobFinishing.Mono, jobDataStream, false);
                    }
                    else
                    {
                        Logger.Log($"[{nameof(IppJobReleaser)}.{nameof(DoPrintJob)}({job.Identifier})] " +
                            $"Non-PDF job: No modified finishing options to apply");
                    }
                }

                using (postDataStream)
                {
                    // A non-null data stream makes DoPost use the long-running client with its
                    // one-hour timeout.
                    return DoPost(m, printerUri, postDataStream);
                }
            }
        }
        /// <summary>
        /// Replaces the first entry with the same name in place, keeping its position, and appends
        /// otherwise. If the list holds duplicate names, only the first is replaced.
        /// </summary>
        static void AddOrUpdateAttribute(List<IppAttribute> attrList, IppAttribute attr)
        {
            var index = attrList.FindIndex(x => x.Name == attr.Name);
            if (index >= 0)
            {
                attrList[index] = attr;
            }
            else
            {
                attrList.Add(attr);
            }
        }
        /// <summary>
        /// job.IppAttributes holds a Base64-encoded IPP message. Only names listed in
        /// _supportedJobAttributes are copied from its job attributes, overriding same-named ones
        /// already present. A decode or parse failure skips all of them.
        /// </summary>
        private void ApplySubmissionTimeJobAttributes(IppMessage msg, Job job)
        {
            if (string.IsNullOrWhiteSpace(job.IppAttributes))
            {
                return;
            }
            IppMessage ippAttrs;
            byte[] rawBinary;
            try
            {
                rawBinary = Convert.FromBase64String(job.IppAttributes);
                ippAttrs = new IppMessage(rawBinary, 0, rawBinary.Length);
            }
            catch (Exception ex)
            {
                // missing/invalid attribute is safe to be omitted; just log error message.
                Logger.LogVerbose($"[{nameof(IppJobReleaser)}.{nameof(ApplySubmissionTimeJobAttributes)}] Omit parsing error - {ex.Message}");
                return;
            }

            foreach (var name in _supportedJobAttributes)
            {
                var attr = ippAttrs.JobAttributes.FirstOrDefault((x) => x.Name == name);
                if (attr != null)
                {
                    AddOrUpdateAttribute(msg.JobAttributes, attr);
                    Logger.LogVerbose($"[{nameof(IppJobReleaser)}.{nameof(ApplySubmissionTimeJobAttributes)}] Apply " + attr.Name);
                }
            }
        }
        /// <summary>
        /// Serializes the message, posts it, and blocks on the async calls with Result. Any HTTP
        /// status other than 200 becomes a WebException, and the reply body is parsed as an IPP
        /// message. Every exception is logged and rethrown, so callers decide whether a failure is
        /// fatal.
        /// </summary>
        private IppMessage DoPost(IppMessage msg, string uri, Stream jobDataStream = null)
        {
            try
            {
                Logger.LogVerbose("[IppJobReleaser.DoPost] Request = {0}", msg.Dump());
                IppMessage response;

                var reqMsg = BuildIppMessageRequest(msg, uri, jobDataStream);

                // non-blocking operation; when jobDataStream !=null, the latency is effectively the network latency
                var client = jobDataStream == null ? httpClient : httpClientLongRunning;
                using (var resp = client.SendAsync(reqMsg).Result)
                {
                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException($"Server returns http status {resp.StatusCode}.");
                    }
                    response = new IppMessage(resp.Content.ReadAsStreamAsync().Result);
                }

                // dontThrow keeps a failure in formatting the reply from turning a successful call
                // into an error.
                Logger.LogVerbose("[IppJobReleaser.DoPost] Response = {0}", Dump(response, dontThrow: true));
                return response;
            }
            catch (Exception ex)
            {
                Logger.Log("[IppJobReleaser.DoPost] Exception: {0}", ex.Message);
                // Not all WebExceptions are from actual HTTP responses
                // See https://msdn.microsoft.com/en-us/library/kd3cf2ex(v=vs.110).aspx
                if (ex is WebException webEx && webEx.Response is HttpWebResponse webResp)
                {
                    Logger.Log("[IppJobReleaser.DoPost] Web Exception. Status Code = '{0}'", webResp.StatusDescription);
                }
                throw;
            }
        }
        /// <summary>
        /// With dontThrow false the exception filter does not match, so a dump failure propagates.
        /// </summary>
        private static string Dump(IppMessage message, bool dontThrow)
        {
            try
            {
                return message.Dump();
            }
            catch (Exception ex) when (dontThrow)
            {
                return $"Unable to dump ipp message details - {ex.Message}. Message StatusCode:{message.StatusCode}";
            }
        }

        /// <summary>
        /// The body is the serialized IPP header followed directly by the document data when there
        /// is a stream. The ipp or ipps target is rewritten to http or https by NormalizeIppUri.
        /// </summary>
        private HttpRequestMessage BuildIppMessageRequest(IppMessage msg, string printerUri, Stream dataStream = null)
        {
            // With no data stream, the header bytes alone form the body.
            var headerData = msg.GetBytes(saveJobsToTempStorage: false);  // temp storage is only for receiving binary
            HttpContent reqCont;

            if (dataStream != null)
            {
                reqCont = new StreamContent(
                    content: new ConcatStream(
                        new MemoryStream(headerData, writable: false),
                        dataStream
                    )
                );
            }
            else
            {
                reqCont = new ByteArrayContent(headerData);
            }

            reqCont.Headers.ContentType = ippMimeType;
            return new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(NormalizeIppUri(printerUri)),
                Content = reqCont
            };
        }

        /// <summary>
        /// When a handler is supplied, certificate checks and proxy use follow that handler and
        /// these settings are not applied. Outside strict mode, the default handler accepts any
        /// server certificate.
        /// </summary>
        private static HttpClient CreateHttpClient(HttpMessageHandler httpMessageHandler, bool strictIpps, int timeoutMS) =>
            new HttpClient(httpMessageHandler ?? new HttpClientHandler
            {
                // 'ipp-everywhere' printer could supports 'ipps' with the self-sign temporary certificate
                ServerCertificateCustomValidationCallback = strictIpps ? null : (HttpRequestMessage _1, X509Certificate2 _2, X509Chain _3, System.Net.Security.SslPolicyErrors _4) => true,
                UseProxy = false
            })
            {
                Timeout = TimeSpan.FromMilliseconds(timeoutMS),
                DefaultRequestHeaders =
                    {
                        ExpectContinue = false,
                        ConnectionClose = true, // let client close conn, because printer might not want to keep-alive/pipelining
                    }
            };

        /// <summary>
        /// Any DuplexMode value outside the three listed maps to one-sided.
        /// </summary>
        private static SidesKeyword SidesFrom(DuplexMode duplexMode) => duplexMode switch
        {
            DuplexMode.Simplex => SidesKeyword.OneSided,
            DuplexMode.ShortEdge => SidesKeyword.TwoSidedShortEdge,
            DuplexMode.LongEdge => SidesKeyword.TwoSidedLongEdge,
            _ => SidesKeyword.OneSided
        };

        // PDL is embedded into 'userdata' field when the job was generated
        private static JobPdl GetJobPdl(Job job)
        {
            // A PDL value in the metadata takes precedence over job.JobPdl. Matching is by
            // substring, in the order pcl, pdf, xps, urf. Example: "application/pdf" gives Pdf,
            // and a value containing both "pcl" and "pdf" gives Pcl.
            var match = _metaDataPdlPattern.Match(job.MetaData ?? "");
            var typeStr = match.Success ? match.Groups["PDL"].Value.ToLowerInvariant() : (job.JobPdl ?? "").ToLowerInvariant();

            if (typeStr.Contains("pcl")) { return JobPdl.Pcl; }
            if (typeStr.Contains("pdf")) { return JobPdl.Pdf; }
            if (typeStr.Contains("xps")) { return JobPdl.Xps; }
            if (typeStr.Contains("urf")) { return JobPdl.Urf; }

            return JobPdl.Unknown;
        }

        private enum JobPdl { Unknown, Pcl, Pdf, Xps, Urf }

        /// <summary>
        /// When finalFinishing is present, its copies, duplex mode and mono win even if they are
        /// null, with no fallback to finishing. The two option collections do fall back when the
        /// final one is null. Example: final Copies null and finishing Copies 3 gives null. Duplex
        /// is always taken from finishing.
        /// </summary>
        private FinishingOptionsEx ConsolidateFinishingOption(FinalFinishingOptions finalFinishing, FinishingOptions finishing)
        {
            return new FinishingOptionsEx
            {
                Copies = finalFinishing != null ? finalFinishing.Copies : finishing?.Copies,
                Duplex = finishing?.Duplex,
                DuplexMode = finalFinishing != null ? finalFinishing.Duplex : finishing?.GetDuplexMode(),
                Mono = finalFinishing != null ? finalFinishing.Mono : finishing?.Mono,
                AdvancedOptions = finalFinishing?.AdvancedOptions ?? finishing?.AdvancedOptions,
                AdditionalOptions = finalFinishing?.AdditionalOptions ?? finishing?.AdditionalOptions
            };
        }

        // constants/fields ========================================

        private static readonly int defaultIppTimeout = 5 * 1000;   // more than 3 sec
        /// <summary>
        /// Short timeout for probes, attribute queries and Validate-Job; the long one below is used
        /// only for posts that carry job data.
        /// </summary>
        private static readonly int postJobTimeout = 60 * 60 * 1000;    // 1hr
        private static readonly int retryInterval = 5 * 1000;       // 5 sec
        /// <summary>
        /// With the interval above, a busy printer gets six attempts spaced 5 s apart.
        /// </summary>
        private static readonly int retryCountOnServerBusy = 6;
        /// <summary>
        /// The first probe is sent at this version, and it can only be lowered from here.
        /// </summary>
        private static readonly Version initialVersion = new Version(2, 0);
        /// <summary>
        /// The Replace turns the single quotes into double quotes. The pattern therefore matches
        /// "PDL" : "pcl" with optional whitespace around the colon and captures everything up to
        /// the next double quote.
        /// </summary>
        private static readonly Regex _metaDataPdlPattern = new Regex("'PDL'\\s*:\\s*'(?<PDL>[^']+)'".Replace('\'', '"'));
        private static readonly MediaTypeHeaderValue ippMimeType = MediaTypeHeaderValue.Parse("application/ipp");
        // supported Submission Time Job Attributes https://www.pwg.org/ipp/client/rfc9110.html
        // this is copied from the code for delegated print job
        private static readonly string[] _supportedJobAttributes =
            {
                "copies", "finishings", "media-col", "media-source", "multiple-document-handling", "page-order-received", "print-color-mode", "print-quality", "sheet-collate", "sides",
                "orientation-requested", "output-bin"
            };

        // ========================================

        public class PrinterAttributes
        {
            public string Info { get; set; }
            public string[] DocumentSupportedFormats { get; set; }
        }

        /// <summary>
        /// HasValueToApply is true when any scalar field is set, even when it is false or zero, or
        /// when either option collection is non-empty. That makes the finishing branches in
        /// CreateIppRequest and DoPrintJob run.
        /// </summary>
        private class FinishingOptionsEx : FinishingOptions
        {
            public bool HasValueToApply =>
                Copies != null ||
                Duplex != null ||
                DuplexMode != null ||
                Mono != null ||
                (AdvancedOptions?.Count ?? 0) > 0 ||
                (AdditionalOptions?.Count ?? 0) > 0;

            public override string ToString()
            {
                return $"copies:{Copies}, duplex:{DuplexMode}, mono:{Mono}" +
                    $"; AdvanceOptions:{AdvancedOptions?.Count}" +
                    $"; AdditionalOptions:{AdditionalOptions?.Count}";
            }
        }
        /// <summary>
        /// HostTypeIsDns is computed once from the URI's DNS-safe host. It is false for IPv4 and
        /// IPv6 literals, which lowers their rank in strict mode and triggers host substitution
        /// otherwise.
        /// </summary>
        public class UriCandidate
        {
            public UriCandidate(Uri uri, bool supportsIpps)
            {
                Uri = uri;
                SupportsIpps = supportsIpps;
                HostTypeIsDns = Uri.CheckHostName(uri.DnsSafeHost) == UriHostNameType.Dns;
            }
            public Uri Uri { get; }
            public bool SupportsIpps { get; }
            public bool HostTypeIsDns { get; }
        }
    }
}
