using System;
using System.IO;
using System.Text;

namespace ElteLix.Library
{
    /// <summary>
    /// Writes the log lines to logFolder/sourceName.log. A file that grows past the size limit is
    /// moved to sourceName.log.1 (replacing an older one) and a new file is started. When the file
    /// cannot be opened the appender is disposed at once (IsDisposed) and drops every line.
    /// </summary>
    public sealed class FileLogAppender : ILogAppender
    {
        private readonly object _lockObj = new object();
        private StreamWriter _writer;

        public FileLogAppender(string sourceName, string logFolder, bool includeVerbose, bool autoFlush, long maxFileSizeInBytes)
        {
            IncludeVerbose = includeVerbose;
            AutoFlush = autoFlush;
            MaxLogSizeInBytes = maxFileSizeInBytes;
            try
            {
                LogFilename = Path.Combine(logFolder, sourceName + ".log");
                Directory.CreateDirectory(logFolder);
                Open();
            }
            catch (Exception)
            {
                Dispose();
            }
        }

        public string LogFilename { get; }

        public bool IncludeVerbose { get; }

        public bool AutoFlush { get; }

        public long MaxLogSizeInBytes { get; }

        public bool IsDisposed { get; private set; }

        public void WriteLine(LogLevel level, string message)
        {
            if (level >= LogLevel.Debug && !IncludeVerbose)
            {
                return;
            }

            lock (_lockObj)
            {
                if (IsDisposed)
                {
                    return;
                }

                _writer.WriteLine(message);
                if (AutoFlush)
                {
                    _writer.Flush();
                }

                if (MaxLogSizeInBytes > 0 && _writer.BaseStream.Length > MaxLogSizeInBytes)
                {
                    _writer.Dispose();
                    File.Move(LogFilename, LogFilename + ".1", true);
                    Open();
                }
            }
        }

        public void Dispose()
        {
            lock (_lockObj)
            {
                IsDisposed = true;
                _writer?.Dispose();
                _writer = null;
            }
        }

        private void Open()
        {
            var stream = new FileStream(LogFilename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _writer = new StreamWriter(stream, new UTF8Encoding(false));
        }
    }
}
