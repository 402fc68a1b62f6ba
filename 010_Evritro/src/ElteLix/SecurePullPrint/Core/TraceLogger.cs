/*
 * A FormattedLogger sink that writes every formatted line to System.Diagnostics.Trace, whatever
 * its message type. Verbose lines still depend on IncludeVerbose, which is off unless the second
 * constructor sets it.
 */
using System.Diagnostics;

namespace ElteLix.SecurePullPrint.Core
{
    public sealed class TraceLogger : FormattedLogger
    {
        public TraceLogger(string sourceName)
        {
            SourceName = sourceName;
            IncludeVerbose = false;
        }

        public TraceLogger(string sourceName, bool includeVerbose)
        {
            SourceName = sourceName;
            IncludeVerbose = includeVerbose;
        }

        protected override void Log(MessageType messageType, string message)
        {
            Trace.WriteLine(message);
        }
    }
}
