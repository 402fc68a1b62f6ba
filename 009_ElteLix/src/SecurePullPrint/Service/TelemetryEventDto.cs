/*
 * Data contract for one telemetry event: identifiers, event name, timestamp, source details and a
 * free-form MetricsData dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Every member except SourceVersion, SourceOS and SourceOSVersion is marked IsRequired, so the
    /// data contract serializer throws when deserializing input that lacks one of them. MetricsData
    /// holds object values, so non-primitive values placed in it must be known to the serializer.
    /// </summary>
    [DataContract]
    public class TelemetryEventDto
    {
        /// <summary>
        /// RecordId
        /// </summary>
        [DataMember(IsRequired = true)]
        public Guid RecordId { get; set; }

        /// <summary>
        /// CustomerId
        /// </summary>
        [DataMember(IsRequired = true)]
        public Guid CustomerId { get; set; }

        /// <summary>
        /// EventName
        /// </summary>
        [DataMember(IsRequired = true)]
        public string EventName { get; set; }

        /// <summary>
        /// Timestamp
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Source
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Source { get; set; }

        /// <summary>
        /// SourceVersion
        /// </summary>
        [DataMember]
        public string SourceVersion { get; set; }

        /// <summary>
        /// SourceOS
        /// </summary>
        [DataMember]
        public string SourceOS { get; set; }

        /// <summary>
        /// SourceOSVersion
        /// </summary>
        [DataMember]
        public string SourceOSVersion { get; set; }

        /// <summary>
        /// MetricsData
        /// </summary>
        [DataMember(IsRequired = true)]
        public Dictionary<string, object> MetricsData { get; set; }
    }
}
