/*
 * Models one print job on an IPP printer and answers the job-level operations addressed to it. The
 * two-argument constructor takes a job ID from a process-wide counter, derives the job URI from
 * the printer's first supported URI, and fills the required attributes. Every attribute property
 * reads and writes through the inherited GetValue/SetValue pair, so values live in the base
 * object's attribute store rather than in fields of this class. HandelRequest dispatches on the
 * operation ID, changes job state or attributes, and calls back into the owning printer to release
 * the job. On success it also appends the core job identity attributes to the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.IppCore
{
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Threading;

    public class IppJobObject : IppObject
    {
        /// <summary>
        /// Owning printer, set only by the two-argument constructor; HandelRequest consults it for
        /// AirPrint support, multiple-document support and job release.
        /// </summary>
        private readonly IppPrinterObject printer;
        /// <summary>
        /// Shared by every job in the process and advanced only through Interlocked operations in
        /// GetNextRunningId.
        /// </summary>
        private static int runningNumber;

        /// <summary>
        /// IPP attribute names that Set-Job-Attributes may not change; if a request names any one
        /// of them, the whole request is rejected before any attribute is written.
        /// </summary>
        private static readonly string[] readOnlyAttributeNames =
        {
            "job-uri", "job-id", "job-printer-uri", "job-originating-user-name",
            "job-state", "job-state-reasons", "job-uuid", "job-printer-up-time",
            "time-at-creation", "time-at-processing", "time-at-completed",
            "date-time-at-creation", "date-time-at-processing", "date-time-at-completed",
            "number-of-documents"
        };

        /// <summary>
        /// Leaves the printer and JobInfo unset and assigns no attributes; only the other
        /// constructor fills them.
        /// </summary>
        public IppJobObject()
        { }

        public IppJobObject(IppPrinterObject printer, JobInfo jobInfo)
        {
            if (printer == null)
            {
                throw new ArgumentNullException("printer");
            }

            if (jobInfo == null)
            {
                throw new ArgumentNullException("jobInfo");
            }

            this.printer = printer;
            JobInfo = jobInfo;

            // First throws InvalidOperationException when the printer lists no URI, and this
            // happens before a job ID is consumed.
            var printerUri = printer.PrinterUriSupported.First();

            JobId = GetNextRunningId();
            JobUri = new Uri(printerUri, "?jobId=" + JobId);

            JobPrinterUri = printerUri;
            // Placeholders keep these two required attributes non-null when JobInfo lacks a name
            // or user.
            JobName = jobInfo.JobName ?? "(no jobname)";
            JobOriginatingUserName = jobInfo.OriginatingUsername ?? "(no username)";
            JobState = JobState.Processing;
            // A one-element array holding the enum's default value, not an empty array.
            JobStateReasons = new JobStateReasonsKeyword[1];
            TimeAtCreation = GetSecondsElapsed();
            TimeAtProcessing = null;
            TimeAtCompleted = null;
            JobPrinterUpTime = printer.PrinterUpTime;
            DateTimeAtCreation = DateTimeOffset.Now;
            AttributeCharset = "utf-8";
            AttributeNaturalLanguage = "en";
            JobUuid = new Uri("urn:uuid:" + Guid.NewGuid());
            DateTimeAtCreation = DateTimeOffset.Now;
            DateTimeAtProcessing = DateTimeOffset.Now;
        }

        /// <summary>
        /// Returns the next job ID, restarting at 1 after the counter overflows.
        /// Interlocked.Increment wraps from int.MaxValue to int.MinValue; the loop then resets the
        /// counter to 0, but only if it still holds the negative value this thread saw, and
        /// increments again. Example: a counter at int.MaxValue yields int.MinValue, the
        /// compare-exchange stores 0, and the next increment returns 1. If another thread moved the
        /// counter first, the exchange does nothing and the loop repeats while the result stays
        /// negative.
        /// </summary>
        private static int GetNextRunningId()
        {
            var initialValue = Interlocked.Increment(ref runningNumber);
            while (initialValue < 0)
            {
                Interlocked.CompareExchange(ref runningNumber, 0, initialValue);
                initialValue = Interlocked.Increment(ref runningNumber);
            }

            return initialValue;
        }

        #region Job Template Attributes

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Uri, RequiredBy = RequiredByIpp.V11)]
        public Uri JobUri
        {
            get { return GetValue<Uri>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The Range attribute states the 1..int.MaxValue span that GetNextRunningId keeps to after
        /// overflow.
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.V11)]
        [Range(1, int.MaxValue)]
        public int JobId
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Uri, RequiredBy = RequiredByIpp.V11)]
        public Uri JobPrinterUri
        {
            get { return GetValue<Uri>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.Uri)]
        public Uri JobMoreInfo
        {
            get { return GetValue<Uri>(); }
            set { SetValue(value); }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.NameWithoutLanguage, AlternativeType = IppAttributeTag.NameWithLanguage, RequiredBy = RequiredByIpp.V11)]
        public string JobName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.NameWithoutLanguage, AlternativeType = IppAttributeTag.NameWithLanguage, RequiredBy = RequiredByIpp.V11)]
        public string JobOriginatingUserName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Enum, RequiredBy = RequiredByIpp.V11, EnumType = typeof(JobState))]
        public JobState JobState
        {
            get { return GetValue<JobState>(); }
            set { SetValue(value); }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Keyword, RequiredBy = RequiredByIpp.V11, IsOneSetOf = true, EnumType = typeof(JobStateReasonsKeyword))]
        public JobStateReasonsKeyword[] JobStateReasons
        {
            get { return GetValue<JobStateReasonsKeyword[]>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage)]
        public string JobStateMessage
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage, IsOneSetOf = true)]
        public string[] JobDetailedStatusMessages
        {
            get { return GetValue<string[]>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage, IsOneSetOf = true)]
        public string[] JobDocumentAccessErrors
        {
            get { return GetValue<string[]>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, int.MaxValue)]
        public int NumberOfDocuments
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.NameWithoutLanguage, AlternativeType = IppAttributeTag.NameWithLanguage)]
        [StringLength(127)]
        public string OutputDeviceAssigned
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.V11)]
        public int TimeAtCreation
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Nullable because the constructor leaves it null; MarkJobAsProcessing and HandelRequest
        /// are the shown code that assign it.
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.V11)]
        public int? TimeAtProcessing
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The constructor leaves this null; MarkJobAsReleased is the shown code that assigns it,
        /// and the Range attribute describes values from 1 up.
        /// </summary>
        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.V11)]
        [Range(1, int.MaxValue)]
        public int? TimeAtCompleted
        {
            get { return GetValue<int?>(); }
            set { SetValue(value); }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Integer, RequiredBy = RequiredByIpp.V11)]
        public int JobPrinterUpTime
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.DateTime)]
        public DateTimeOffset DateTimeAtCreation
        {
            get { return GetValue<DateTimeOffset>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.DateTime)]
        public DateTimeOffset DateTimeAtProcessing
        {
            get { return GetValue<DateTimeOffset>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.DateTime)]
        public DateTimeOffset DateTimeAtCompleted
        {
            get { return GetValue<DateTimeOffset>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        public int NumberOfInterveningJobs
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.TextWithoutLanguage, AlternativeType = IppAttributeTag.TextWithLanguage)]
        [StringLength(127)]
        public string JobMessageFromOperator
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, int.MaxValue)]
        public int JobKOctets
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, int.MaxValue)]
        public int JobImpressions
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, int.MaxValue)]
        public int JobMediaSheets
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, int.MaxValue)]
        public int JobKOctetsProcessed
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, int.MaxValue)]
        public int JobImpressionsCompleted
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, int.MaxValue)]
        public int JobMediaSheetsCompleted
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.Charset, RequiredBy = RequiredByIpp.V11)]
        public string AttributeCharset
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        [Category("Required")]
        [IppAttribute(Type = IppAttributeTag.NaturalLanguage, RequiredBy = RequiredByIpp.V11)]
        public string AttributeNaturalLanguage
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        #endregion

        #region AirPrint Job Attributes

        [Category("AirPrint")]
        [IppAttribute(Type = IppAttributeTag.Uri, RequiredBy = RequiredByIpp.AirPrint)]
        public Uri JobUuid
        {
            get { return GetValue<Uri>(); }
            set { SetValue(value); }
        }

        #endregion

        #region Evritro

        [Category("Evritro")]
        [IppAttribute(Type = IppAttributeTag.TextWithoutLanguage)]
        public string JobMetaData
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        #endregion

        /// <summary>
        /// Returns JobName, which the constructor never leaves null.
        /// </summary>
        public override string ToString()
        {
            return JobName;
        }

        /// <summary>
        /// Does nothing for a job; state changes happen in the Mark methods and in HandelRequest.
        /// </summary>
        public override void Update()
        {
        }

        #region Properties

        /// <summary>
        /// Reflects the IppAttribute metadata on first access and caches it in the static field, so
        /// all job instances share one dictionary afterwards.
        /// </summary>
        protected override Dictionary<string, IppAttributeAttribute> ReflectedIppAttributes
        {
            get
            {
                reflectedAttributes = (reflectedAttributes ?? GetReflectedIppAttributes());

                return reflectedAttributes;
            }
        }

        [Browsable(false)]
        public int JobSize { get; private set; }

        [Bindable(false)]
        public object Tag { get; set; }

        [Category("Evritro")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public JobInfo JobInfo { get; private set; }

        /// <summary>
        /// Static cache behind ReflectedIppAttributes; null until the first read.
        /// </summary>
        private static Dictionary<string, IppAttributeAttribute> reflectedAttributes;

        #endregion

        #region Public Methods

        /// <summary>
        /// Moves the job to Processing and stamps both the seconds value from GetSecondsElapsed and
        /// the wall-clock time.
        /// </summary>
        public void MarkJobAsProcessing()
        {
            JobState = JobState.Processing;
            TimeAtProcessing = GetSecondsElapsed();
            DateTimeAtProcessing = DateTimeOffset.Now;
        }

        /// <summary>
        /// Records successful completion: state Completed, a single success reason replacing any
        /// earlier reasons, and both completion times.
        /// </summary>
        public void MarkJobAsReleased()
        {
            JobState = JobState.Completed;
            JobStateReasons = new[] { JobStateReasonsKeyword.JobCompletedSuccessfully };
            TimeAtCompleted = GetSecondsElapsed();
            DateTimeAtCompleted = DateTimeOffset.Now;
        }

        #endregion

        #region Internal Methods

        internal bool Match(int jobId, Uri jobUri)
        {
            if (JobId == jobId)
            {
                return true;
            }

            return jobId == -1 && jobUri != null &&
                   Uri.Compare(JobUri, jobUri, UriComponents.PathAndQuery, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Applies one job operation and writes the outcome into response. Failing branches set a
        /// status code and return early; succeeding branches break out of the switch and reach the
        /// trailing loop that adds the identity attributes, and no shown branch sets a status code
        /// on success.
        /// </summary>
        internal void HandelRequest(IppMessage request, IppMessage response, CallContext callContext)
        {
            // Processing times are stamped before the operation is inspected, so they change even
            // for requests that are then rejected.
            TimeAtProcessing = GetSecondsElapsed();
            DateTimeAtProcessing = DateTimeOffset.Now;
            // Chooses the attribute set Get-Job-Attributes reports: AirPrint whenever the printer
            // supports it, regardless of version; otherwise version 2.0 and later map to V20 and
            // anything older to V11.
            RequiredByIpp requiredByIpp = printer.SupportAirPrint ? RequiredByIpp.AirPrint : request.Version >= new Version(2, 0) ? RequiredByIpp.V20 : RequiredByIpp.V11;

            switch (request.OperationId)
            {
                case IppOperation.SendDocument:

                    //
                    // Cannot send documents to a job which are in a canceled, aborted or completed state.
                    // 
                    if (this.JobState == JobState.Canceled || this.JobState == JobState.Aborted || this.JobState == JobState.Completed)
                    {
                        response.StatusCode = IppStatusCode.ClientErrorNotPossible;
                        return;
                    }

                    // The "last-document" is required according to IPP/1.1 (4.3.1) and IPP/2.0 (19.3.4)
                    // The printer MUST implement it, and we therefore need it.
                    var lastDocument = request.GetOperationAttr("last-document")?.GetValue<bool>();

                    // The null-conditional access leaves lastDocument empty when the attribute is
                    // absent, which is answered as a bad request.
                    if (!lastDocument.HasValue)
                    {
                        response.StatusCode = IppStatusCode.ClientErrorBadRequest;

                        return;
                    }

                    if (lastDocument == false && request.JobDataLength == 0)
                    {
                        // According to IPP/1.1 and IPP/2.0 specification last-document must be false
                        // for Send-Job request and job-data must be > 0 in the Send-Document request. 
                        // We handle the both requests through this point, therefore both checks.
                        response.StatusCode = IppStatusCode.ClientErrorBadRequest;

                        return;
                    }

                    // Only a request carrying data counts as a document; its storage replaces the
                    // job's, while document name and format keep the first non-null values seen.
                    if (request.JobDataLength > 0)
                    {
                        NumberOfDocuments++;
                        JobInfo.JobDataStorage = request.JobDataStorage;

                        JobInfo.DocumentName   = JobInfo.DocumentName   ?? request.GetOperationAttr("document-name")  ?.GetValue<string>();
                        JobInfo.DocumentFormat = JobInfo.DocumentFormat ?? request.GetOperationAttr("document-format")?.GetValue<string>();
                    }

                    // Checked after the count rises: the second data-bearing request makes
                    // NumberOfDocuments 2 and draws this status when the printer lacks
                    // multiple-document support.
                    if (NumberOfDocuments > 1 && !printer.MultipleDocumentJobsSupported)
                    {
                        response.StatusCode = IppStatusCode.ServerErrorMultipleDocumentJobsNotSupported;
                        return;
                    }

                    // A last-document request with no data is accepted and still releases the job
                    // to the printer.
                    if (lastDocument == true)
                    {
                        printer.ReleaseJob(this);
                    }

                    break;

                case IppOperation.CancelJob:
                case IppOperation.CancelMyJobs:

                    // Jobs in a terminal state cannot be cancelled; any other state, held
                    // included, becomes Canceled with a user-cancel reason, for both Cancel-Job
                    // and Cancel-My-Jobs.
                    switch (this.JobState)
                    {
                        case JobState.Aborted:
                        case JobState.Canceled:
                        case JobState.Completed:
                            response.StatusCode = IppStatusCode.ClientErrorNotPossible;
                            return;
                    }

                    this.JobState = JobState.Canceled;
                    JobStateReasons = new[] { JobStateReasonsKeyword.JobCanceledByUser };

                    break;
                case IppOperation.GetJobAttributes:

                    // A null name list from the helper becomes an empty array, so GetAttributes
                    // never receives null for it.
                    var requestedAttributes = GetExplictlyRequestedAttributeNames(request, out bool requestedAll) ?? new string[0];
                    var attributes = GetAttributes(requestedAll, requiredByIpp, requestedAttributes);

                    // Results tagged Unsupported go to the unsupported-attributes group and all
                    // others to the job group.
                    response.JobAttributes.AddRange(        attributes.Where(x => x.Tag != IppAttributeTag.Unsupported));
                    response.UnsupportedAttributes.AddRange(attributes.Where(x => x.Tag == IppAttributeTag.Unsupported));

                    break;
                case IppOperation.HoldJob:

                    // No state check precedes this, so the job becomes PendingHeld from whatever
                    // state it is in.
                    this.JobState = JobState.PendingHeld;
                    JobStateReasons = new[] { JobStateReasonsKeyword.JobHoldUntilSpecified };

                    break;
                case IppOperation.ReleaseJob:
                case IppOperation.CloseJob:

                    // Same terminal-state rule as cancelling; any other state hands the job to the
                    // printer for release.
                    switch (this.JobState)
                    {
                        case JobState.Canceled:
                        case JobState.Completed:
                        case JobState.Aborted:
                            response.StatusCode = IppStatusCode.ClientErrorNotPossible;
                            return;
                    }

                    printer.ReleaseJob(this);

                    break;
                case IppOperation.SetJobAttributes:

                    // All incoming names are checked before any write, so a request mixing
                    // settable and read-only attributes changes nothing.
                    if (request.JobAttributes.Any(x => readOnlyAttributeNames.Contains(x.Name)))
                    {
                        response.StatusCode = IppStatusCode.ClientErrorAttributesNotSettable;
                        return;
                    }

                    // Each attribute is stored under its name, replacing any current value; when a
                    // name appears twice the later one wins.
                    foreach (IppAttribute attr in request.JobAttributes)
                    {
                        Attributes[attr.Name] = attr;
                    }

                    break;
                default:
                    // Unlisted operations return here and so skip the trailing loop.
                    response.StatusCode = IppStatusCode.ServerErrorTemporaryError;

                    return;
            }

            // Guarantees job-id, job-uri, job-state and job-state-reasons in every successful
            // response; names already added, as Get-Job-Attributes may do, are not added again.
            foreach (var key in new[] { "job-id", "job-uri", "job-state", "job-state-reasons" })
            {
                if (response.JobAttributes.FirstOrDefault(x => x.Name == key) == null)
                {
                    response.JobAttributes.Add(Attributes[key]);
                }
            }
        }

        #endregion
    }
}
