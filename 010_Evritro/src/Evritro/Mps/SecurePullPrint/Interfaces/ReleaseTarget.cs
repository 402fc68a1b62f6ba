/*
 * Records a printer that was released to, along with its last use and use count.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System;
    using System.Runtime.Serialization;
    using ElteLix.SecurePullPrint.Core;

    [DataContract]
    public class ReleaseTarget
    {
        [DataMember]
        public string PrinterAddress { get; set; }

        [DataMember]
        public Guid? AssetId { get; set; }

        [DataMember]
        public string MakeAndModel { get; set; }

        [DataMember]
        public string FriendlyName { get; set; }

        [DataMember]
        public string LastDocumentName { get; set; }

        /// <summary>
        /// Stored as sortable text, so only whole seconds are kept.
        /// </summary>
        [DataMember(Name = "LastUseUtcTime")]
        private string lastUseUtcTime;

        public DateTime LastUseUtcTime
        {
            get
            {
                // Returns DateTime.MinValue when the text is missing or unparseable, for example
                // on a target that has never been used.
                return lastUseUtcTime.SortableToDateTime();
            }

            set
            {
                lastUseUtcTime = value.SortableToString();
            }
        }

        [DataMember]
        public int UseCount { get; set; }
    }
}
