// Stand-in for the maker's ElteLix.AssetManagement library: the library's logging hook. Every
// call is forwarded to the ILogger set with SetLogger; without one, nothing is written.
using System;

namespace ElteLix.AssetManagement.Library.Logging
{
    public static class Logger
    {
        private static volatile ILogger current;

        /// <summary>
        /// Sets the logger that receives the library's messages; null stops forwarding.
        /// </summary>
        public static void SetLogger(ILogger logger)
        {
            current = logger;
        }

        public static void LogVerbose(string messageFormat, params object[] args)
        {
            current?.LogVerbose(messageFormat, args);
        }

        public static void Log(string messageFormat, params object[] args)
        {
            current?.Log(messageFormat, args);
        }

        public static void LogError(Exception exception, string messageFormat, params object[] args)
        {
            current?.LogError(exception, messageFormat, args);
        }

        public static void LogError(string messageFormat, params object[] args)
        {
            current?.LogError(messageFormat, args);
        }
    }
}
