using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// Appends lines to "&lt;logFolder&gt;/&lt;sourceName&gt;.log". Once the file passes
    /// MaxLogSizeInBytes, it moves into "&lt;sourceName&gt;LogArchive", and the archive is kept
    /// under 16 times that size.
    /// </summary>
    public sealed class FileLogger : FormattedLogger, IDisposable
    {
        private readonly object _archiveLockObj = new object();
        private readonly object _lockObj = new object();

        private FileStream _fileStream;

        /// <summary>
        /// Setup failures are not thrown. They go to the trace output, and the logger disposes
        /// itself, after which every message is dropped.
        /// </summary>
        public FileLogger(string sourceName, string logFolder, bool includeVerbose, bool autoFlush,
            long maxFileSizeInBytes)
        {
            if (string.IsNullOrWhiteSpace(sourceName)) throw new ArgumentException("sourceName");
            if (string.IsNullOrWhiteSpace(logFolder)) throw new ArgumentException("logFolder");

            SourceName = sourceName;
            LogFilename = string.Empty;
            LogArchiveFolder = string.Empty;
            IncludeVerbose = includeVerbose;
            AutoFlush = autoFlush;
            MaxLogSizeInBytes = maxFileSizeInBytes;
            try
            {
                // Example: sourceName "Tray" in "C:\Logs" gives "C:\Logs\Tray.log" and
                // "C:\Logs\TrayLogArchive".
                LogFilename = Path.Combine(logFolder, sourceName + ".log");
                LogArchiveFolder = Path.Combine(logFolder, sourceName + "LogArchive");

                Directory.CreateDirectory(logFolder);
                // Opens in append mode, so a restart continues the existing log instead of
                // truncating it.
                PrepareLogStream(true);
            }
            catch (Exception e)
            {
                LogLogError("Failed to initialize log file with errors: " + e.Message);
                Dispose();
            }
        }

        /// <summary>
        /// The finalizer only sets IsDisposed and never touches _fileStream.
        /// </summary>
        ~FileLogger()
        {
            Dispose(false);
        }

        public IEnumerable<string> GetArchivedFiles(int maxCount = 2)
        {
            var rotateFilename = Path.GetFileNameWithoutExtension(LogFilename);
            lock (_archiveLockObj)
            {
                var di = new DirectoryInfo(LogArchiveFolder);
                if (!di.Exists)
                    return Enumerable.Empty<string>();
                return di.GetFileSystemInfos(rotateFilename + "*.*")
                    .OfType<FileInfo>()
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(fi => fi.FullName)
                    .Take(maxCount);
            }
        }

        /// <summary>
        /// Rotates under _lockObj so no write interleaves with the move. It then waits up to 10 s
        /// for the background tidy to signal. If the move throws, no tidy is queued and the full 10
        /// s elapse.
        /// </summary>
        public void RotateNow()
        {
            using (var archivedEvent = new ManualResetEvent(false))
            {
                lock (_lockObj)
                {
                    RotateLogFile(archivedEvent);
                }
                archivedEvent.WaitOne(/* dump at 10 seconds */ 10000, false);
            }
        }

        /// <summary>
        /// Writes a line already formatted by another logger (a library appender's), as it is.
        /// </summary>
        internal void WriteLine(string line) => Log(MessageType.Info, line);

        protected override void Log(MessageType messageType, string message)
        {
            // This unlocked check is only a fast path. The same check is repeated under the lock.
            if (_fileStream == null || IsDisposed) // this check to avoid the lock below
                return;

            // Encoding happens outside the lock to keep it short. Every line ends in CRLF.
            var messageData = Encoding.UTF8.GetBytes(message + "\r\n");
            lock (_lockObj)
            {
                // this can become null since the last check because the object could have been disposed
                if (_fileStream == null || IsDisposed)
                    return;

                try
                {
                    _fileStream.Write(messageData, 0, messageData.Length);
                    if (AutoFlush)
                        _fileStream.Flush();
                    // The size check runs after the write, so the file can exceed the limit by one
                    // message before rotating.
                    if (_fileStream.Position > MaxLogSizeInBytes)
                        RotateLogFile();
                }
                catch (Exception e)
                {
                    // upon failed write operation capture the log file error and stop logging to file
                    LogLogError("Failed to write log file with errors: " + e.Message);
                    // this should dispose the FileStream
                    Dispose();
                }
            }
        }

        /// <summary>
        ///     Upon unhandled IO error while logging we have slim chances to recover instead of crushing the whole app.
        ///     One common mistake would be fighting against AV which scanning our logs and locks log file preventing to get access
        ///     on a write.
        ///     Thus we try to open stream here, if failed wait a bit and retry again each time initialized.
        /// </summary>
        private void PrepareLogStream(bool append)
        {
            // A size limit of zero or less disables file output. No stream is opened, so Log
            // returns at its first check.
            if (MaxLogSizeInBytes <= 0) return;

            // Up to 4 attempts, 200 ms apart. The fourth IOException propagates; other exception
            // types propagate at once.
            for (var i = 1; i <= 4; ++i)
                try
                {
                    // FileShare.Read lets other processes read the log while it is written.
                    _fileStream = new FileStream(LogFilename, append ? FileMode.Append : FileMode.Create,
                        FileAccess.Write,
                        FileShare.Read);
                    break;
                }
                catch (IOException)
                {
                    if (i == 4)
                        throw;
                    Thread.Sleep(200);
                }
        }

        private void LogLogError(string message)
        {
            Trace.WriteLine(SourceName + " : " + message);
        }

        /// <summary>
        ///     It is caller responsibility to make sure no other thread is logging to file because all Rotate log files
        ///     operations will fail with Access denied 5 error.
        /// </summary>
        private void RotateLogFile(EventWaitHandle archivedEvent = null)
        {
            // in: PrintScoutTray.log
            var rotateFilename = Path.GetFileNameWithoutExtension(LogFilename);
            // The "s" format contains colons, which file names cannot hold. 12:00:00 becomes
            // 12-00-00.
            var rotatedFileTime = DateTime.Now.ToString("s").Replace(":", "-");
            // out: PrintScoutTrayLogArchive/PrintScoutTray_2020-01-01T12-00-00.log
            var renamedFilePath = Path.Combine(LogArchiveFolder, rotateFilename + "_" + rotatedFileTime + ".log");

            // The stream must be closed before the file can be moved.
            _fileStream?.Close();

            try
            {
                if (!Directory.Exists(LogArchiveFolder))
                    Directory.CreateDirectory(LogArchiveFolder);

                // Names have one-second resolution. A second rotation within the same second
                // replaces the earlier archive, and the delete keeps Move from failing on an
                // existing target.
                File.Delete(renamedFilePath);
                File.Move(LogFilename, renamedFilePath);

                // tidy up old log files after we start new log files
                Task.Run(() => { TidyArchiveFolder(archivedEvent); });
            }
            catch (Exception e)
            {
                LogLogError("Failed to rotate log file to " + renamedFilePath + " with errors: " + e.Message);
            }

            // Runs even when the move failed. In that case FileMode.Create truncates the unmoved
            // log. An exception here propagates to the caller.
            PrepareLogStream(false);
        }

        /// <summary>
        ///     Keep log rotation up to 16x MaxLogSize; the oldest archived files are deleted first.
        /// </summary>
        private void TidyArchiveFolder(EventWaitHandle archivedEvent)
        {
            try
            {
                lock (_archiveLockObj)
                {
                    var archiveFolder = new DirectoryInfo(LogArchiveFolder);
                    var files = archiveFolder
                        .GetFileSystemInfos("*.*")
                        .OfType<FileInfo>()
                        .OrderBy(f => f.LastWriteTimeUtc).ToList();
                    var sumSize = files.Sum(f => f.Length);
                    // Deletes the oldest files, by last write time, until the folder totals at
                    // most 16 times the limit. This counts every file in the folder, not only this
                    // source's. A file that fails to delete is still dropped from the list, so the
                    // loop always ends.
                    while (sumSize > MaxLogSizeInBytes * 16 && files.Count > 0)
                    {
                        var victim = files[0].FullName;
                        try
                        {
                            File.Delete(victim);
                        }
                        catch (Exception e)
                        {
                            LogLogError("Fail to delete old log file " + victim + " with error: " + e.Message);
                        }

                        files.RemoveAt(0);
                        sumSize = files.Sum(f => f.Length);
                    }
                }
            }
            catch (Exception e)
            {
                LogLogError("Exception in tidying up '" + LogArchiveFolder + "' with errors: " + e.Message);
            }

            try
            {
                // Signalling can fail, for example once RotateNow has timed out and disposed the
                // event, so errors are ignored.
                archivedEvent?.Set();
            }
            catch
            {
                ;
            }
        }

        #region IDisposable

        public bool AutoFlush { get; }
        public long MaxLogSizeInBytes { get; }

        public bool IsDisposed { get; private set; }

        public string LogFilename { get; }

        public string LogArchiveFolder { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            lock (_lockObj)
            {
                // Set under _lockObj so Log, which checks under the same lock, never writes after
                // disposal.
                IsDisposed = true;
                if (!disposing) return;

                /* clear all managed resources IDisposable.Dispose() */
                try
                {
                    _fileStream?.Close();
                }
                catch
                {
                    ;
                }

                // A null stream makes both checks in Log return early.
                _fileStream = null;
            }
        }

        #endregion
    }
}
