/*
 * Models an IPP printer on the server side and answers the requests sent to it. Its attributes are
 * typed properties stored through the base class's GetValue/SetValue. Each carries IppAttribute
 * metadata that gives its wire tag and the RequiredByIpp tier that needs it. The constructors,
 * AirprintInit, AddAttributes and SetMediaCols fill in defaults and also write raw attributes
 * straight into Attributes. ReplyTo runs ValidateRequest and then dispatches on the operation:
 * Print-Job and Create-Job build a JobInfo and an IppJobObject in Jobs, job operations go to the
 * matching job's HandelRequest, and Get-Printer-Attributes returns attributes with URI hosts
 * rewritten for the caller. Jobs is shared with Update, which drops finished jobs older than
 * MultipleOperationTimeOut seconds, and both lock on the list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Dynamic;
using System.Text;
using System.Security.Cryptography;
using System.Net;

namespace ElteLix.IppCore
{
    /// <summary>
    /// The IppAttribute-tagged properties below are what ReflectedIppAttributes reflects over, and
    /// replies read them through GetAttributes with the tier chosen in ReplyToInternal; raw
    /// attributes with no property live only in Attributes.
    /// </summary>
    public class IppPrinterObject : IppObject
    {
        /// <summary>
        /// Holds the jobs this printer has accepted, from creation until Update prunes them. The
        /// field is readonly so it can serve as the lock object, and the request and Update paths
        /// read or change it only inside lock (Jobs). BindingList also raises list-changed events
        /// for bound views.
        /// </summary>
        public readonly BindingList<IppJobObject> Jobs = new BindingList<IppJobObject>();

        /// <summary>
        /// Static, so one reflected map serves every printer instance; it is built on the first
        /// read of ReflectedIppAttributes and reused afterwards.
        /// </summary>
        private static Dictionary<string, IppAttributeAttribute> reflectedAttributes;
        /// <summary>
        /// Built from OperationsSupported on the first ValidateRequest and not rebuilt in this
        /// class, so OperationsSupported must be final before the first request; a later change to
        /// that property doesn't affect which operations pass validation.
        /// </summary>
        private HashSet<IppOperation> cachedOperationSupported;

        #region required attributes
        /// <summary>
        /// Category only groups the property in a designer property grid. RequiredBy sets the tier
        /// a property belongs to, and IsOneSetOf marks a value sent as a 1setOf list, matching the
        /// array type of such properties.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Uri, IsOneSetOf = true)]
        public Uri[] PrinterUriSupported { get { return GetValue<Uri[]>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Keyword, EnumType = typeof(UriSecuritySupportedKeyword), IsOneSetOf = true)]
        public UriSecuritySupportedKeyword[] UriSecuritySupported { get { return GetValue<UriSecuritySupportedKeyword[]>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Keyword, EnumType = typeof(UriAuthenticationSupportedKeyword), IsOneSetOf = true)]
        public UriAuthenticationSupportedKeyword[] UriAuthenticationSupported { get { return GetValue<UriAuthenticationSupportedKeyword[]>(); } set { SetValue(value); } }
        /// <summary>
        /// Type gives the preferred tag and AlternativeType a second accepted one. StringLength is
        /// a data-annotation hint: the setter only calls SetValue and checks no length. ToString
        /// returns this value.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.NameWithLanguage, AlternativeType = IppAttributeTag.NameWithoutLanguage)]
        [StringLength(127)]
        public string PrinterName { get { return GetValue<string>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.TextWithoutLanguage, AlternativeType = IppAttributeTag.TextWithLanguage)]
        [StringLength(127)]
        public string PrinterLocation { get { return GetValue<string>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.TextWithoutLanguage, AlternativeType = IppAttributeTag.TextWithLanguage)]
        [StringLength(127)]
        public string PrinterInfo { get { return GetValue<string>(); } set { SetValue(value); } }
        /// <summary>
        /// Filled by the constructor with an http URL on port 631 built from the printer's host and
        /// compact name.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Uri)]
        public Uri PrinterMoreInfo { get { return GetValue<Uri>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Uri)]
        public Uri PrinterDriverInstaller { get { return GetValue<Uri>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.TextWithoutLanguage, AlternativeType = IppAttributeTag.TextWithLanguage)] //not IPP Everywhere 2, 5.4.21 printer-make-and-model (textWithoutLanguage)
        [StringLength(127)]
        public string PrinterMakeAndModel { get { return GetValue<string>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Uri)]
        public Uri PrinterMoreInfoManufacturer { get { return GetValue<Uri>(); } set { SetValue(value); } }
        /// <summary>
        /// Written as a one-element array by the constructor and by the Paused setter, which keeps
        /// it in step with PrinterStateReasons.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Enum, EnumType = typeof(PrinterState))]
        public PrinterState[] PrinterState { get { return GetValue<PrinterState[]>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Keyword, EnumType = typeof(PrinterStateReasonsKeyword), IsOneSetOf = true)]
        public PrinterStateReasonsKeyword[] PrinterStateReasons { get { return GetValue<PrinterStateReasonsKeyword[]>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage)]
        public string PrinterStateMessage { get { return GetValue<string>(); } set { SetValue(value); } }
        /// <summary>
        /// ValidateRequest turns each entry into a System.Version, so every entry must parse; e.g.
        /// "1.1" becomes Version 1.1 and is compared with the request's version.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Keyword, EnumType = typeof(IppVersionSupprtedKeyword), IsOneSetOf = true)]
        public string[] IppVersionsSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        /// <summary>
        /// Read in two places: AddConditionalAttributes checks it during construction for HoldJob
        /// and IdentifyPrinter, and ValidateRequest copies it once into cachedOperationSupported.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Enum, EnumType = typeof(IppOperation), IsOneSetOf = true)]
        public IppOperation[] OperationsSupported { get { return GetValue<IppOperation[]>(); } set { SetValue(value); } }
        /// <summary>
        /// Set to false by the constructor, so a printer built here reports that a job holds a
        /// single document.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Boolean)]
        public bool MultipleDocumentJobsSupported { get { return GetValue<bool>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Charset)]
        public string CharsetConfigured { get { return GetValue<string>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Charset, IsOneSetOf = true)]
        public string[] CharsetSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.NaturalLanguage)]
        public string NaturalLanguageConfigured { get { return GetValue<string>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.NaturalLanguage, IsOneSetOf = true)]
        public string[] GeneratedNaturalLanguageSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.MimeMediaType)]
        public string DocumentFormatDefault { get { return GetValue<string>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.MimeMediaType, IsOneSetOf = true)]
        public string[] DocumentFormatSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Boolean)]
        public bool PrinterIsAcceptingJobs { get { return GetValue<bool>(); } set { SetValue(value); } }
        /// <summary>
        /// Starts at 0 because Jobs is empty at construction, and Update rewrites it to Jobs.Count
        /// after each pruning; the Range attribute is annotation only.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Integer)]
        [Range(0, 0x7fffffff)]
        public int QueuedJobCount { get { return GetValue<int>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.TextWithLanguage, AlternativeType = IppAttributeTag.TextWithoutLanguage)]
        [StringLength(127)]
        public string PrinterMessageFromOperater { get { return GetValue<string>(); } set { SetValue(value); } }
        /// <summary>
        /// Set to true by the constructor, which matches the color variants that AirprintInit and
        /// AddAttributes pick for URF, PWG raster and output-mode lists.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Boolean)]
        public bool ColorSupported { get { return GetValue<bool>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.UriScheme, IsOneSetOf = true)]
        public string[] ReferenceUriSchemesSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Keyword, EnumType = typeof(PdlOverrideSupportedKeyword))]
        public PdlOverrideSupportedKeyword[] PdlOverrideSupported { get { return GetValue<PdlOverrideSupportedKeyword[]>(); } set { SetValue(value); } }
        /// <summary>
        /// Update refreshes it from GetSecondsElapsed on each call, together with
        /// PrinterCurrentTime.
        /// </summary>
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Integer)]
        [Range(1, 0x7fffffff)]
        public int PrinterUpTime { get { return GetValue<int>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.DateTime)]
        public DateTimeOffset PrinterCurrentTime { get { return GetValue<DateTimeOffset>(); } set { SetValue(value); } }
        /// <summary>
        /// Also serves as job retention. Update removes an aborted, canceled or completed job once
        /// more than this many seconds have passed since its DateTimeAtProcessing; e.g. with 60, a
        /// job finished 61 seconds ago is dropped on the next Update.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Integer)]
        public int MultipleOperationTimeOut { get { return GetValue<int>(); } set { SetValue(value); } }
        [Category("Required")]
        [IppAttribute(RequiredBy = RequiredByIpp.V11, Type = IppAttributeTag.Keyword, EnumType = typeof(CompressionSupportedKeyword), IsOneSetOf = true)]
        public CompressionSupportedKeyword[] CompressionSupported { get { return GetValue<CompressionSupportedKeyword[]>(); } set { SetValue(value); } }
        /// <summary>
        /// The constructor sets it to the range 0..102400, the accepted job size in kilo-octets.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.RangeOfInteger)]
        public RangeOfIntegers JobKOctetsSupported { get { return GetValue<RangeOfIntegers>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.RangeOfInteger)]
        public RangeOfIntegers JobImpressionsSupported { get { return GetValue<RangeOfIntegers>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.RangeOfInteger)]
        public RangeOfIntegers JobMediaSheetsSupported { get { return GetValue<RangeOfIntegers>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Integer)]
        [Range(0, 0x7fffffff)]
        public int PagesPerMinute { get { return GetValue<int>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Integer)]
        [Range(0, 0x7fffffff)]
        public int PagesPerMinuteColor { get { return GetValue<int>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Keyword)]
        public JobHoldUntilKeyword_Name JobHoldUntilDefault { get { return GetValue<JobHoldUntilKeyword_Name>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public JobHoldUntilKeyword_Name[] JobHoldUntilSupported { get { return GetValue<JobHoldUntilKeyword_Name[]>(); } set { SetValue(value); } }
        /// <summary>
        /// The constructor gives 1, 2 and 4; ReplyToInternal reads the number-up job attribute with
        /// a default of 1 and doesn't check it against this list.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.Integer, IsOneSetOf = true)]
        public int[] NumberUpSupported { get { return GetValue<int[]>(); } set { SetValue(value); } }
        /// <summary>
        /// MediaDefault, MediaReady and MediaSupported all come from MediaCollection in the
        /// constructor.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Keyword)]
        public string MediaDefault { get { return GetValue<string>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Keyword)]
        public string[] MediaReady { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Keyword)]
        public string[] MediaSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        /// <summary>
        /// Range here is metadata only; ReplyToInternal takes copies from the request, defaults it
        /// to 1, and checks it neither against this range nor against CopiesSupported.
        /// </summary>
        [Range(1, 0x7fffffff)]
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Integer)]
        public int CopiesDefault { get { return GetValue<int>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.RangeOfInteger)]
        public RangeOfIntegers CopiesSupported { get { return GetValue<RangeOfIntegers>(); } set { SetValue(value); } }
        /// <summary>
        /// A default finishing is kept as an array, and the constructor sets it to a single None
        /// entry.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Enum)]
        public Finishings[] FinishingsDefault { get { return GetValue<Finishings[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Enum)]
        public Finishings[] FinishingsSupported { get { return GetValue<Finishings[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Enum)]
        public OrientationRequested OrientationRequestedDefault { get { return GetValue<OrientationRequested>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Enum)]
        public OrientationRequested[] OrientationRequestedSupported { get { return GetValue<OrientationRequested[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Keyword)]
        public string OutputBinDefault { get { return GetValue<string>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Keyword)]
        public string[] OutputBinSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Enum)]
        public PrintQuality PrintQualityDefault { get { return GetValue<PrintQuality>(); } set { SetValue(value); } }
        /// <summary>
        /// The constructor lists Draft, Normal and High, with High as the default.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Enum, IsOneSetOf = true)]
        public PrintQuality[] PrintQualitySupported { get { return GetValue<PrintQuality[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Resolution)]
        public Resolution PrinterResolutionDefault { get { return GetValue<Resolution>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Resolution, IsOneSetOf = true)]
        public Resolution[] PrinterResolutionSupported { get { return GetValue<Resolution[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Keyword)]
        public SidesKeyword SidesDefault { get { return GetValue<SidesKeyword>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.V20, Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public SidesKeyword[] SidesSupported { get { return GetValue<SidesKeyword[]>(); } set { SetValue(value); } }
        #endregion

        #region Airprint attributes
        /// <summary>
        /// Properties tagged RequiredByIpp.AirPrint belong to the tier used when SupportAirPrint is
        /// set. AirprintInit and SetMediaCols fill most of them.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword)]
        public PrintColorModeKeyword PrintColorModeDefault { get { return GetValue<PrintColorModeKeyword>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public PrintColorModeKeyword[] PrintColorModeSupported { get { return GetValue<PrintColorModeKeyword[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword)]
        public string PrinterKind { get { return GetValue<string>(); } set { SetValue(value); } }
        [Range(0, 63)]
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.NameWithoutLanguage)]
        public string PrinterDnsSdName { get { return GetValue<string>(); } set { SetValue(value); } }
        /// <summary>
        /// Derived in AirprintInit from a hash of PrinterInfo, so it stays the same for the same
        /// name on the same machine.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Uri)]
        public Uri PrinterUuid { get { return GetValue<Uri>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public string[] UrfSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public string[] PwgRasterDocumentTypeSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.RangeOfInteger)]
        public RangeOfIntegers PdfKOctetsSupported { get { return GetValue<RangeOfIntegers>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public string[] PdfVersionsSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public string[] IppFeaturesSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        /// <summary>
        /// SetMediaCols sets it to the same filtered array as MediaColReady.
        /// </summary>
        [IppAttribute(Type = IppAttributeTag.BegCollection, IsOneSetOf = true)]
        public Collection[] MediaColDatabase { get { return GetValue<Collection[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.BegCollection, IsOneSetOf = true)]
        public Collection[] MediaColReady { get { return GetValue<Collection[]>(); } set { SetValue(value); } }
        /// <summary>
        /// Chosen in SetMediaCols as the collection matching the media default, else the first
        /// available one.
        /// </summary>
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.BegCollection)]
        public Collection MediaColDefault { get { return GetValue<Collection>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public string[] MediaColSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.BegCollection, IsOneSetOf = true)]
        public Collection[] MediaSizeSupported { get { return GetValue<Collection[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public string[] JobCreationAttributesSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public string[] OutputModeSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Keyword)]
        public string OutputModeDefault { get { return GetValue<string>(); } set { SetValue(value); } }
        [IppAttribute(RequiredBy = RequiredByIpp.AirPrint, Type = IppAttributeTag.Enum)]
        public OrientationRequested LandscapeOrientationRequestedPreferred { get { return GetValue<OrientationRequested>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public string[] MediaSourceSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Keyword)]
        public string MediaSourceDefault { get { return GetValue<string>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Keyword, IsOneSetOf = true)]
        public string[] MediaTypeSupported { get { return GetValue<string[]>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Keyword)]
        public string MediaTypeDefault { get { return GetValue<string>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Keyword, EnumType = typeof(MultipleDocumentHandlingKeyword), IsOneSetOf = true)]
        public MultipleDocumentHandlingKeyword[] MultipleDocumentHandlingSupported { get { return GetValue<MultipleDocumentHandlingKeyword[]>(); } set { SetValue(value); } }
        [IppAttribute(Type = IppAttributeTag.Keyword, EnumType = typeof(MultipleDocumentHandlingKeyword))]
        public MultipleDocumentHandlingKeyword MultipleDocumentHandlingDefault { get { return GetValue<MultipleDocumentHandlingKeyword>(); } set { SetValue(value); } }
        #endregion Airprint attributes

        #region not serialized properities
        /// <summary>
        /// Holds only the letters and digits of the name; e.g. "Front Desk #2" gives "FrontDesk2".
        /// It becomes the last path segment of the printer URI in the two-argument constructor and
        /// of PrinterMoreInfo.
        /// </summary>
        [Browsable(false)]
        public string CompactName { get; protected set; }
        /// <summary>
        /// Returns PrinterName, so a control that displays printer objects shows their names.
        /// </summary>
        public override string ToString() { return PrinterName; }
        /// <summary>
        /// The plain address built by the constructors; it is the first entry of
        /// PrinterUriSupported and supplies the host for PrinterMoreInfo.
        /// </summary>
        [Browsable(false)]
        protected Uri Uri { get; set; }
        /// <summary>
        /// Set only by the three- and four-argument constructors; otherwise it stays null.
        /// </summary>
        [Browsable(false)]
        protected Uri SecureUri { get; set; }
        /// <summary>
        /// When null, ReleaseJob just marks the job released without handing any data on.
        /// </summary>
        [Browsable(false)]
        public IJobReleaser JobReleaser { get; set; }
        [Browsable(false)]
        public IJobDataStorageFactory JobDataStorageFactory { get; set; }
        /// <summary>
        /// When null, AuthenticateUser returns null and jobs carry no authenticated user name.
        /// </summary>
        [Browsable(false)]
        public IUserAuthenticator UserAuthenticator { get; set; }

        /// <summary>
        /// Not an IPP attribute; the setter below derives printer-state and printer-state-reasons
        /// from it.
        /// </summary>
        private bool paused = false;
        /// <summary>
        /// The leading tab places this category before the others when a property grid sorts
        /// categories by name.
        /// </summary>
        [Category("\tConfigurable")]
        public bool Paused
        {
            get { return this.paused; }
            set
            {
                // An equal value is ignored, so a repeated Pause-Printer fires no PropertyChanged
                // and doesn't rewrite the state attributes.
                if (this.paused != value)
                {
                    // Pausing gives state Stopped with reason Paused, and resuming gives Idle with
                    // reason None. Both attributes are replaced as one-element arrays, so any
                    // other reasons present are dropped.
                    this.PrinterState = new PrinterState[] { value ? ElteLix.IppCore.PrinterState.Stopped : ElteLix.IppCore.PrinterState.Idle };
                    this.PrinterStateReasons = new PrinterStateReasonsKeyword[] { value ? PrinterStateReasonsKeyword.Paused : PrinterStateReasonsKeyword.None };
                    this.paused = value;
                    // Raised after the field changes, so a listener that reads Paused sees the new
                    // value.
                    this.FirePropertyChanged("Paused");
                }
            }
        }

        /// <summary>
        /// When set, replies use the RequiredByIpp.AirPrint tier whatever the request version, and
        /// MatchPrinterUri accepts any path starting with /ipp/print.
        /// </summary>
        [Category("\tConfigurable")]
        public bool SupportAirPrint { get; set; }
        #endregion not serialized properities

        #region constants and conditionally required lists __ read-only list of attribute names       
        /// <summary>
        /// The six lists are comma-separated and reach callers only after the getters below split
        /// them.
        /// </summary>
        private const string PwgDocumentTypesSupported_ForMonochrome = @"black_1,sgray_8";   //required
        private const string PwgDocumentTypesSupported_ForColor = @"black_1,cmyk_8,sgray_8,srgb_8,srgb_16";  //required
        private const string UrfDocumentTypesSupported_ForMonochrome = "CP1,MT1-2-8-9-10-11,OB9,OFU0,PQ3-4-5,RS300-600,W8-16,DM1,IS1-2,V1.4";  //required
        private const string UrfDocumentTypesSupported_ForColor = "CP1,MT1-2-8-9-10-11,OB9,OFU0,PQ3-4-5,RS300-600,SRGB24,W8-16,DEVW8-16,DEVRGB24-48,ADOBERGB24-48,DM1,IS1-2,V1.4";  //required
        private const string OutputModesSupported_ForMonochrome = "auto,auto-monochrome,monochrome";    //required
        private const string OutputModesSupported_ForColor = "auto,auto-monochrome,monochrome,color"; //required
        /// <summary>
        /// Each getter splits anew, so every call returns a fresh array that a caller can alter
        /// without touching the constant or another caller's copy.
        /// </summary>
        public string[] UrfTypes_ForMonochrome { get { return UrfDocumentTypesSupported_ForMonochrome.Split(','); } }
        public string[] UrfTypes_ForColor { get { return UrfDocumentTypesSupported_ForColor.Split(','); } }
        public string[] PwgTypes_ForColor { get { return PwgDocumentTypesSupported_ForColor.Split(','); } }
        public string[] PwgTypes_ForMonochrome { get { return PwgDocumentTypesSupported_ForMonochrome.Split(','); } }
        public string[] OutputModes_ForColor { get { return OutputModesSupported_ForColor.Split(','); } }
        public string[] OutputModes_ForMonochrome { get { return OutputModesSupported_ForMonochrome.Split(','); } }


        /// <summary>
        /// The seven operations that act on one existing job. ValidateRequest demands a job
        /// reference for them, and ReplyToInternal has a case for the same seven that finds the job
        /// and calls HandelRequest, so the two lists have to change together.
        /// </summary>
        private static IppOperation[] JobRelatedOperations = new IppOperation[]
        {
            IppOperation.SendDocument,
            IppOperation.CancelJob,
            IppOperation.GetJobAttributes,
            IppOperation.HoldJob,
            IppOperation.ReleaseJob,
            IppOperation.SetJobAttributes,
            IppOperation.CloseJob
        };

        #endregion constants

        #region Airprint definitions
        /// <summary>
        /// Uses a wildcard address, so the host becomes this machine's resolved name; e.g. a name
        /// "Lab 2" gives CompactName "Lab2" and a Uri ending in /ipp/print/Lab2.
        /// </summary>
        public IppPrinterObject() : this("Secure Pull Print", "ipp://*/ipp/print/") { }

        /// <summary>
        /// The two-argument constructor runs first and sets every default from the plain address,
        /// the RequiredByIpp.AirPrint attributes included. This body only adds the secure address,
        /// built the same way from a root plus the compact name.
        /// </summary>
        public IppPrinterObject(string name, string baseUri, string secureUri)
            : this(name, baseUri)
        {
            var compactname = new string(name.Where(c => Char.IsLetterOrDigit(c)).ToArray());
            // The wildcard is replaced and trailing slashes are trimmed, so exactly one slash
            // separates the root from the compact name.
            var uriString = String.Format("{0}/{1}", ReplaceWildCard(secureUri).TrimEnd('/'), compactname);
            SecureUri = new Uri(uriString);

            // The three lists are positional: entry i of UriSecuritySupported and of
            // UriAuthenticationSupported describes entry i of PrinterUriSupported. That is why all
            // three get two entries here, None for the plain address and Tls for the secure one.
            this.PrinterUriSupported = new Uri[] { this.Uri, this.SecureUri };
            this.UriSecuritySupported = new UriSecuritySupportedKeyword[] { UriSecuritySupportedKeyword.None, UriSecuritySupportedKeyword.Tls };
            this.UriAuthenticationSupported = new UriAuthenticationSupportedKeyword[] { UriAuthenticationSupportedKeyword.RequestingUserName, UriAuthenticationSupportedKeyword.RequestingUserName };
        }

        /// <summary>
        /// A printer served under baseUri + relativePath instead of baseUri + its compact name,
        /// as IppServer's printer factory creates them; a null secureUri gives no ipps address.
        /// </summary>
        public IppPrinterObject(string name, string baseUri, string secureUri, string relativePath)
            : this(name, baseUri)
        {
            Func<string, Uri> under = root => new Uri(String.Format("{0}/{1}", ReplaceWildCard(root).TrimEnd('/'), relativePath.TrimStart('/')));
            // Replaces the compact-name address from the chained constructor, but CompactName and
            // PrinterMoreInfo keep that constructor's values.
            this.Uri = under(baseUri);
            this.PrinterUriSupported = new Uri[] { this.Uri };
            // Without a secure root, the single-entry security and authentication lists from the
            // chained constructor stay, so all three positional lists remain one entry long.
            if (secureUri != null)
            {
                this.SecureUri = under(secureUri);
                this.PrinterUriSupported = new Uri[] { this.Uri, this.SecureUri };
                this.UriSecuritySupported = new UriSecuritySupportedKeyword[] { UriSecuritySupportedKeyword.None, UriSecuritySupportedKeyword.Tls };
                this.UriAuthenticationSupported = new UriAuthenticationSupportedKeyword[] { UriAuthenticationSupportedKeyword.RequestingUserName, UriAuthenticationSupportedKeyword.RequestingUserName };
            }
        }

        /// <summary>
        /// Every other constructor chains here. name must not be null, since its characters are
        /// filtered, and the formatted base plus compact name must form an absolute URI, or new Uri
        /// throws UriFormatException.
        /// </summary>
        public IppPrinterObject(string name, string baseUri) // initialized to defaults
        {
            var compactname = new string(name.Where(c => Char.IsLetterOrDigit(c)).ToArray());
            var uriString = String.Format("{0}/{1}", ReplaceWildCard(baseUri).TrimEnd('/'), compactname);
            this.CompactName = compactname;
            this.Uri = new Uri(uriString);
            this.PrinterUriSupported = new Uri[] { this.Uri };
            // Must have as many entries as PrinterUriSupported, which has one here.
            this.UriSecuritySupported = new UriSecuritySupportedKeyword[1]; // first is UriSecuritySupportedKeyword.None which is default
            this.UriAuthenticationSupported = new UriAuthenticationSupportedKeyword[] { UriAuthenticationSupportedKeyword.RequestingUserName };

            this.PrinterName = name;
            this.PrinterState = new PrinterState[] { ElteLix.IppCore.PrinterState.Idle };
            this.PrinterStateReasons = new PrinterStateReasonsKeyword[] { PrinterStateReasonsKeyword.None };
            // ValidateRequest parses these with System.Version, so adding a version here makes
            // requests of that version pass validation.
            this.IppVersionsSupported = new string[] { "1.0", "1.1", "2.0" };
            this.CharsetConfigured = "utf-8";
            this.CharsetSupported = new string[] { "utf-8" };
            this.NaturalLanguageConfigured = "en";
            this.GeneratedNaturalLanguageSupported = new string[] { "en" };
            this.DocumentFormatDefault = "application/octet-stream";
            // ValidateRequest compares the document-format of print-type requests against this
            // list, ignoring case.
            this.DocumentFormatSupported = new string[] { "application/octet-stream", "image/jpeg", "application/pdf", "image/urf" };
            this.PrinterIsAcceptingJobs = true;
            // Jobs is still empty here, so this is 0.
            this.QueuedJobCount = Jobs.Count;
            this.PdlOverrideSupported = new PdlOverrideSupportedKeyword[1]; // first is PdlOverrideSupportedKeyword.NotAttempted which is default
            this.PrinterUpTime = this.GetSecondsElapsed();
            this.PrinterCurrentTime = DateTimeOffset.Now;
            // Holds a single default enum element, which is the only value CheckCompressionFormat
            // accepts unless the list is changed.
            this.CompressionSupported = new CompressionSupportedKeyword[1];
            // Decides which operations ValidateRequest lets through and which conditional
            // attributes AddConditionalAttributes adds. PrintUri, SendUri and RestartJob are not
            // listed, so requests for them stop at validation with
            // ServerErrorOperationNotSupported.
            this.OperationsSupported = new IppOperation[] { IppOperation.PrintJob, IppOperation.ValidateJob, IppOperation.CreateJob, IppOperation.SendDocument, IppOperation.CancelJob, IppOperation.GetJobAttributes, IppOperation.GetJobs, IppOperation.GetPrinterAttributes, IppOperation.HoldJob, IppOperation.ReleaseJob, IppOperation.PausePrinter, IppOperation.ResumePrinter, IppOperation.IdentifyPrinter, IppOperation.CloseJob, IppOperation.CancelMyJobs, };
            // AirprintInit hashes this text into PrinterUuid and reuses it as PrinterDnsSdName, so
            // it must be set before AirprintInit runs; e.g. name "Lab 2" on machine PC7 gives "Lab
            // 2 [PC7]".
            this.PrinterInfo = string.Format("{0} [{1}]", name, Environment.MachineName);
            this.PrinterLocation = "Main Building";
            this.PrinterMakeAndModel = "Secure Pull Print";
            // Built from the host of Uri, port 631 and the compact name; Get-Printer-Attributes
            // later swaps the host for the one the client used.
            this.PrinterMoreInfo = new Uri(string.Format("http://{0}:631/ipp/printers/{1}", this.Uri.Host, this.CompactName));
            this.MultipleDocumentJobsSupported = false;
            this.MultipleOperationTimeOut = 60;
            this.ColorSupported = true;
            this.PagesPerMinute = 8;
            this.PagesPerMinuteColor = 4;
            this.JobKOctetsSupported = new RangeOfIntegers(0, 102400);
            this.NumberUpSupported = new int[] { 1, 2, 4 };
            this.CopiesDefault = 1;
            this.CopiesSupported = new RangeOfIntegers(1, 100);
            // AddConditionalAttributes sets the default again when HoldJob is supported and keeps
            // this supported list.
            this.JobHoldUntilDefault = JobHoldUntilKeyword_Name.NoHold;
            this.JobHoldUntilSupported = new JobHoldUntilKeyword_Name[] { JobHoldUntilKeyword_Name.NoHold, JobHoldUntilKeyword_Name.Indefinite };
            this.MediaSupported = MediaCollection.GetMediaSupported();
            this.MediaDefault = MediaCollection.GetMediaDefault();
            // Every database entry's key counts as ready, whatever predicate a later SetMediaCols
            // call is given.
            this.MediaReady = MediaCollection.Database.Select(x => x.MediaKey).ToArray();
            this.FinishingsDefault = new Finishings[] { Finishings.None };
            this.FinishingsSupported = new Finishings[] { Finishings.None, Finishings.Staple, Finishings.Punch, Finishings.Cover, Finishings.Bind };
            this.OrientationRequestedDefault = OrientationRequested.Portrait;
            this.OrientationRequestedSupported = new OrientationRequested[] { OrientationRequested.Portrait, OrientationRequested.Landscape, OrientationRequested.ReverseLandscape, OrientationRequested.ReversePortrait, OrientationRequested.None };
            // CamelCaseToDashSeparated turns enum names into dash-separated keywords, the same
            // conversion used for attribute names.
            this.OutputBinDefault = OutputBinKeyword_Name.Top.CamelCaseToDashSeparated();
            this.OutputBinSupported = new string[] { OutputBinKeyword_Name.Top.CamelCaseToDashSeparated(), OutputBinKeyword_Name.Middle.CamelCaseToDashSeparated(), OutputBinKeyword_Name.Bottom.CamelCaseToDashSeparated() };
            this.PrintQualityDefault = PrintQuality.High;
            this.PrintQualitySupported = new PrintQuality[] { PrintQuality.Draft, PrintQuality.Normal, PrintQuality.High };
            this.PrinterResolutionDefault = new Resolution(600, 600, Resolution.DPI);
            // The supported list holds just the default resolution of 600x600 dpi.
            this.PrinterResolutionSupported = new Resolution[] { PrinterResolutionDefault };
            this.SidesDefault = SidesKeyword.OneSided;
            this.SidesSupported = new SidesKeyword[] { SidesKeyword.OneSided, SidesKeyword.TwoSidedLongEdge, SidesKeyword.TwoSidedShortEdge };

            // Order matters: AirprintInit reads PrinterInfo, and AddConditionalAttributes reads
            // OperationsSupported and JobHoldUntilSupported, all set above.
            AirprintInit();
            AddConditionalAttributes();
        }


        /// <summary>
        /// Fills the RequiredByIpp.AirPrint properties, then adds the raw attributes and the media
        /// collections. The color lists here match ColorSupported being true.
        /// </summary>
        private void AirprintInit()
        {
            this.PrintColorModeDefault = PrintColorModeKeyword.Auto;
            this.PrintColorModeSupported = new PrintColorModeKeyword[] { PrintColorModeKeyword.Auto, PrintColorModeKeyword.Monochrome, PrintColorModeKeyword.Color };

            // A null PrinterInfo becomes an empty name and an empty hash input rather than an
            // exception.
            var dnssdName = PrinterInfo ?? "";
            // SHA-1 yields 20 bytes and the Guid constructor needs exactly 16, so the first 16 are
            // taken. The same PrinterInfo always gives the same UUID, so it holds across restarts
            // as long as the name and machine name stay the same.
            var hashed = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(dnssdName)).Take(16).ToArray();

            this.PrinterKind = "document";  //Airprint required, printer-kind
            this.PrinterDnsSdName = dnssdName; //Airprint required, printer-dns-sd-name
            // Guid.ToString() gives the lowercase hyphenated form, so the value reads urn:uuid:
            // followed by 32 hex digits in five hyphenated groups.
            this.PrinterUuid = new Uri("urn:uuid:" + new Guid(hashed).ToString());  //Airprint required, printer-uuid (1Uri)
            this.UrfSupported = UrfTypes_ForColor;    //Airprint required, urf-supported (1setOf keyword)
            this.PdfKOctetsSupported = new RangeOfIntegers(0, 131072);   //Airprint required, pdf-k-octets-supported (rangeOfInteger)
            this.PdfVersionsSupported = new string[] { "adobe-1.3", "adobe-1.4", "adobe-1.5", "adobe-1.6", "pwg-5102.3", "iso-32000-1_2008" }; //Airprint required, pdf-versions-supported (1setOf keyword)
            this.IppFeaturesSupported = new string[] { "airprint-1.6", "ipp-everywhere" }; //Airprint required
            this.JobCreationAttributesSupported = new string[] { "copies", "finishings", "sides", "orientation-requested", "media", "print-quality", "printer-resolution", "output-bin", "media-col", "ipp-attribute-fidelity", "job-name", "multiple-document-handling", "page-ranges", "print-color-mode", "output-mode" };  //Airprint required, job-creation-attributes-supported (keyword)
            this.LandscapeOrientationRequestedPreferred = OrientationRequested.ReverseLandscape;
            // AddAttributes uses the PWG raster and output-mode lists for color. SetMediaCols runs
            // here with a null predicate, and a caller can call it again with one to narrow the
            // sizes.
            AddAttributes();
            SetMediaCols();
        }

        /// <summary>
        /// Adds attributes that have no typed property, writing them directly into Attributes and
        /// marking each as required at the RequiredByIpp.AirPrint tier. The printer-geo-location
        /// entry carries the Unsupported tag, so Get-Printer-Attributes would put it in the
        /// unsupported group.
        /// </summary>
        private void AddAttributes()
        {
            var newAttributes = new IppAttribute[]
            {
                new IppAttribute(IppAttributeTag.NameWithoutLanguage, "printer-firmware-name", new string[] { "IPP" }),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-firmware-string-version", new string[] { "2.0" }),
                new IppAttribute(IppAttributeTag.OctetString, "printer-firmware-version", Encoding.UTF8.GetBytes("IPP 2.0")),
                new IppAttribute(IppAttributeTag.Keyword, "jpeg-features-supported", new string[] { "none" }),
                new IppAttribute(IppAttributeTag.RangeOfInteger, "jpeg-k-octets-supported", new RangeOfIntegers(0, 48494)),
                new IppAttribute(IppAttributeTag.RangeOfInteger, "jpeg-x-dimension-supported", new RangeOfIntegers(0, 8192)),
                new IppAttribute(IppAttributeTag.RangeOfInteger, "jpeg-y-dimension-supported", new RangeOfIntegers(0, 8192)),
                new IppAttribute(IppAttributeTag.NameWithoutLanguage, "marker-colors", new string[] { "#000000", "#00FFFF", "#FF00FF", "#FFFF00" }),    //Airprint, 1setOf name
                new IppAttribute(IppAttributeTag.NameWithoutLanguage, "marker-names", new string[] { "black ink", "cyan ink", "magenta ink", "yellow ink" }),   //Airprint, 1setOf name
                new IppAttribute(IppAttributeTag.Keyword, "marker-types", new string[] { "ink-cartridge", "ink-cartridge", "ink-cartridge", "ink-cartridge" }), //Airprint, 1setOf keyword
                new IppAttribute(IppAttributeTag.Integer, "marker-low-levels", new int[] { 1, 1, 20, 1 }), //Airprint, 1setOf integer
                new IppAttribute(IppAttributeTag.Integer, "marker-high-levels", new int[] { 100, 100, 100, 100 }), //Airprint, 1setOf integer
                new IppAttribute(IppAttributeTag.Integer, "marker-levels", new int[] { 80, 80, 80, 80 }), //Airprint, 1setOf integer

                new IppAttribute(IppAttributeTag.Integer, "media-left-margin-supported", new int[] { 330, 0 }),
                new IppAttribute(IppAttributeTag.Integer, "media-right-margin-supported", new int[] { 330, 0 }),
                new IppAttribute(IppAttributeTag.Integer, "media-top-margin-supported", new int[] { 330, 0 }),
                new IppAttribute(IppAttributeTag.Integer, "media-bottom-margin-supported", new int[] { 330, 0 }),
                new IppAttribute(IppAttributeTag.Keyword, "media-source-supported", new string[] { "main", "alternate", "large-capacity", "manual", "envelope", "auto" }),

                new IppAttribute(IppAttributeTag.OctetString, "printer-input-tray", new byte[][]
                {
                    Encoding.UTF8.GetBytes("type=sheetFeedAutoRemovableTray;" + "mediafeed=33020;" + "mediaxfeed=48260;" + "maxcapacity=100;" + "level=-3;" + "status=5;" + "name=main;" + "mediatype=stationery;" + "medianame=jpn_chou3_120x235mm;"),
                    Encoding.UTF8.GetBytes("type=sheetFeedAutoRemovableTray;" + "mediafeed=33020;" + "mediaxfeed=48260;" + "maxcapacity=100;" + "level=-3;" + "status=5;" + "name=alternate;" + "mediatype=stationery;" + "medianame=na_ledger_11x17in;"),
                    Encoding.UTF8.GetBytes("type=sheetFeedAutoRemovableTray;" + "mediafeed=33020;" + "mediaxfeed=48260;" + "maxcapacity=100;" + "level=-3;" + "status=5;" + "name=large-capacity;" + "mediatype=stationery;" + "medianame=iso_a3_297x420mm;"),
                    Encoding.UTF8.GetBytes("type=sheetFeedManual;" + "mediafeed=33020;" + "mediaxfeed=48260;" + "maxcapacity=100;" + "level=-3;" + "status=5;" + "name=manual;"),
                    Encoding.UTF8.GetBytes("type=sheetFeedAutoRemovableTray;" + "mediafeed=33020;" + "mediaxfeed=48260;" + "maxcapacity=100;" + "level=-3;" + "status=5;" + "name=envelope;" + "mediatype=stationery;" + "medianame=na_govt-letter_8x10in;"),
                    Encoding.UTF8.GetBytes("type=other;" + "mediafeed=33020;" + "mediaxfeed=48260;" + "maxcapacity=100;" + "level=-3;" + "status=5;" + "name=auto;")
                }),

                new IppAttribute(IppAttributeTag.Keyword, "output-bin-default", new string[] { "auto" }),
                new IppAttribute(IppAttributeTag.Keyword, "output-bin-supported", new string[] { "top", "auto" }),
                new IppAttribute(IppAttributeTag.OctetString, "printer-output-tray", new byte[][]
                {
                    Encoding.UTF8.GetBytes("type=removableBin;" + "maxcapacity=500;" + "remaining=-3;" + "status=5;" + "name=top;" + "stackingorder=firstToLast;" + "pagedelivery=faceDown;"),
                    Encoding.UTF8.GetBytes("type=removableBin;" + "maxcapacity=500;" + "remaining=-3;" + "status=5;" + "name=auto;" + "stackingorder=firstToLast;" + "pagedelivery=faceDown;")
                }),

                new IppAttribute(IppAttributeTag.Keyword, "media-type-supported", new string[] { "stationery" }),
                new IppAttribute(IppAttributeTag.Keyword, "multiple-document-handling-supported", new string[] { "separate-documents-uncollated-copies", "separate-documents-collated-copies" }),
                new IppAttribute(IppAttributeTag.Keyword, "multiple-document-handling-default", "separate-documents-uncollated-copies"),
                new IppAttribute(IppAttributeTag.Keyword, "print-scaling-supported", new string[] { "auto", "fill", "fit", "none", "auto-fit" }),
                new IppAttribute(IppAttributeTag.Keyword, "print-scaling-default", "auto"),
                new IppAttribute(IppAttributeTag.Keyword, "print-content-optimize-supported", new string[] { "auto", "photo", "graphics", "text", "text-and-graphics" }),
                new IppAttribute(IppAttributeTag.Keyword, "print-content-optimize-default", "auto"),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-device-id", "MFG:PS;MDL:Secure Pull Print;CMD:Automatic;CLS:PRINTER;IPP-HTTP:T;"),
                new IppAttribute(IppAttributeTag.Unsupported, "printer-geo-location", null),
                new IppAttribute(IppAttributeTag.Uri, "printer-supply-info-uri", new Uri(string.Format("http://{0}:631/ipp/supply", System.Environment.MachineName))),
                new IppAttribute(IppAttributeTag.Uri, "printer-icons", new Uri[]
                {
                    new Uri(String.Format("http://{0}:631/ipp/images/PrinterSmall.png", System.Environment.MachineName)),
                    new Uri(String.Format("http://{0}:631/ipp/images/Printer.png", System.Environment.MachineName)),
                    new Uri(String.Format("http://{0}:631/ipp/images/PrinterLarge.png", System.Environment.MachineName))
                }),

                new IppAttribute(IppAttributeTag.Boolean, "page-ranges-supported", true), //optional
                new IppAttribute(IppAttributeTag.Boolean, "job-ids-supported", true), //optional
                new IppAttribute(IppAttributeTag.Integer, "multiple-operation-time-out", 120),
                new IppAttribute(IppAttributeTag.Keyword, "overrides-supported", new string[] { "document-number", "pages" }),  //optional
                new IppAttribute(IppAttributeTag.Integer, "multiple-operation-time-out", 120),  //require by version 2.0
                new IppAttribute(IppAttributeTag.Keyword, "multiple-operation-time-out-action", "abort-job"),
                new IppAttribute(IppAttributeTag.Boolean, "preferred-attributes-supported",  false),
                new IppAttribute(IppAttributeTag.Keyword, "printer-get-attributes-supported", "document-format"),
                new IppAttribute(IppAttributeTag.DateTime, "printer-config-change-date-time", DateTimeOffset.Now),
                new IppAttribute(IppAttributeTag.Integer, "printer-config-change-time", GetSecondsElapsed()),
                new IppAttribute(IppAttributeTag.DateTime, "printer-state-change-date-time", DateTimeOffset.Now),
                new IppAttribute(IppAttributeTag.Integer, "printer-state-change-time", GetSecondsElapsed()),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-organization", "none"),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-organizational-unit", "none"),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-state-message", ""),
                new IppAttribute(IppAttributeTag.OctetString, "printer-supply", new byte[][]
                {
                    Encoding.UTF8.GetBytes("index=1;class=toner;type=supplyThatIsConsumed;unit=percent;maxcapacity=100;level=80;colorantname=black;"),
                    Encoding.UTF8.GetBytes("index=2;class=toner;type=supplyThatIsConsumed;unit=percent;maxcapacity=100;level=80;colorantname=cyan;"),
                    Encoding.UTF8.GetBytes("index=3;class=toner;type=supplyThatIsConsumed;unit=percent;maxcapacity=100;level=80;colorantname=magenta;"),
                    Encoding.UTF8.GetBytes("index=4;class=toner;type=supplyThatIsConsumed;unit=percent;maxcapacity=100;level=80;colorantname=yellow;")
                }),
                new IppAttribute(IppAttributeTag.TextWithoutLanguage, "printer-supply-description", new string[] { "Black Toner", "Cyan Toner", "Magenta Toner", "Yellow Toner" }),

                new IppAttribute(IppAttributeTag.Keyword, "print-rendering-intent-default", "auto"),
                new IppAttribute(IppAttributeTag.Keyword, "print-rendering-intent-supported", new string[] { "auto", "absolute", "perceptual", "relative", "relative-bpc", "saturation" }),
                new IppAttribute(IppAttributeTag.Resolution, "pwg-raster-document-resolution-supported", new Resolution[] { new Resolution(600, 600, Resolution.DPI), new Resolution(300, 300, Resolution.DPI) }),
                new IppAttribute(IppAttributeTag.Keyword, "pwg-raster-document-sheet-back", "normal"),
                new IppAttribute(IppAttributeTag.Keyword, "pwg-raster-document-type-supported", PwgTypes_ForColor),
                new IppAttribute(IppAttributeTag.Keyword, "which-jobs-supported", new string[] { "completed", "not-completed" }),
                new IppAttribute(IppAttributeTag.Keyword, "output-mode-supported", OutputModes_ForColor),
                new IppAttribute(IppAttributeTag.Keyword, "output-mode-default", "auto")
            };

            // Entries are stored by name, so a wire name ends up with one attribute in Attributes,
            // and a later element with a name already used takes its place. The indexer on
            // conditionallyRequiredAttributeNames likewise accepts names already present, unlike
            // the Add calls elsewhere.
            foreach (var attr in newAttributes)
            {
                this.Attributes[attr.Name] = attr;
                conditionallyRequiredAttributeNames[attr.Name] = RequiredByIpp.AirPrint;
            }
        }

        /// <summary>
        /// The predicate keeps only the sizes a device has; when it drops the default size, the
        /// first kept one becomes media-col-default.
        /// </summary>
        public void SetMediaCols(Predicate<MediaCollection> predicate = null)
        {
            // GetMediaCols applies the predicate, and the same array becomes both the database and
            // the ready list.
            var mediaCols = MediaCollection.GetMediaCols(predicate);
            this.MediaColDatabase = mediaCols;
            this.MediaColReady = mediaCols;
            // Compares each collection's first attribute with the media default name, so
            // collections must carry their media key first. If the predicate removed the default,
            // the first remaining collection is used, and if none is left the default becomes
            // null.
            this.MediaColDefault = mediaCols.FirstOrDefault(x => x.First<IppAttribute>().GetValue<string>() == MediaCollection.GetMediaDefault()) ?? mediaCols.FirstOrDefault();
            this.MediaColSupported = new string[] { "media-type", "media-size", "media-top-margin", "media-left-margin", "media-right-margin", "media-bottom-margin", "media-source" };
            // Unlike the lists above, this is built from the whole MediaCollection.Database and
            // ignores the predicate. It has one x/y pair per entry plus a final collection whose
            // two dimensions are ranges from CustomMin to CustomMax.
            this.MediaSizeSupported = MediaCollection.Database
                .Select(item => new Collection { new IppAttribute(IppAttributeTag.Integer, "x-dimension", item.MediaSizeX), new IppAttribute(IppAttributeTag.Integer, "y-dimension", item.MediaSizeY) })
                .Concat(new Collection[] { new Collection() { new IppAttribute(IppAttributeTag.RangeOfInteger, "x-dimension", new RangeOfIntegers(MediaCollection.CustomMin.MediaSizeX, MediaCollection.CustomMax.MediaSizeX)), new IppAttribute(IppAttributeTag.RangeOfInteger, "y-dimension", new RangeOfIntegers(MediaCollection.CustomMin.MediaSizeY, MediaCollection.CustomMax.MediaSizeY)) } })  //custom size range
                .ToArray();
        }

        #endregion Airprint definitions

        /// <summary>
        /// Replaces every '*' with this machine's fully qualified host name when a '*' appears
        /// after the first character; otherwise it returns uri unchanged.
        /// </summary>
        private static string ReplaceWildCard(string uri)
        {
            if (uri.IndexOf('*') > 0)
            {
                var hostname = "localhost";
                try
                {
                    // GetHostName gives the short name and GetHostEntry resolves it to the full
                    // DNS name. If resolution throws, the short name stays, and if GetHostName
                    // itself throws, "localhost" is used.
                    hostname = Dns.GetHostName();
                    hostname = Dns.GetHostEntry(hostname).HostName;
                }
                catch { }
                return uri.Replace("*", hostname);
            }
            else return uri;
        }

        #region ipptools attributes
        /// <summary>
        /// Marks four supported lists as required at the V11 tier. It uses Add, so none of these
        /// names may be present yet when it is called.
        /// </summary>
        private void AddMoreIppToolTestsSupport()
        {
            conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated("CopiesSupported"), RequiredByIpp.V11);
            conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated("MediaSupported"), RequiredByIpp.V11);
            conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated("SidesSupported"), RequiredByIpp.V11);
            conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated("PrintQualitySupported"), RequiredByIpp.V11);
        }

        /// <summary>
        /// Called from the two-argument constructor; it adds the attributes that a supported
        /// operation brings with it.
        /// </summary>
        private void AddConditionalAttributes()
        {
            if (OperationsSupported.Any(x => x == IppOperation.HoldJob))
            {
                // Resets the default even when it is already set, but keeps an existing supported
                // list and fills one only when it is null.
                JobHoldUntilDefault = JobHoldUntilKeyword_Name.NoHold;
                JobHoldUntilSupported = JobHoldUntilSupported ?? new JobHoldUntilKeyword_Name[] { JobHoldUntilKeyword_Name.NoHold, JobHoldUntilKeyword_Name.Indefinite };
                // Add is used, so these names must not already be in
                // conditionallyRequiredAttributeNames when this runs.
                conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated("JobHoldUntilDefault"), RequiredByIpp.V11);
                conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated("JobHoldUntilSupported"), RequiredByIpp.V11);
                conditionallyRequiredAttributeNames.Add(IppFormatter.CamelCaseToDashSeparated("PagesPerMinuteColor"), RequiredByIpp.V11);
            }
            // Identify-Printer brings identify-actions-supported and identify-actions-default as
            // raw attributes at the V11 tier.
            if (OperationsSupported.Any(x => x == IppOperation.IdentifyPrinter))
            {
                var newAttributes = new IppAttribute[]
                {
                    new IppAttribute(IppAttributeTag.Keyword, "identify-actions-supported", new string[] {"sound", "display"}),
                    new IppAttribute(IppAttributeTag.Keyword, "identify-actions-default", new string[] {"sound"}),
                };
                foreach (var attr in newAttributes)
                {
                    this.Attributes[attr.Name] = attr;
                    conditionallyRequiredAttributeNames[attr.Name] = RequiredByIpp.V11;
                }
            }
        }

        #endregion ipptools attributes

        #region IPP reflected attributes support
        private class UriAttributeTransformer
        {
            private readonly string hostAndPort;

            public UriAttributeTransformer(CallContext callContext)
            {
                // A null callContext leaves hostAndPort null, which turns the rewrite off.
                this.hostAndPort = callContext?.Host;
            }

            public IppAttribute Transform(IppAttribute ia)
            {
                if (string.IsNullOrEmpty(this.hostAndPort))
                {
                    return ia;
                }

                // Only the part before the first colon is kept; the port of each original URI
                // survives because UriBuilder changes only Host.
                var host = hostAndPort.Split(':').First();
                switch (ia.Name)
                {
                    // These four names are the URI attributes set in the constructor and
                    // AddAttributes; any other attribute passes through untouched.
                    case "printer-uri-supported":
                    case "printer-icons":
                    case "printer-more-info":
                    case "printer-supply-info-uri":
                        try
                        {
                            // Each value is read as Uri[]. Any exception, such as a value that
                            // can't be read that way, falls through to the break, and the original
                            // attribute is returned.
                            Uri[] uris = ia.GetValue<Uri[]>().Select(x => new UriBuilder(x) { Host = host }.Uri).ToArray();
                            return new IppAttribute(IppAttributeTag.Uri, ia.Name, uris);
                        }
                        catch { }
                        break;
                }
                return ia;
            }
        }

        /// <summary>
        /// Built lazily on first access and cached in the static field for all instances.
        /// </summary>
        protected override Dictionary<string, IppAttributeAttribute> ReflectedIppAttributes
        {
            get
            {
                reflectedAttributes = reflectedAttributes ?? GetReflectedIppAttributes();
                return reflectedAttributes;
            }
        }
        #endregion IPP reflected attributes support

        #region server operations
        /// <summary>
        /// Refreshes the clock attributes, then prunes finished jobs. Candidates are gathered under
        /// one lock and removed under a second; a job that is already gone by then is simply not
        /// found by Remove.
        /// </summary>
        public override void Update()
        {
            this.PrinterCurrentTime = DateTimeOffset.Now;
            this.PrinterUpTime = this.GetSecondsElapsed();
            List<IppJobObject> expiredJobs;
            lock (Jobs)
            {
                // A job qualifies only when it is Aborted, Canceled or Completed and the timeout
                // has passed since its DateTimeAtProcessing.
                expiredJobs = Jobs
                    .Where(x => x.JobState == JobState.Aborted || x.JobState == JobState.Canceled || x.JobState == JobState.Completed)
                    .Where(x => DateTimeOffset.Now - x.DateTimeAtProcessing > TimeSpan.FromSeconds(MultipleOperationTimeOut))
                    .ToList();
            }
            lock (Jobs)
            {
                foreach (var job in expiredJobs)
                {
                    Jobs.Remove(job);
                }
                // Recomputed inside the lock so the count matches the list after removal.
                this.QueuedJobCount = Jobs.Count;
            }
        }

        public bool MatchPrinterUri(Uri uri)
        {
            if (this.SupportAirPrint && uri.AbsolutePath.StartsWith("/ipp/print"))
            {
                return true;
            }
            return this.PrinterUriSupported.Any(x => System.Uri.Compare(uri, x, UriComponents.Path, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Data goes to JobReleaser only when one is set and the job holds at least one byte; a
        /// null JobInfo makes the length test false. The job is marked released in every case.
        /// </summary>
        public void ReleaseJob(IppJobObject job)
        {
            var jobReleaser = this.JobReleaser;
            if (jobReleaser != null)
            {
                if (job.JobInfo?.JobDataStorage.JobDataLength > 0)
                {
                    jobReleaser.ReleaseJob(job);
                }
            }
            job.MarkJobAsReleased();
        }

        /// <summary>
        /// The public entry point. callContext may be null, which skips the root-path check in
        /// ValidateRequest and the host rewrite, and makes Basic authentication fail.
        /// </summary>
        public IppMessage ReplyTo(IppMessage request, CallContext callContext = null)
        {
            return ReplyToInternal(request, callContext);
        }

        /// <summary>
        /// Checks the first and last four bytes against the format: a pdf format needs "%PDF" at
        /// the start and "%EOF" as the last four bytes, and a urf format needs "UNIR" at the start.
        /// Data under four bytes and other formats pass. On failure the job is aborted with
        /// DocumentFormatError and false is returned.
        /// </summary>
        private bool CheckJobFormat(IppJobObject job)
        {
            var info = job.JobInfo;
            bool formatError = false;
            var data = info.JobDataStorage.GetBytes();
            if (data.Length > 3)
            {
                var tail = new byte[4];
                Array.Copy(data, data.Length - 4, tail, 0, tail.Length);
                // EndsWith is culture-sensitive and case-sensitive here, so "application/pdf"
                // matches while "application/PDF" doesn't.
                if (info.DocumentFormat?.EndsWith("pdf") == true)
                {
                    formatError |= !Encoding.UTF8.GetBytes("%PDF").SequenceEqual(data.Take(4));
                    formatError |= !Encoding.UTF8.GetBytes("%EOF").SequenceEqual(tail);
                }
                if (info.DocumentFormat?.EndsWith("urf") == true)
                {
                    formatError |= !Encoding.UTF8.GetBytes("UNIR").SequenceEqual(data.Take(4));
                }
            }
            if (formatError)
            {
                job.JobState = JobState.Aborted;
                job.JobStateReasons = new JobStateReasonsKeyword[] { JobStateReasonsKeyword.DocumentFormatError };
            }
            return !formatError;
        }

        /// <summary>
        /// Checks run in order and the first failure decides the status; e.g. a request with
        /// RequestId 0 reports ClientErrorBadRequest even when its operation is also unsupported.
        /// </summary>
        private IppStatusCode ValidateRequest(IppMessage request, Uri requestUri)
        {
            if (request.RequestId == 0)
            {
                return IppStatusCode.ClientErrorBadRequest;
            }

            // The lookup set is built once from OperationsSupported and reused by later requests.
            cachedOperationSupported = cachedOperationSupported ?? new HashSet<IppOperation>(this.OperationsSupported);
            if (!cachedOperationSupported.Contains(request.OperationId))
            {
                return IppStatusCode.ServerErrorOperationNotSupported;
            }

            if (requestUri != null && requestUri.AbsolutePath == "/" && request.OperationId != IppOperation.GetPrinterAttributes) //requests to the server root are only valid for Get-Printer-Attributes
            {
                return IppStatusCode.ClientErrorNotFound;
            }

            var ippAttributes = request.OperationAttributes; //section 4.1, bad-request, these two attributes must be required
            // The first two operation attributes must be the charset and then the natural
            // language, in exactly that order; fewer than two fails.
            if (ippAttributes.Count < 2)
            {
                return IppStatusCode.ClientErrorBadRequest;
            }
            if (ippAttributes[0].Name != @"attributes-charset" || ippAttributes[1].Name != @"attributes-natural-language")
            {
                return IppStatusCode.ClientErrorBadRequest;
            }
            // A request version equal to none of the parsed entries fails; e.g. 2.1 against 1.0,
            // 1.1 and 2.0.
            if (this.IppVersionsSupported.Select(x => new Version(x)).All(x => x != request.Version))
            {
                return IppStatusCode.ServerErrorVersionNotSupported;
            }
            // Accepted forms are printer-uri with job-id, or job-uri without job-id, in which case
            // printer-uri is optional. job-uri alone passes, while job-uri plus job-id without
            // printer-uri fails, and so does printer-uri with no job reference.
            if (JobRelatedOperations.Any(x => x == request.OperationId))    //these two attributes must be included in Job-related operations
            {
                if (request.GetOperationAttr(@"printer-uri") == null || request.GetOperationAttr(@"job-id") == null)
                {
                    if (request.GetOperationAttr(@"job-uri") == null)
                    {
                        return IppStatusCode.ClientErrorBadRequest;
                    }
                    if (request.GetOperationAttr(@"job-id") != null)
                    {
                        return IppStatusCode.ClientErrorBadRequest;
                    }
                }
            }
            else if (request.OperationId == IppOperation.CancelMyJobs)   //Cancel-My-Jobs
            {
                // Cancel-My-Jobs works on the requester's jobs, so it needs printer-uri and must
                // not name a single job by job-uri.
                if (request.GetOperationAttr(@"printer-uri") == null || request.GetOperationAttr(@"job-uri") != null)
                {
                    return IppStatusCode.ClientErrorBadRequest;
                }
            }
            else if (request.OperationAttributes.All(x => x.Name != @"printer-uri"))
            {
                return IppStatusCode.ClientErrorBadRequest;
            }

            // The format and compression checks come last, and each looks only at the operations
            // it applies to.
            if (!this.CheckDocumentFormat(request))
            {
                return IppStatusCode.ClientErrorDocumentFormatNotSupported;
            }

            if (!this.CheckCompressionFormat(request))
            {
                return IppStatusCode.ClientErrorCompressionNotSupported;
            }

            return IppStatusCode.StatusOk;
        }

        /// <summary>
        /// Applies to the document-carrying operations, Validate-Job and Get-Job-Attributes. An
        /// absent or empty format passes, and matching ignores case, so "Application/PDF" matches
        /// "application/pdf".
        /// </summary>
        private bool CheckDocumentFormat(IppMessage request)
        {
            if (request.OperationId == IppOperation.PrintJob ||
                request.OperationId == IppOperation.PrintUri ||
                request.OperationId == IppOperation.SendDocument ||
                request.OperationId == IppOperation.SendUri ||
                request.OperationId == IppOperation.ValidateJob ||
                request.OperationId == IppOperation.GetJobAttributes)
            {
                var formatAttr = request.GetOperationAttr("document-format");
                var formatRequested = formatAttr?.GetValue<string>();
                return string.IsNullOrEmpty(formatRequested) || DocumentFormatSupported.Any(x => string.Compare(x, formatRequested, StringComparison.OrdinalIgnoreCase) == 0);
            }
            return true;
        }

        /// <summary>
        /// An absent compression passes; a present value must be in CompressionSupported, which the
        /// constructor leaves with its single default element.
        /// </summary>
        private bool CheckCompressionFormat(IppMessage request)
        {
            if (request.OperationId == IppOperation.PrintJob ||
                request.OperationId == IppOperation.PrintUri ||
                request.OperationId == IppOperation.SendDocument ||
                request.OperationId == IppOperation.SendUri ||
                request.OperationId == IppOperation.ValidateJob)
            {
                var compressionAttr = request.GetOperationAttr("compression");
                var compressionRequest = compressionAttr?.GetValue<CompressionSupportedKeyword>();
                return !compressionRequest.HasValue || this.CompressionSupported.Any(x => x == compressionRequest.Value);
            }
            return true;
        }

        /// <summary>
        /// Returns the authenticated user name, or null when there is no authenticator, when the
        /// mode is None, or when the mode is none of the three handled. Basic mode without
        /// credentials throws UnauthorizedAccessException with "Unauthorized"; an authenticator
        /// returning null or empty throws it with "Forbidden", so a caller can tell the two apart.
        /// </summary>
        private string AuthenticateUser(CallContext callContext)
        {
            var userAuthenticator = this.UserAuthenticator;
            if (userAuthenticator != null)
            {
                switch (userAuthenticator.Mode)
                {
                    case UserAuthenciationMode.None:
                        return null;
                    case UserAuthenciationMode.Basic:
                    case UserAuthenciationMode.UrlEmbedded:
                        {
                            // UrlEmbedded skips this credential check and goes straight to
                            // Authenticate.
                            if (userAuthenticator.Mode == UserAuthenciationMode.Basic && (callContext == null || callContext.BasicCredential == null))
                            {
                                throw new UnauthorizedAccessException("Unauthorized");
                            }
                            var authenticatedUsername = userAuthenticator.Authenticate(callContext);
                            if (string.IsNullOrEmpty(authenticatedUsername))
                            {
                                throw new UnauthorizedAccessException("Forbidden");
                            }
                            return authenticatedUsername;
                        }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the reply with the validated status and the request's id and version. When a
        /// check fails, it returns at once with no attributes.
        /// </summary>
        private IppMessage ReplyToInternal(IppMessage request, CallContext callContext)
        {
            var status = this.ValidateRequest(request, callContext?.RequestUri);
            var reply = new IppMessage(status, request.RequestId, request.Version);
            if (reply.StatusCode != IppStatusCode.StatusOk)
            {
                return reply;
            }

            // SupportAirPrint wins over the version; otherwise 2.0 and later get V20 and earlier
            // versions get V11, so a 1.1 request gets V11.
            var requiredByIpp = this.SupportAirPrint ? RequiredByIpp.AirPrint : (request.Version >= new Version(2, 0)) ? RequiredByIpp.V20 : RequiredByIpp.V11;

            switch (request.OperationId)
            {
                case IppOperation.PrintJob:
                case IppOperation.CreateJob:
                    {
                        // Runs before the requesting-user-name check, so an authentication
                        // exception leaves ReplyTo even for a request that would be rejected as
                        // bad.
                        String authenticatedUsername = AuthenticateUser(callContext);

                        // the requesting-user-name attribute is required
                        var requestingUserNameAttr = request.GetOperationAttr(@"requesting-user-name");
                        // Creation is refused without requesting-user-name, after authentication
                        // has already passed.
                        if (requestingUserNameAttr == null)
                        {
                            reply.StatusCode = IppStatusCode.ClientErrorBadRequest;
                            break;
                        }

                        // Finishings values become dash-separated keywords joined with commas, and
                        // absent finishings leave null.
                        var finishingValues = request.GetJobAttr("finishings")?.GetValue<Finishings[]>();
                        string finishings = finishingValues == null ? null : string.Join(",", finishingValues.Select(x => x.CamelCaseToDashSeparated()).ToArray());
                        // Gathers what the job needs later. Mono is true when print-color-mode
                        // contains "mono" in any case, so both "monochrome" and "auto-monochrome"
                        // count. Copies and number-up default to 1, GetMedia resolves the media
                        // name, and the packed request and spooled data are kept with the job.
                        var info = new JobInfo
                        {
                            JobName = request.GetOperationAttr(@"job-name")?.GetValue<String>(),
                            OriginatingUsername = requestingUserNameAttr.GetValue<String>(),
                            AuthenticatedUsername = authenticatedUsername,
                            Media = GetMedia(request),
                            Finishings = finishings,
                            DocumentName = request.GetOperationAttr(@"document-name")?.GetValue<String>(),
                            DocumentFormat = request.GetOperationAttr("document-format")?.GetValue<String>(),
                            Mono = (request.GetJobAttr("print-color-mode")?.GetValue<String>() ?? "").IndexOf("mono", StringComparison.OrdinalIgnoreCase) >= 0,
                            DuplexRequested = request.GetJobAttr("sides")?.GetValue<String>(),
                            Copies = request.GetJobAttr("copies")?.GetValue<int>() ?? 1,
                            NumberUp = request.GetJobAttr("number-up")?.GetValue<int>() ?? 1,
                            IppProperties = this.PackJobAttributes(request),
                            JobDataStorage = request.JobDataStorage,
                        };
                        // Added under the lock right away, so Get-Jobs and job operations can find
                        // it even while it is held or pending.
                        var job = new IppJobObject(this, info) { };
                        lock (Jobs)
                        {
                            Jobs.Add(job);
                        }

                        // Only Print-Job carries the document; a Create-Job job waits for
                        // Send-Document, which goes through its HandelRequest.
                        if (request.OperationId == IppOperation.PrintJob)
                        {
                            // to support IPP Everywhere #PRINTJOB-INCOMPLETE-DOCUMENT-SINGLE
                            job.NumberOfDocuments = 1;

                            // to support IPP Everywhere #JOB-INITIAL-INCOMPLETE
                            var jobHoldUntil = request.GetJobAttr("job-hold-until")?.GetValue<string>();
                            // Precedence: a paused printer keeps the job pending with
                            // PrinterStopped; otherwise any job-hold-until other than no-hold
                            // holds it; only when neither applies is it released at once.
                            if (this.Paused)
                            {
                                job.JobState = JobState.Pending;
                                job.JobStateReasons = new JobStateReasonsKeyword[] { JobStateReasonsKeyword.PrinterStopped };
                            }
                            else if (jobHoldUntil != null && jobHoldUntil != "no-hold")
                            {
                                job.JobState = JobState.PendingHeld;
                                job.JobStateReasons = new JobStateReasonsKeyword[] { JobStateReasonsKeyword.JobHoldUntilSpecified };
                            }
                            else
                            {
                                this.ReleaseJob(job);
                            }
                        }

                        // The reply carries the new job's attributes at the reply tier.
                        reply.JobAttributes.AddRange(job.GetAttributes(true, requiredByIpp));
                        break;
                    }
                case IppOperation.GetJobs:
                    {
                        var limit = request.GetOperationAttr("limit");
                        // A limit below 1 counts as 1 and an absent limit means no limit, so limit
                        // 0 still returns one job.
                        int maxCount = limit == null ? int.MaxValue : Math.Max(1, limit.GetValue<int>());

                        var requestedAttributes = IppObject.GetExplictlyRequestedAttributeNames(request, out bool received);
                        // When the request lists no attribute names, or an empty list, only job-id
                        // and job-uri are returned for each job.
                        requestedAttributes = requestedAttributes == null || requestedAttributes.Length==0 ? new string[] { "job-id", "job-uri" } : requestedAttributes;

                        var myJobs = request.GetOperationAttr("my-jobs")?.GetValue<bool>() ?? false;
                        var requestingUserName = request.GetOperationAttr("requesting-user-name")?.GetValue<string>();
                        var whichJobs = request.GetOperationAttr("which-jobs")?.GetValue<WhichJobsKeyword>();
                        lock (Jobs)
                        {
                            foreach (var job in Jobs)
                            {
                                // my-jobs compares names ignoring case; when no
                                // requesting-user-name was sent, only jobs with a null originating
                                // name match.
                                if (myJobs)
                                {
                                    if (string.Compare(requestingUserName, job.JobOriginatingUserName, StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        continue;
                                    }
                                }

                                // Relies on JobState's numeric order: Completed keeps states at or
                                // above Canceled, and NotCompleted keeps those below it.
                                if (whichJobs.HasValue)
                                {
                                    if (whichJobs == WhichJobsKeyword.Completed && job.JobState < JobState.Canceled)
                                    {
                                        continue;
                                    }
                                    if (whichJobs == WhichJobsKeyword.NotCompleted && job.JobState >= JobState.Canceled)
                                    {
                                        continue;
                                    }
                                }

                                // Post-decrement: with limit 2, the first two matching jobs take
                                // maxCount from 2 to 1 and from 1 to 0, and the third finds 0 and
                                // stops the loop.
                                if (maxCount-- == 0)
                                {
                                    break;
                                }

                                reply.JobAttributes.AddRange(job.GetAttributes(received, requiredByIpp, requestedAttributes));
                            }
                        }
                        break;
                    }
                case IppOperation.GetPrinterAttributes:
                    {
                        var requestedAttributes = IppObject.GetExplictlyRequestedAttributeNames(request, out bool received);
                        var attributes = GetAttributes(received, requiredByIpp, requestedAttributes);
                        var uriTransformer = new UriAttributeTransformer(callContext);
                        // Unsupported-tagged attributes go to the unsupported group and the rest
                        // to the printer group with URI hosts rewritten; a non-empty unsupported
                        // group changes the status at the end.
                        reply.PrinterAttributes.AddRange(attributes.Where(x => x.Tag != IppAttributeTag.Unsupported).Select(x => uriTransformer.Transform(x)));
                        reply.UnsupportedAttributes.AddRange(attributes.Where(x => x.Tag == IppAttributeTag.Unsupported));
                        break;
                    }
                case IppOperation.SendDocument:      //include data (spool) into existing job -- operation
                case IppOperation.CancelJob:
                case IppOperation.GetJobAttributes:
                case IppOperation.HoldJob:
                case IppOperation.ReleaseJob:
                case IppOperation.SetJobAttributes:
                case IppOperation.CloseJob:
                    {
                        // A missing or unreadable job-id becomes -1 and a missing job-uri becomes
                        // null, and both are passed to Match for each job.
                        var jobId = request.GetOperationAttr(@"job-id")?.GetValueNoThrow<int>() ?? -1;
                        var jobUri = request.GetOperationAttr(@"job-uri")?.GetValueNoThrow<Uri>();
                        var lastDocument = request.GetOperationAttr(@"last-document")?.GetValue<Boolean>();
                        IppJobObject job = null;
                        lock (Jobs)
                        {
                            // Only the lookup holds the lock; HandelRequest runs after the lock is
                            // released.
                            job = Jobs.FirstOrDefault(x => x.Match(jobId, jobUri));
                        }

                        if (job == null)
                        {
                            // An unknown job yields ClientErrorNotPossible.
                            reply.StatusCode = IppStatusCode.ClientErrorNotPossible;
                            break;
                        }
                        job.HandelRequest(request, reply, callContext);
                        break;
                    }
                case IppOperation.CancelMyJobs:
                    {
                        // Without a readable requesting-user-name the request is bad.
                        var requestingUserName = request.GetOperationAttr("requesting-user-name")?.GetValueNoThrow<string>();
                        if (requestingUserName == null)
                        {
                            reply.StatusCode = IppStatusCode.ClientErrorBadRequest;
                            break;
                        }
                        lock (Jobs)
                        {
                            // Here the name must match exactly, case included, and only jobs below
                            // Canceled are handled. Every job writes into the same reply, and
                            // HandelRequest runs while the lock is held.
                            foreach (var job in Jobs.Where(x => x.JobOriginatingUserName == requestingUserName && x.JobState < JobState.Canceled))
                            {
                                job.HandelRequest(request, reply, callContext);
                            }
                        }
                        break;
                    }
                // These operations are not in OperationsSupported, so they normally stop in
                // ValidateRequest; this case answers them if they are ever added.
                case IppOperation.PrintUri:
                case IppOperation.SendUri:
                case IppOperation.RestartJob:
                    reply.StatusCode = IppStatusCode.ServerErrorOperationNotSupported;
                    break;
                case IppOperation.PausePrinter:
                case IppOperation.ResumePrinter:
                    {
                        // Goes through the Paused setter, so printer-state and
                        // printer-state-reasons follow the change.
                        this.Paused = request.OperationId == IppOperation.PausePrinter;
                        break;
                    }
                // Identify-Printer is answered with a console beep and an OK status.
                case IppOperation.IdentifyPrinter:
                    {
                        var message = request.GetOperationAttr("message")?.GetValue<string>();
                        var actions = request.GetOperationAttr("identify-actions")?.GetValue<string[]>();
                        Console.Beep();
                        break;
                    }
                // Everything Validate-Job checks was already done in ValidateRequest, so it just
                // returns the status.
                case IppOperation.ValidateJob:
                    break;
                default:
                    reply.StatusCode = IppStatusCode.ServerErrorOperationNotSupported;
                    break;
            }

            // For example, a Get-Printer-Attributes reply with printer-geo-location in its
            // unsupported group has StatusOk turned into StatusOkIgnoredOrSubstituedAttributes;
            // error statuses stay as they are.
            if (reply.UnsupportedAttributes.Count > 0 && (int)reply.StatusCode < IppStatusCodeCategory.ErrorInfomational) //successful status codes only
            {
                reply.StatusCode = IppStatusCode.StatusOkIgnoredOrSubstituedAttributes;
            }
            return reply;
        }

        /// <summary>
        /// Packs a copy of the request, holding its operation, printer and job attributes, for
        /// JobInfo.IppProperties.
        /// </summary>
        private string PackJobAttributes(IppMessage request)
        {
            var requestCopy = new IppMessage(request.OperationId) { Version = request.Version };
            // Clearing first keeps the copy to exactly the request's own operation attributes,
            // without any defaults the constructor may have added.
            requestCopy.OperationAttributes.Clear(); // not to use DefaultOperationAttributes()
            requestCopy.OperationAttributes.AddRange(request.OperationAttributes);
            requestCopy.PrinterAttributes.AddRange(request.PrinterAttributes);
            requestCopy.JobAttributes.AddRange(request.JobAttributes);
            return IppMessage.Pack(requestCopy);
        }

        /// <summary>
        /// Resolves the media name in this order: the media keyword, then the media-key inside
        /// media-col, then a database entry matching media-col's media-size. It returns null when
        /// nothing is given or nothing matches.
        /// </summary>
        private String GetMedia(IppMessage request)
        {
            var mediaKey = request.GetJobAttr("media")?.GetValue<String>();
            if (String.IsNullOrEmpty(mediaKey))
            {
                var mediaCol = request.GetJobAttr("media-col")?.GetValue<Collection>();
                if (mediaCol == null)
                {
                    // With neither media nor media-col, the null or empty media value is returned.
                    return mediaKey;
                }

                mediaKey = mediaCol.FirstOrDefault(x => x.Name == "media-key")?.GetValue<String>();
                if (!String.IsNullOrEmpty(mediaKey))
                {
                    return mediaKey;
                }

                var mediaSize = mediaCol.FirstOrDefault(x => x.Name == "media-size");
                // A media-col without media-size gives 0 for both dimensions, while a media-size
                // collection missing either dimension makes First throw InvalidOperationException;
                // e.g. x 21000 and y 29700 go to MatchDatabaseBySize unchanged.
                var X = mediaSize?.GetValue<Collection>()?.First(x => x.Name == "x-dimension").GetValue<int>() ?? 0;
                var Y = mediaSize?.GetValue<Collection>()?.First(x => x.Name == "y-dimension").GetValue<int>() ?? 0;
                mediaKey = MediaCollection.MatchDatabaseBySize(X, Y)?.MediaKey;
            }
            return mediaKey;
        }

        #endregion server operations
    }
}
