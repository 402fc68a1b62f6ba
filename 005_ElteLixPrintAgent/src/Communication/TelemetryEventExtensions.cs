using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// Dotted notation extensions
    /// </summary>
    public static class TelemetryEventExtensions
    {
        /// <summary>
        /// Expand given dotted metric name.
        /// </summary>
        /// <param name="dottedMetricName">The dotted metric name to expand.</param>
        /// <returns>expanded metric names</returns>
        /// <remarks>
        /// eg. given "Exsharp.Debugging.Assert"
        ///         expandedMetricNames = {
        ///             "Exsharp.Assert"
        ///             "Exsharp.Debugging.Assert"
        ///         }
        /// eg. given "Exsharp.Debugging.PaperJam.NotifiedUser"
        ///         expandedMetricNames = {
        ///             "Exsharp.NotifiedUser"
        ///             "Exsharp.Debugging.NotifiedUser"
        ///             "Exsharp.Debugging.PaperJam.NotifiedUser"
        ///         }
        /// </remarks>
        public static IEnumerable<string> Expand(string dottedMetricName)
        {
            // Splitting runs only when the result is first enumerated, so a null name throws
            // there, not here. Example: "A.B.C" yields "A.C", then "A.B.C". A name without dots,
            // or with exactly one, yields only itself.
            string[] segments = dottedMetricName.Split('.');
            // The loop stops before the last prefix, so the full name is yielded once, by the
            // final line.
            for(int count = 1; count < segments.Length - 1; ++count)
            {
                string prefix = String.Join(".", segments.Take(count));
                yield return prefix + "." + segments.Last();
            }
            yield return dottedMetricName;
        }

        /// <summary>
        /// Add specified metricData.
        /// </summary>
        /// <param name="te">The telemetry event</param>
        /// <param name="metricNames">metric names to add.</param>
        /// <param name="value">value</param>
        /// <returns>TelemetryEvent</returns>
        /// <remarks>
        /// Add the specified value to the given metric names.
        /// If the existing metric does not exists, assign 'value'.
        /// Otherwise, 'value' is added.
        /// </remarks>
        public static TelemetryEvent AddMetricData(this TelemetryEvent te, IEnumerable<string> metricNames, long value)
        {
            // The dictionary is created on first use. A null te throws here.
            te.MetricData = te.MetricData ?? new Dictionary<string, object>();
            var md = te.MetricData;
            // A name repeated in metricNames gets the value added once per occurrence.
            foreach (var metricName in metricNames)
            {
                if (!md.TryGetValue(metricName, out object existing_value))
                {
                    md[metricName] = value;
                }
                else
                {
                    // The existing entry must be a boxed long. An int or other type stored by
                    // other code throws rather than being summed.
                    if (!(existing_value is long a))
                    {
                        throw new InvalidOperationException("Existing value is not 'long' integer");
                    }
                    // In the default unchecked context, a sum beyond long.MaxValue wraps around.
                    md[metricName] = a + value;
                }
            }
            return te;
        }

        /// <summary>
        /// Add specified metricData.
        /// </summary>
        /// <param name="te">The telemetry event</param>
        /// <param name="metricName">the metric name to add.</param>
        /// <param name="value">value</param>
        /// <param name="expandMetricName">
        /// true for dotted metric names to expand
        /// otherwise, no expansion is performed.
        /// </param>
        /// <returns>TelemetryEvent</returns>
        /// <remarks>
        /// Data is added with the dotted metric names and other forms of 'expansion'.
        /// </remarks>
        /// <see href="AddMetricData(this TelemetryEvent te, IEnumerable&lt;string&gt; metricNames, long value)"/>
        /// <see href="Expand(string dottedMetricName)"/>
        public static TelemetryEvent AddMetricData(this TelemetryEvent te, string metricName, long value, bool expandMetricName = false)
        {
            // Without expansion, only the given name is updated.
            IEnumerable<string> metricNames = expandMetricName ? Expand(metricName) : new[] { metricName };
            return te.AddMetricData(metricNames, value);
        }
    }
}
