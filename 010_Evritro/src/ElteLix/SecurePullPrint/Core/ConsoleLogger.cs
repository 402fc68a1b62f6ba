namespace ElteLix.SecurePullPrint.Core
{
    using System;

    /// <summary> Produces a logging support package that will log to the console </summary>
    public sealed class ConsoleLogger : FormattedLogger
    {
        public ConsoleLogger(string sourceName)
        {
            SourceName = sourceName;
            // Verbose messages are off by default.
            IncludeVerbose = false;
        }

        public ConsoleLogger(string sourceName, bool includeVerbose)
        {
            SourceName = sourceName;
            IncludeVerbose = includeVerbose;
        }

        /// <summary>
        /// Writes the already formatted text to standard output; messageType is ignored here.
        /// </summary>
        protected override void Log(MessageType messageType, string message)
        {
            Console.WriteLine(message);
        }
    }
}
