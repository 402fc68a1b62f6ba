/*
 * Adds a file log appender in the Logs folder under the application data path for the named
 * process, and returns it so the caller can dispose it at shutdown.
 */
using System;
using System.IO;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    public static class LoggingHelper
    {
        public static IDisposable InitLogging(string sourceName)
        {
            FileLogAppender fileLogger = null;
            try
            {
                var logFilePath = Path.Combine(KeyValueStorage.ApplicationDataPath, "Logs");
                fileLogger = new FileLogAppender(sourceName, logFilePath, true, true, 128L * 1024 * 1024);
                // If the appender is disposed right after construction, or its constructor throws,
                // no appender is added and only a warning is logged. The return value may then be
                // null or the disposed instance, so callers dispose it with ?..
                if (fileLogger.IsDisposed)
                {
                    throw new Exception("Failed to create a file logger for " + sourceName);
                }
                Log.AddAppender(fileLogger);
            }
            catch (Exception x)
            {
                Log.ReportWarning("[LoggingHelper.InitLogging] Switch to stdout logging due to an exception: {0}", x.Message);
            }
            Log.ReportInfo("[LoggingHelper.InitLogging] Initialized at {0}", DateTime.Now);

            return fileLogger;
        }
    }
}
