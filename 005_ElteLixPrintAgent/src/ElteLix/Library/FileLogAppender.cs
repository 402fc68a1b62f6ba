using ElteLix.SecurePullPrint.Core;

namespace ElteLix.Library
{
    /// <summary>
    /// Hands the log lines to a core FileLogger writing logFolder/sourceName.log (its rotation and
    /// archive). When the file cannot be opened the logger is disposed at once (IsDisposed) and
    /// every line is dropped.
    /// </summary>
    public sealed class FileLogAppender : ILogAppender
    {
        private readonly FileLogger _file;

        public FileLogAppender(string sourceName, string logFolder, bool includeVerbose, bool autoFlush, long maxFileSizeInBytes)
        {
            _file = new FileLogger(sourceName, logFolder, includeVerbose, autoFlush, maxFileSizeInBytes);
        }

        public bool IsDisposed => _file.IsDisposed;

        public void WriteLine(LogLevel level, string message)
        {
            if (level >= LogLevel.Debug && !_file.IncludeVerbose)
            {
                return;
            }

            _file.WriteLine(message);
        }

        public void Dispose()
        {
            _file.Dispose();
        }
    }
}
