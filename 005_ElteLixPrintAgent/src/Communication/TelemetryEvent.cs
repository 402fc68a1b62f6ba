/*
 * Telemetry record posted as JSON by ReportTelemetryEvent: an event name, an optional time and
 * named metric values.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.PrintAgent.Communication
{
    public class TelemetryEvent
    {
        public string EventName { get; set; }
        public DateTimeOffset? DateTime { get; set; }
        public Dictionary<string, object> MetricData { get; set; }
    }
}
