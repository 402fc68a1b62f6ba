using System;

namespace ElteLix.PrintAgent.Logging
{
    /// <summary>
    /// The print-agent library's log calls, passed on to the core Logger so they reach the log the
    /// program has set up.
    /// </summary>
    public static class Logger
    {
        public static string SourceName => ElteLix.SecurePullPrint.Core.Logger.SourceName;

        public static bool IncludeVerbose
        {
            get { return ElteLix.SecurePullPrint.Core.Logger.IncludeVerbose; }
            set { ElteLix.SecurePullPrint.Core.Logger.IncludeVerbose = value; }
        }

        public static void Log(string messageFormat, params object[] args)
        {
            ElteLix.SecurePullPrint.Core.Logger.Log(messageFormat, args);
        }

        /// <summary>
        /// The core log has no warning level; warnings are written as information.
        /// </summary>
        public static void LogWarning(string messageFormat, params object[] args)
        {
            ElteLix.SecurePullPrint.Core.Logger.Log(messageFormat, args);
        }

        public static void LogVerbose(string messageFormat, params object[] args)
        {
            ElteLix.SecurePullPrint.Core.Logger.LogVerbose(messageFormat, args);
        }

        public static void LogError(string messageFormat, params object[] args)
        {
            ElteLix.SecurePullPrint.Core.Logger.LogError(messageFormat, args);
        }

        public static void LogError(Exception exception, string messageFormat = null, params object[] args)
        {
            ElteLix.SecurePullPrint.Core.Logger.LogError(exception, messageFormat, args);
        }
    }
}
