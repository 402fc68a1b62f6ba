/*
 * Routes the library's report calls to the static core Logger and keeps the core's verbose flag in
 * step with the chosen level. Warnings and info lines both go out through Logger.Log. Each
 * appender is wrapped as a core logger, and its own verbose flag is copied from the level only at
 * the moment it is added.
 */
using System;
using System.Linq;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.Library
{
    /// <summary>
    /// The library's log calls, written to the core Logger. Appenders are added to it as loggers.
    /// </summary>
    public static class Log
    {
        private static LogLevel _loggingLevel = LogLevel.Info;

        /// <summary>
        /// Debug and Trace include the verbose lines.
        /// </summary>
        public static LogLevel LoggingLevel
        {
            get { return _loggingLevel; }
            set
            {
                _loggingLevel = value;
                Logger.IncludeVerbose = value >= LogLevel.Debug;
            }
        }

        public static void AddAppender(ILogAppender appender)
        {
            if (appender == null) throw new ArgumentNullException("appender");
            // An appender already wrapped, compared by reference, is not added again, so it does
            // not receive each line twice.
            if (Logger.GetLoggers().OfType<LogAppenderLogger>().Any(x => x.Appender == appender)) return;
            Logger.AddLogger(new LogAppenderLogger(appender, Logger.SourceName) { IncludeVerbose = _loggingLevel >= LogLevel.Debug });
        }

        public static void ReportError(string format, params object[] args)
        {
            Logger.LogError(format, args);
        }

        public static void ReportWarning(string format, params object[] args)
        {
            Logger.Log(format, args);
        }

        public static void ReportInfo(string format, params object[] args)
        {
            Logger.Log(format, args);
        }

        public static void ReportDebug(string format, params object[] args)
        {
            Logger.LogVerbose(format, args);
        }
    }
}
