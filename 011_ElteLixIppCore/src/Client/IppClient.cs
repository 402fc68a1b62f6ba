/*
 * Sends IPP requests to one printer over HTTP POST and runs a full print job through them. The
 * static Send turns an IppMessage into bytes and writes them, plus any job data, as the request
 * body, then parses the reply. The instance Send picks the plain or TLS address and a timeout,
 * raises RequestSending and ResponseReceived around the call, and runs CheckPrinter first if it
 * has not run. CheckPrinter settles ProtocolVersion and learns the addresses and formats that
 * later requests rely on. ReleaseJob chains Validate-Job, an optional idle check, Print-Job and
 * optional polling, and reports every failure as IppClientException with an error code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace ElteLix.IppCore.Client
{
    public class IppClient
    {
        /// <summary>
        /// Log writes to Trace only when the "ippcore.client" switch is enabled, and its default
        /// value "0" leaves it off.
        /// </summary>
        private static BooleanSwitch Switch = new BooleanSwitch("ippcore.client", "", "0");

        /// <summary>
        /// Raised before each request goes out, including the Get-Printer-Attributes probes in
        /// CheckPrinter. Handlers run on the calling thread, so an exception thrown by a handler
        /// stops the request from being sent.
        /// </summary>
        public event EventHandler<IppClientMessageEventArgs> RequestSending;
        /// <summary>
        /// Raised with the parsed reply before any status check, so handlers also see error
        /// responses.
        /// </summary>
        public event EventHandler<IppClientMessageEventArgs> ResponseReceived;

        /// <summary>
        /// Only stores the address; nothing goes over the network until the first Send,
        /// CheckPrinter or ReleaseJob.
        /// </summary>
        public IppClient(Uri printerUri)
        {
            if (printerUri == null)
                throw new ArgumentNullException("printerUri");
            PrinterUri = printerUri;
        }

        #region LogRedirect
        /// <summary>
        /// A static hook shared by every client. When set, it receives each log message in addition
        /// to the Trace output, and callers outside the class can only set it.
        /// </summary>
        public static Action<String> LogRedirect { private get; set; }

        private static void Log(String msg)
        {
            if(LogRedirect != null)
                LogRedirect(msg);
            Trace.WriteLineIf(Switch.Enabled, msg, "ippcore.client");
        } 
        #endregion
        
        #region props
        /// <summary>
        /// Starts as the constructor argument, but CheckPrinter may replace it with the URI the
        /// printer lists under security "none".
        /// </summary>
        public Uri PrinterUri { get; private set; }

        /// <summary>
        /// Becomes true as soon as CheckPrinter settles a version, even when the attribute query
        /// that follows fails. A second check is then never run automatically.
        /// </summary>
        public Boolean PrinterChecked
        {
            get { return ProtocolVersion != null; }
        }

        /// <summary>
        /// Set by CheckPrinter to 2.0 or 1.1 and stamped on every request built by
        /// CreateIppJobRequest.
        /// </summary>
        public Version ProtocolVersion { get; protected set; }
        /// <summary>
        /// Stays null unless the printer lists a URI with the tls security keyword. While it is
        /// null, IppsOnly makes the instance Send throw.
        /// </summary>
        public Uri SecuredPrinterUri { get; protected set; }
        /// <summary>
        /// Filled from the printer's reply in CheckPrinter, like UrfSupported below. Both stay null
        /// if the printer omits the attribute or the query returns an error status.
        /// </summary>
        public String[] DocumentFormatSupported { get; protected set; }
        public String[] UrfSupported { get; protected set; }

        /// <summary>
        /// If set to true then only ipps (tls) would be used for communication
        /// </summary>
        public Boolean IppsOnly { get; set; }
        /// <summary>
        /// If set to true and secured printer uri is avaliable then ipps (tls) would be used for communication
        /// </summary>
        public Boolean IppsPrefered { get; set; }

        /// <summary>
        /// Timeout for all queries except release job.
        /// </summary>
        public Int32 IppQueryTimeout { get; set; }
        /// <summary>
        /// Timeout for print job.
        /// </summary>
        public Int32 IppPrintJobTimeout { get; set; }

        /// <summary>
        /// WebProxy for client request, default is null which uses system default,
        /// if you want to enforce proxy usage(i.e., tool might not read global settings, like VS tools),
        /// you would need to implement own proxy
        /// </summary>
        public IWebProxy WebProxy { get; set; }
        #endregion
        
        #region Helpers
        /// <summary>
        /// Posts one IPP message and returns the parsed reply. An IPP error status comes back
        /// inside the returned message, while HTTP failures surface as WebException from
        /// GetRequestStream or GetResponse.
        /// </summary>
        public static IppMessage Send(String url, IppMessage message, Action<Stream, IppMessage> jobDataWriter = null, IWebProxy webProxy = null, Int32 timeoutInMilliseconds = 0)
        {
            if (String.IsNullOrEmpty(url))
                throw new ArgumentNullException("url");
            if (message == null)
                throw new ArgumentNullException("message");

            var webRequest = (HttpWebRequest)WebRequest.Create(IppUtilities.NormalizeIppUri(url));
            webRequest.Method = "POST";
            // application/ipp is the media type IPP uses for both request and response bodies.
            webRequest.ContentType = "application/ipp";

            // A null proxy leaves the request's default proxy in place; it does not turn proxying
            // off.
            if(webProxy != null) 
                webRequest.Proxy = webProxy;

            if (jobDataWriter != null)
            {
                // The length of the writer's output is unknown before it runs, so the body is sent
                // chunked. With stored job data, or with no job data, chunking stays off.
                webRequest.SendChunked = true;
            }

            if (timeoutInMilliseconds > 0)
            {
                webRequest.Timeout = timeoutInMilliseconds;
            }
            else
            {
                // Applies when no positive timeout is given: 15000 ms for plain queries and 600000
                // ms (10 min) when a writer streams a document. For example, IppQueryTimeout left
                // at 0 gives 15000 ms.
                webRequest.Timeout = jobDataWriter == null ? 15000 : 600000;
            }

            // The IPP header and attributes go first; document bytes must follow them in the same
            // body.
            var ippMessageBytes = message.GetBytes(false);

            //write ipp message and optional job data
            using (var writeStream = webRequest.GetRequestStream())
            {
                writeStream.Write(ippMessageBytes, 0, ippMessageBytes.Length);
                writeStream.Flush();

                // A writer takes precedence; stored job data on the message is sent only when no
                // writer is given.
                if (jobDataWriter != null)
                {
                    jobDataWriter(writeStream, message);
                }
                else if (message.JobDataStorage != null)
                {
                    using (var js = message.JobDataStorage.OpenRead())
                    {
                        js.CopyTo(writeStream);
                    }
                }
            }

            //get response
            using (var wr = webRequest.GetResponse())
            {
                using (var rs = wr.GetResponseStream())
                {
                    // The reply is parsed while the response stream is still open, and no job data
                    // storage is passed for it.
                    return new IppMessage(rs, (IJobDataStorage)null);
                }

            }

        } 
        #endregion
        
        #region Send

        /// <param name="jobDataWriter">If printing (ippop == PrintJob) and has job data, you can specify a writer here to be able to handle network issue more gracefully.
        /// If not set, the job data storage object from the request message will be used.
        /// </param>
        /// <exception cref="IppClientException">Thrown if IppsOnly is set when printer doesn't support ipps</exception>
        /// <exception cref="InvalidOperationException">Thrown if printer protocal version is not supported by this client</exception>
        public IppMessage Send(IppMessage request, Action<Stream, IppMessage> jobDataWriter = null)
        {
            // The first call on a client runs CheckPrinter. That call can throw
            // InvalidOperationException when neither version is accepted.
            if (!PrinterChecked) CheckPrinter();

            // IppsOnly needs a TLS address learned by CheckPrinter; without one, nothing is sent.
            if (IppsOnly && SecuredPrinterUri == null)
                throw new IppClientException("IppsOnly is set but printer does not support it.")
                {
                    ErrorCode = IppClientErrorCode.ServerIppsNotSupported,
                };

            // The address is chosen in order: IppsOnly uses the TLS address; otherwise
            // IppsPrefered switches to it when known; otherwise PrinterUri is used. For example,
            // IppsPrefered set with no SecuredPrinterUri sends to PrinterUri.
            var targetUri = IppsOnly ? SecuredPrinterUri : PrinterUri;
            if (IppsPrefered && SecuredPrinterUri != null)
                targetUri = SecuredPrinterUri;
            // Passing a writer marks the request as a print job, so IppPrintJobTimeout applies. A
            // timeout of 0 falls back to the static Send defaults.
            var timeout = jobDataWriter == null ? IppQueryTimeout : IppPrintJobTimeout;

            if (RequestSending != null)
                RequestSending(this, new IppClientMessageEventArgs() { Message = request });
            var response = Send(targetUri.ToString(), request, jobDataWriter, WebProxy, timeout);
            if (ResponseReceived != null)
                ResponseReceived(this, new IppClientMessageEventArgs() { Message = response });

            return response;
        }

        #endregion

        #region CheckPrinter

        /// <summary>
        /// CheckPrinter will populate the ProtocolVersion, SecuredPrinterUri and DocumentFormatSupported fields after sucessfully checking the printer,
        /// protocal version check order is 2.0 > 1.1
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown if printer doesn't support version 1.1 and 2.0</exception>
        public virtual void CheckPrinter()
        {
            // Every probe asks for all four attributes, so the reply that settles the version
            // already holds the addresses and formats read below.
            var queryAttributes = new[] { "uri-security-supported", "printer-uri-supported", "document-format-supported", "urf-supported" };
            IppMessage response = null;
            // Versions are tried newest first. The loop stops at the first reply that is not
            // server-error-version-not-supported, even an error reply, so a printer that answers
            // 2.0 with another error still fixes ProtocolVersion at 2.0.
            foreach (var version in new[]{new Version(2,0), new Version(1, 1)})
            {
                var message = new IppMessage(IppOperation.GetPrinterAttributes);
                message.Version = version;
                message.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Uri, "printer-uri", PrinterUri));
                message.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", queryAttributes));

                if (RequestSending != null)
                    RequestSending(this, new IppClientMessageEventArgs() {Message = message});

                // Probes always go to PrinterUri with the query timeout, whatever IppsOnly and
                // IppsPrefered say.
                response = Send(PrinterUri.ToString(), message, null, WebProxy, IppQueryTimeout);
                
                if (ResponseReceived != null)
                    ResponseReceived(this, new IppClientMessageEventArgs() { Message = response });

                if (response.StatusCode != IppStatusCode.ServerErrorVersionNotSupported)
                {
                    ProtocolVersion = version;
                    break;
                }
            }

            // On a first check, this is reached only when both versions were answered with
            // version-not-supported.
            if (ProtocolVersion == null)
                throw new InvalidOperationException("Target printer does not support ipp2.0 or ipp1.1");

            // After an error status the version is settled but the formats and addresses stay
            // unknown. The check is not repeated later, because PrinterChecked is already true.
            if (response.StatusCode >= IppStatusCode.ClientErrorBadRequest)
            {
                Log(String.Format("[IppClient.CheckPrinter] Failed to query printer attributes, statusCode:{0}.", response.StatusCode));
                return;
            }
            
            // The null-conditional reads leave a property null when the printer omits that
            // attribute.
            DocumentFormatSupported = response.GetPrinterAttr("document-format-supported")?.GetValue<string[]>();
            UrfSupported = response.GetPrinterAttr("urf-supported")?.GetValue<string[]>();

            if(DocumentFormatSupported == null)
                Log("[IppClient.CheckPrinter] Target printer did not respond to 'document-format-supported'");
            else
                Log("[IppClient.CheckPrinter] Target printer supports " + String.Join(",", DocumentFormatSupported));
            
            // The two lists are parallel: the security keyword at index i describes the URI at
            // index i. For example, keywords [none, tls] with URIs [U0, U1] give PrinterUri U0 and
            // SecuredPrinterUri U1.
            var uriSecuritySupported = response.GetPrinterAttr("uri-security-supported")?.GetValue<UriSecuritySupportedKeyword[]>();
            var printerUriSupported = response.GetPrinterAttr("printer-uri-supported")?.GetValue<Uri[]>();
            if ( uriSecuritySupported == null || printerUriSupported == null)
            {
                Log("[IppClient.CheckPrinter] Target printer did not return proper uri-security-supported and printer-uri-supported");
                return;
            }
            
            // Only the first URI marked none is taken, and the bounds check skips a keyword that
            // has no matching URI. Replacing PrinterUri changes the target and the printer-uri
            // attribute of every later request.
            var i = Array.IndexOf(uriSecuritySupported, UriSecuritySupportedKeyword.None);
            if (i >= 0 && i < printerUriSupported.Length)
            {
                PrinterUri = printerUriSupported[i];
                Log(String.Format("[IppClient.CheckPrinter] uriSecuritySupported None at uri: {0}", PrinterUri));
            }

            // The same lookup is repeated for the first URI marked tls.
            i = Array.IndexOf(uriSecuritySupported, UriSecuritySupportedKeyword.Tls);
            if (i >= 0 && i < printerUriSupported.Length)
            {
                SecuredPrinterUri = printerUriSupported[i];
                Log(String.Format("[IppClient.CheckPrinter] Ipps supported at uri: {0}", SecuredPrinterUri));
            }
        }

        #endregion

        #region ReleaseJob

        /// <summary>
        /// Runs the whole job: printer check, Validate-Job, optional idle check, Print-Job and an
        /// optional wait. The job must have RequestingUserName and JobDataWriter set. Any exception
        /// other than IppClientException is wrapped with code Unknown, so callers catch one
        /// exception type.
        /// </summary>
        public virtual void ReleaseJob(IppClientPrintJob job, bool waitForCompletion, TimeSpan waitTimeout = default(TimeSpan),
            Boolean skipPrinterIdleCheck = false)
        {
            if (job == null)
                throw new ArgumentException("job");
            if (String.IsNullOrEmpty(job.RequestingUserName))
                throw new ArgumentException("job.RequestingUserName must be set");
            if (job.JobDataWriter == null)
                throw new ArgumentException("job.JobDataWriter not specified.");

            if (waitForCompletion)
            {
                // The one-minute default is applied only when waiting; without waitForCompletion
                // the timeout is unused.
                if (waitTimeout == default(TimeSpan)) waitTimeout = TimeSpan.FromMinutes(1);
            }

            try
            {
                if (!PrinterChecked)
                {
                    // Any CheckPrinter failure, including the version error, is rewrapped with
                    // PrinterCheckFailed so the outer handler does not report it as Unknown.
                    try
                    {
                        CheckPrinter();
                    }
                    catch (Exception e)
                    {
                        throw new IppClientException("CheckPrinter failed", e)
                        {
                            ErrorCode = IppClientErrorCode.PrinterCheckFailed,
                        };
                    }
                }

                // Validation comes before the idle check and the data transfer, so a job the
                // printer rejects sends no document bytes.
                ValidateJob(job);

                if (!skipPrinterIdleCheck)
                {
                    CheckForPrinterIdle(job);
                }

                var printJobResponse = PrintJob(job);

                if (waitForCompletion)
                {
                    WaitForJobCompletion(job, printJobResponse, waitTimeout);
                }
            }
            catch (IppClientException)
            {
                // Rethrown unchanged so the specific ErrorCode set by the inner steps survives the
                // general handler below.
                throw;
            }
            catch (Exception e)
            {
                throw new IppClientException("Error in ReleaseJob: " + e.Message, e)
                {
                    ErrorCode = IppClientErrorCode.Unknown,
                };
            }
        }

        /// <summary>
        /// Builds a Validate-Job with the same attributes the later Print-Job gets: captured
        /// attributes are merged, and the format and name are corrected. The printer therefore
        /// judges what will really be sent. It goes out with the query timeout; a busy reply raises
        /// ServerBusy and any other error raises ValidateJobFailed.
        /// </summary>
        protected virtual void ValidateJob(IppClientPrintJob job)
        {
            Log("[IppClient.ValidateJob] Validating job...");
            var request = CreateIppJobRequest(IppOperation.ValidateJob, job.RequestingUserName);
            ReplayCapturedRequest(request, job.CapturedRequest);
            CorrectJobRequest(request, job);
            var response = Send(request);
            CheckIppResponse(response, IppClientErrorCode.ValidateJobFailed);
        }

        /// <summary>
        /// Goes on only when the printer accepts jobs and reports idle. A stopped printer gives
        /// ServerStopped; anything else, including processing or a missing state, gives ServerBusy.
        /// A missing printer-is-accepting-jobs counts as true. For example, accepting true with
        /// state Processing throws ServerBusy.
        /// </summary>
        protected virtual void CheckForPrinterIdle(IppClientPrintJob job)
        {
            Log("[IppClient.CheckForPrinterIdle] Checking printer is idle...");

            var request = CreateIppJobRequest(IppOperation.GetPrinterAttributes, job.RequestingUserName);
            request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Keyword,
                "requested-attributes",
                new[] { "printer-is-accepting-jobs", "printer-state", "printer-state-reasons" }));
            var response = Send(request);
            CheckIppResponse(response, IppClientErrorCode.Unknown);

            var acceptingJobs = response.GetPrinterAttr("printer-is-accepting-jobs")?.GetValue<Boolean>() ?? true;
            var printerState = response.GetPrinterAttr("printer-state")?.GetValue<PrinterState>();
            // printer-state-reasons is read as one string and used only in the log messages.
            var printerReasons = response.GetPrinterAttr("printer-state-reasons")?.GetValue<String>();

            if (acceptingJobs && printerState == PrinterState.Idle)
            {
                return;
            }

            if (printerState == PrinterState.Stopped)
            {
                Log(String.Format("[IppClient.WaitforPrinterIdle] Printer is stopped. Accepting jobs:{0} state:{1} reason:{2}",
                    acceptingJobs, printerState,printerReasons));
                throw new IppClientException("Printer is stopped")
                {
                    ErrorCode = IppClientErrorCode.ServerStopped,
                };
            }

            Log(String.Format("[IppClient.WaitforPrinterIdle] Printer is not ready. Accepting jobs:{0} state:{1} reason:{2}", acceptingJobs, printerState, printerReasons));
            throw new IppClientException("Printer is not ready")
            {
                ErrorCode = IppClientErrorCode.ServerBusy,
            };
        }

        /// <summary>
        /// Built the same way as ValidateJob, but the job's writer is passed. The static Send
        /// therefore streams the document after the header, chunked and with the print-job timeout.
        /// An error reply raises PrintJobFailed.
        /// </summary>
        protected virtual IppMessage PrintJob(IppClientPrintJob job)
        {
            Log("[IppClient.PrintJob] Sending job...");
            var request = CreateIppJobRequest(IppOperation.PrintJob, job.RequestingUserName);
            ReplayCapturedRequest(request, job.CapturedRequest);
            CorrectJobRequest(request, job);
            var response = Send(request, job.JobDataWriter);
            CheckIppResponse(response, IppClientErrorCode.PrintJobFailed);
            return response;
        }

        /// <summary>
        /// Polls Get-Job-Attributes every 2.5 s until job-state is Completed or waitTimeout runs
        /// out. Only Completed ends the wait early; every other state keeps polling. With the
        /// one-minute default and instant replies, that is at most 24 polls.
        /// </summary>
        protected virtual void WaitForJobCompletion(IppClientPrintJob job, IppMessage printJobResponse, TimeSpan waitTimeout)
        {
            // The job is identified by job-id when the reply has one, else by job-uri. The
            // attribute taken from the Print-Job reply is added as it is to each poll.
            var id = printJobResponse.GetJobAttr("job-id");
            var uri = printJobResponse.GetJobAttr("job-uri");

            if (id == null && uri == null)
            {
                throw new IppClientException("PrintJob did not return job-id or job-uri")
                {
                    ErrorCode = IppClientErrorCode.PrintJobFailed,
                };
            }

            Log("[IppClient.ReleaseJob] Waiting for job to complete...");
            String lastJobStateReason = null;
            var startTime = DateTime.Now;
            while (DateTime.Now - startTime < waitTimeout)
            {
                var getJobAttributes = CreateIppJobRequest(IppOperation.GetJobAttributes, job.RequestingUserName);
                if(id != null) getJobAttributes.OperationAttributes.Add(id);
                else getJobAttributes.OperationAttributes.Add(uri);
                getJobAttributes.OperationAttributes.Add(new IppAttribute(IppAttributeTag.Keyword,
                    "requested-attributes",
                    new[] { "job-impressions-completed", "job-state", "job-state-reasons" }));

                var response = Send(getJobAttributes);
                // An error or busy reply ends the wait at once with an exception; there is no
                // retry.
                CheckIppResponse(response, IppClientErrorCode.Unknown);

                var pagesCompleted = response.GetJobAttr("job-impressions-completed")?.GetValue<Int32>();
                var jobState = response.GetJobAttr("job-state")?.GetValue<JobState>();
                lastJobStateReason = response.GetJobAttr("job-state-reasons")?.GetValue<String>();

                Log(String.Format("[IppClient.ReleaseJob] Pages Completed:{0}, State:{1}, StateReason:{2}", pagesCompleted, jobState,
                    lastJobStateReason));

                if (jobState == ElteLix.IppCore.JobState.Completed)
                {
                    Log("[IppClient.ReleaseJob] Job printed.");
                    return;
                }
                Thread.Sleep(2500);
            }


            throw new IppClientException("Timed out waiting for job completion. Last JobStateReason:" + lastJobStateReason)
            {
                ErrorCode = IppClientErrorCode.TimedOutWaitForJobCompletion
            };
        }

        /// <summary>
        /// Copies a captured attribute only when the new request has none with that name, so
        /// printer-uri and requesting-user-name from CreateIppJobRequest are kept. For example,
        /// captured printer-uri and copies add only copies.
        /// </summary>
        private void ReplayCapturedRequest(IppMessage newRequest, IppMessage capturedRequest)
        {
            if (capturedRequest != null)
            {
                foreach (var attr in capturedRequest.OperationAttributes)
                {
                    if (newRequest.GetOperationAttr(attr.Name) == null)
                        newRequest.OperationAttributes.Add(attr);
                }
                foreach (var attr in capturedRequest.JobAttributes)
                {
                    if (newRequest.GetJobAttr(attr.Name) == null)
                        newRequest.JobAttributes.Add(attr);
                }
            }
        }

        /// <summary>
        /// Forces document-format to the job's value when one is set, replacing the attribute at
        /// its index or appending it. Adds job-name from JobName only when none is present, so a
        /// captured name wins.
        /// </summary>
        private void CorrectJobRequest(IppMessage request, IppClientPrintJob job)
        {
            if (!String.IsNullOrEmpty(job.DocumentFormat))
            {
                var newDocumentFormat = new IppAttribute(IppAttributeTag.MimeMediaType, "document-format", job.DocumentFormat);
                var i = request.OperationAttributes.FindIndex(x => x.Name == "document-format");
                if (i < 0)
                {
                    request.OperationAttributes.Add(newDocumentFormat);
                    Log("[IppClient.CorrectJobRequest] Add document-format Operational attribute: " + job.DocumentFormat);
                }
                else if (request.OperationAttributes[i].GetValue<String>() != job.DocumentFormat)
                {
                    var beforeValue = request.OperationAttributes[i].GetValue<String>();
                    request.OperationAttributes[i] = newDocumentFormat;
                    Log("[IppClient.CorrectJobRequest] Replace document-format attribute from '" + beforeValue + "' to '" + job.DocumentFormat + "'");
                }
            }

            if (request.GetOperationAttr("job-name") == null)
            {
                request.OperationAttributes.Add(new IppAttribute(IppAttributeTag.NameWithoutLanguage,
                "job-name", job.JobName));
                Log("[IppClient.CorrectJobRequest] Add job-name attribute");
            }
        }

        /// <summary>
        /// Busy (0x0507) is tested first so it gets ServerBusy rather than the caller's code. Any
        /// other status at or above 0x0400, client or server error, gets codeForUnclassifiedError.
        /// Successful codes 0x0000 to 0x0002 pass.
        /// </summary>
        private void CheckIppResponse(IppMessage response, IppClientErrorCode codeForUnclassifiedError)
        {
            var msg = "Ipp response gives error: " + response.StatusCode;
            if (response.StatusCode == IppStatusCode.ServerErrorBusy)
            {
                throw new IppClientException(msg)
                {
                    ErrorCode = IppClientErrorCode.ServerBusy,
                };
            }
            if (response.StatusCode >= IppStatusCode.ClientErrorBadRequest)
            {
                throw new IppClientException(msg)
                {
                    ErrorCode = codeForUnclassifiedError,
                };
            }
        }

        /// <summary>
        /// Every follow-up request carries the negotiated ProtocolVersion and the current
        /// PrinterUri, both supplied by CheckPrinter, so this must run after the printer check.
        /// </summary>
        private IppMessage CreateIppJobRequest(IppOperation op, String requestingUsername)
        {
            return new IppMessage(op)
            {
                Version = ProtocolVersion,
                OperationAttributes = {
                        new IppAttribute(IppAttributeTag.Uri, "printer-uri", PrinterUri),
                        new IppAttribute(IppAttributeTag.NameWithoutLanguage, "requesting-user-name", requestingUsername),
                       }
            };
        }

        #endregion
    }
}
