/*
 * Defines a user-facing notification that is serialized with data contracts. Its time is stored as
 * a round-trip string.
 */
namespace ElteLix.SecurePullPrint.Core
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class Notification
    {
        /// <summary>
        /// The only serialized form of the time, so Kind and full precision survive.
        /// </summary>
        [DataMember(Name = "UtcTime")]
        private string _utcTime;

        /// <summary>
        /// The serializer does not run this constructor, so a deserialized instance keeps the
        /// identifier and time from the data. A missing time reads back as DateTime.MinValue.
        /// </summary>
        public Notification()
        {
            this.Identifier = Guid.NewGuid();
            this.UtcTime = DateTime.UtcNow;
        }

        [DataMember(IsRequired = true)]
        public Guid Identifier { get; set; }

        public DateTime UtcTime
        {
            get
            {
                return _utcTime.RoundTripToDateTime();
            }

            set
            {
                _utcTime = value.RoundTripToString();
            }
        }

        [DataMember(IsRequired = true)]
        public string UserName { get; set; }

        [DataMember]
        public string DomainName { get; set; }

        [DataMember]
        public NotificationType Type { get; set; }

        [DataMember]
        public string MessageCode { get; set; }

        [DataMember]
        public Dictionary<string, string> MessageParameters { get; set; }

        [DataMember]
        public string LocalizedMessage { get; set; }

        /// <summary>
        /// Falls back to the code when no localized text is present, and returns null if both are
        /// null.
        /// </summary>
        public override string ToString()
        {
            return this.LocalizedMessage ?? this.MessageCode;
        }
    }
}
