/*
 * Static front end that fans every log call out to a list of ILogger sinks. It starts with a
 * trace-only logger until InitializeDefaultLogging swaps in trace plus file logging. The list is
 * replaced and never changed in place, so a foreach that is already running keeps iterating the
 * list it started with. SourceName stays null until initialization and blocks a second
 * initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.Core
{
    public static class Logger
    {
        private static readonly object LockObj = new object();
        private static List<ILogger> _loggers = new List<ILogger> { new TraceLogger("noname") };
        private static bool _includeVerbose;

        public static string SourceName { get; private set; }

        private static void ThrowOnReinitialization()
        {
            // A second InitializeDefaultLogging call throws, even if the first one fell back to
            // trace-only logging.
            if (SourceName != null) throw new InvalidOperationException("Logging cannot be re-initialized");
        }

        public static void InitializeDefaultLogging(string sourceName, string logFolderPath, bool includeVerbose)
        {
            if (string.IsNullOrWhiteSpace(sourceName)) throw new ArgumentException("sourceName");
            lock (LockObj)
            {
                ThrowOnReinitialization();
                try
                {
                    // The file logger has autoflush on and rotates once a file passes 32 MiB
                    // (1024*1024*32 = 33,554,432 bytes).
                    _loggers = new List<ILogger>
                    {
                        new TraceLogger(sourceName, true),
                        new FileLogger(sourceName, logFolderPath, includeVerbose, // verbose
                            true, // autoflush
                            1024 * 1024 * 32)
                    }; // log every 32Mb
                }
                catch (Exception)
                {
                    // If building the file logger throws, for example on a blank folder path,
                    // logging continues with the trace logger alone.
                    _loggers = new List<ILogger> { new TraceLogger(sourceName, true) };
                }

                _includeVerbose = includeVerbose;
                SourceName = sourceName;
            }
        }

        public static void AddLogger(ILogger logger)
        {
            if (logger == null) throw new ArgumentNullException("logger");

            // Building a new list instead of calling Add keeps the replace-not-modify rule that
            // the log methods rely on.
            _loggers = new List<ILogger>(_loggers) { logger };
        }

        public static void RemoveLogger(ILogger logger)
        {
            _loggers = _loggers.Where(x => x != logger).ToList();
        }

        public static void LogError(string messageFormat, params object[] args)
        {
            foreach (var logger in _loggers)
                logger.LogError(messageFormat, args);
        }

        public static void LogError(Exception exception, string messageFormat = null, params object[] args)
        {
            foreach (var logger in _loggers)
                logger.LogError(exception, messageFormat ?? string.Empty, args);
        }

        public static void Log(string messageFormat, params object[] args)
        {
            foreach (var logger in _loggers)
                logger.Log(messageFormat, args);
        }

        public static void LogVerbose(string messageFormat, params object[] args)
        {
            foreach (var logger in _loggers)
                logger.LogVerbose(messageFormat, args);
        }

        public static bool IncludeVerbose
        {
            get => _includeVerbose;
            set
            {
                _includeVerbose = value;
                lock (LockObj)
                {
                    // The new value is pushed to every current logger; loggers added later keep
                    // their own setting.
                    _loggers.ForEach(logger => logger.IncludeVerbose = _includeVerbose);
                }
            }
        }

        public static ILogger[] GetLoggers()
        {
            lock (LockObj)
            {
                // Returns a snapshot array, so callers cannot change the live list.
                return _loggers.ToArray();
            }
        }
    }
}
