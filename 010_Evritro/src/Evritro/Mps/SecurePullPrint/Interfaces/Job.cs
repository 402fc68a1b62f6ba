/*
 * Data contracts for a print job: Job carries identity, submission time, user, document and
 * content details, options, cost and assorted flags, with some members held only in memory.
 * IppJobOptions is an immutable set of colour, sides and copies that maps the IPP sides keyword to
 * a DuplexMode. JobCost records an account, a cost and a balance, and JobCostForLocalUi adds the
 * account's details.
 */
using System;
using System.Runtime.Serialization;
using ElteLix.SecurePullPrint.Core;

namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    [DataContract]
    public class Job
    {
        [DataMember]
        public Guid Identifier { get; set; }

        /// <summary>
        /// The wire form is this string, written under the name SubmittedTime; the DateTime
        /// property below has no DataMember and only converts to and from it.
        /// </summary>
        [DataMember(Name = "SubmittedTime")]
        string submittedTime;

        public DateTime SubmittedTime
        {
            get
            {
                return submittedTime.RoundTripToDateTime();
            }
            set
            {
                submittedTime = value.RoundTripToString();
            }
        }

        [DataMember]
        public Guid? Customer { get; set; }

        [DataMember]
        public string SourceMachine { get; set; }

        [DataMember]
        public User User { get; set; }

        /// <summary>
        /// Not a data member, so it is never serialized; the same holds for policyBlocked,
        /// JobDataProvider, IppJobOptions and DirectPrinter.
        /// </summary>
        string metaData;

        public string MetaData
        {
            get { return metaData; }
            set { metaData = value; }
        }

        [DataMember]
        public string DocumentName { get; set; }

        [DataMember]
        public Application Application { get; set; }

        [DataMember]
        public Contents Contents { get; set; }

        [DataMember]
        public SupportedOptions SupportedOptions { get; set; }

        /// <summary>
        /// Omitted from output when null rather than written as null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public SubmittedOptions SubmittedOptions { get; set; }

        bool policyBlocked;

        public bool PolicyBlocked
        {
            get { return policyBlocked; }
            set { policyBlocked = value; }
        }

        public IJobDataProvider JobDataProvider { get; set; }

        /// <summary>
        /// Written only when true; false is left out and reads back as false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsTestJob { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsDirectJob { get; set; }

        [DataMember]
        public JobSource Source { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string IppAttributes { get; set; }
        
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string DataPrivacyRegion { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public DelegatePrint DelegatePrint { get; set; }

        /// <summary>
        /// IsRequired is false but EmitDefaultValue is left on, so a null value is still written.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string JobPdl { get; set; }

        [DataMember(IsRequired = false)]
        public int? JobFlags { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public JobCost JobCost { get; set; }

        /// <summary>
        /// Written even when it is zero.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int JobState { get; set; }

        public IppJobOptions IppJobOptions { get; set; }

        public DirectPrinter DirectPrinter { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public ValidateJobResponse ValidateJobResponse { get; set; }

        [DataMember(IsRequired = false)]
        public bool IsCmekEncrypted { get; set; }

        /// <summary>
        /// Members with an Order are written after all members without one, so this comes just
        /// before OpenIdLoginEmail at the end.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2)]
        public string RawJobMetadata { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public string OpenIdLoginEmail { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string PoliciesViolated { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool ServerlessCopy { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IsSelfInitiatedJob { get; set; }

        /// <summary>
        /// A name shorter than the limit is returned whole; otherwise the first limit-3 characters
        /// are kept and "..." added, so the result is exactly the limit. With 32, a 40-character
        /// name keeps 29 characters plus "...", and a name of exactly 32 is cut the same way.
        /// </summary>
        public string GetDocumentName(int ellipsisedIn = 32)
        {
            // Clamps the limit to at least 3 so Substring never gets a negative length; at 3 any
            // name of three or more characters becomes just "...".
            ellipsisedIn = Math.Max(ellipsisedIn, 3);
            // A null name is treated as empty and comes back as "".
            var doc = DocumentName ?? "";
            if (doc.Length < ellipsisedIn)
            {
                return doc;
            }

            return doc.Substring(0, ellipsisedIn - 3) + "...";
        }
    }

    ///<summary>
    /// Critical finishing options for printing an IPP job
    /// </summary>
    public class IppJobOptions
    {
        /// <summary>
        /// Sides is stored as given without checking it against the IPP keywords.
        /// </summary>
        public IppJobOptions(bool color, string sides, int? copies = null)
        {
            Color = color;
            Sides = sides;
            Copies = copies;
        }

        public bool Color { get; }

        /// <summary>
        /// 'one-sided', 'two-sided-long-edge', or 'two-sided-short-edge' per IPP and the SPS job submission API
        /// </summary>
        public string Sides { get; }

        /// <summary>
        /// The number of copies to print, or null if not specified.
        /// </summary>
        public int? Copies { get; }

        /// <summary>
        /// True for any Sides value starting with "two-sided" (case-sensitive); null gives false.
        /// </summary>
        public bool Duplex => Sides?.StartsWith("two-sided") ?? false;

        public override string ToString()
        {
            return $"Color:{Color} Sides:{Sides} Copies:{Copies}";
        }

        /// <summary>
        /// Only the two exact two-sided keywords map to an edge; null or any other value yields
        /// Simplex, so an unknown value like "two-sided-x" gives Duplex true but Simplex here.
        /// </summary>
        public DuplexMode GetDuplexMode()
        {
            DuplexMode duplexMode = DuplexMode.Simplex;
            switch (Sides)
            {
                case "two-sided-long-edge":
                    duplexMode = DuplexMode.LongEdge;
                    break;
                case "two-sided-short-edge":
                    duplexMode = DuplexMode.ShortEdge;
                    break;
                default:
                    duplexMode = DuplexMode.Simplex;
                    break;
            }
            return duplexMode;
        }
    }

    [DataContract]
    public class JobCost
    {
        [DataMember]
        public Guid? AccountId { get; set; }

        [DataMember]
        public decimal? Cost { get; set; }

        [DataMember]
        public decimal? EffectiveBalance { get; set; }

        /// <summary>
        /// A null account and cost print as just ":".
        /// </summary>
        public override string ToString()
        {
            return $"{AccountId}:{Cost}";
        }
    }

    [DataContract]
    public class JobCostForLocalUi : JobCost
    {
        [DataMember]
        public Account AccountDetail { get; set; }
    }
}
