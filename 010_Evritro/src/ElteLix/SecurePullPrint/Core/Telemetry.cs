/*
 * Defines a telemetry event that carries named numeric metrics, and an in-process publisher that
 * raises an event for each report. The extension methods build events by summing long values under
 * metric names, can expand a dotted name into its rolled-up prefixed names, and then pass the
 * event to ITelemetry.ReportEvent. Telemetry.Default is a shared publisher whose subscribers
 * receive each event synchronously on the reporting thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.Core
{
    public class TelemetryEvent
    {
        public static readonly string PrintScoutPrintEventName = "Print (Scout)";
        public static readonly string PrintScoutPrintSystemEventName = "PrintSystem (Scout)";

        public TelemetryEvent(string eventName)
        {
            EventName = eventName;
            DateTime = DateTimeOffset.UtcNow;
        }

        public string EventName { get; set; }

        public DateTimeOffset DateTime { get; set; }

        /// <summary>
        /// Null until the first AddMetricData call creates it.
        /// </summary>
        public Dictionary<string, object> MetricData { get; set; }


        public override string ToString()
        {
            return string.Format("{0} MetricData count: {1}", EventName, MetricData?.Count ?? 0);
        }
    }

    public class TelemetryEventArgs : EventArgs
    {
        public TelemetryEvent Event { get; }

        public TelemetryEventArgs(TelemetryEvent telemetryEvent)
        {
            Event = telemetryEvent;
        }
    }

    public class Telemetry : ITelemetry, ITelemetryEventPublisher
    {
        public static readonly Telemetry Default = new Telemetry();

        public void ReportEvent(TelemetryEvent telemetryEvent)
        {
            // With no subscribers the event is dropped without any error.
            EventReported?.Invoke(this, new TelemetryEventArgs(telemetryEvent));
        }

        public event EventHandler<TelemetryEventArgs> EventReported;
    }

    public static class TelemetryEventExtensions
    {
        /// <summary>
        /// Keeps the last segment and pairs it with each shorter prefix of the leading segments.
        /// For "a.b.c.d" it yields "a.d", "a.b.d", then "a.b.c.d"; a name with one or two segments
        /// yields only itself.
        /// </summary>
        public static IEnumerable<string> Expand(string dottedMetricName)
        {
            var segments = dottedMetricName.Split('.');
            for (var count = 1; count < segments.Length - 1; ++count)
            {
                var name = string.Join(".", segments.Take(count)) + "." + segments.Last();
                yield return name;
            }

            yield return dottedMetricName;
        }

        public static TelemetryEvent AddMetricData(this TelemetryEvent te, IEnumerable<string> metricNames, long value)
        {
            var metricData = te.MetricData ??= new Dictionary<string, object>();
            foreach (var name in metricNames)
                if (!metricData.TryGetValue(name, out var existing))
                {
                    metricData[name] = value;
                }
                else
                {
                    // Summing needs an existing long value; anything else throws, and names
                    // handled earlier in the loop stay updated.
                    if (!(existing is long lngValue))
                        throw new InvalidOperationException("Existing value is not 'long' integer");
                    metricData[name] = lngValue + value;
                }

            return te;
        }

        public static TelemetryEvent AddMetricData(this TelemetryEvent te, string metricName, long value,
            bool expandMetricName = false)
        {
            var nameSet = expandMetricName ? Expand(metricName) : new[] { metricName };
            return te.AddMetricData(nameSet, value);
        }


        public static void ReportSecureDirectPrint(this ITelemetry telemetry, Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinterQueueType queueType, int pages)
        {
            string driverType;
            switch (queueType)
            {
                case Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinterQueueType.Windows:
                    driverType = "Windows Manufacturer Driver";
                    break;
                case Evritro.Mps.SecurePullPrint.Interfaces.DirectPrinterQueueType.Ipp:
                    driverType = "IPP";
                    break;
                default:
                    driverType = null;
                    break;
            }

            // Only Windows and IPP queues are reported; other queue types produce no event.
            if (driverType == null)
                return; // Other queue types are not reported

            // Other layers publish ./Managed and ./Unmanaged to also distinguish between underlying print systems
            var docRms = $"All.Direct Print.Managed.{driverType}.Documents Submitted";
            var pageRms = $"All.Direct Print.Managed.{driverType}.Pages Submitted";
            // With expansion, each metric is also added at every shorter level. For example,
            // All.Documents Submitted, All.Direct Print.Documents Submitted and All.Direct
            // Print.Managed.Documents Submitted each gain 1.
            var te = new TelemetryEvent(TelemetryEvent.PrintScoutPrintEventName).AddMetricData(docRms, 1, true)
                .AddMetricData(pageRms, pages, true);
            telemetry.ReportEvent(te);
        }

        public static void ReportUiTelemetryEvent(this ITelemetry telemetry, string eventPropertyName, long value)
        {
            // No expansion here: the value is stored under the given name only.
            var te = new TelemetryEvent(TelemetryEvent.PrintScoutPrintEventName).AddMetricData(eventPropertyName, value);
            telemetry.ReportEvent(te);
        }
    }
}
