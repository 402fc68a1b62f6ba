/*
 * Records a printer release event with a time stored in sortable form.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Runtime.Serialization;
    using ElteLix.SecurePullPrint.Core;

    public class ReleaseActivity
    {
        /// <summary>
        /// Sortable text keeps whole seconds only.
        /// </summary>
        [DataMember(Name = "UtcTime")]
        private string utcTime;

        public DateTime UtcTime
        {
            get
            {
                // Returns DateTime.MinValue when the text is missing or does not parse.
                return utcTime.SortableToDateTime();
            }

            set
            {
                // Fractional seconds are lost on this write.
                utcTime = value.SortableToString();
            }
        }

        [DataMember]
        public Guid? ReleaseId { get; set; }

        [DataMember]
        public string PrinterAddress { get; set; }

        [DataMember]
        public Guid? PrinterAssetId { get; set; }

        [DataMember]
        public string PrinterMakeAndModel { get; set; }

        [DataMember]
        public string PrinterFriendlyName { get; set; }

        [DataMember]
        public string LastDocumentName { get; set; }
    }
}
