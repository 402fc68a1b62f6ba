/*
 * Appends log messages as UTF-8 lines to "<source>.log" in a given folder. Once the file grows
 * past a size limit, it is moved into an archive folder under a timestamped name and a new file is
 * started. Writes and rotation run under one lock. After each rotation, a background task deletes
 * the oldest archives until their total size fits, under a second lock that archive listing also
 * takes. A write failure disposes the logger, and its own errors go to Trace rather than to the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElteLix.PrintAgent.Logging
{
    public sealed class FileLogger : FormattedLogger, IDisposable
    {
        FileStream fileStream;
        private object lockObj = new object();
        private object archiveLockObj = new object();

        public FileLogger(string sourceName, string logFolder, bool includeVerbose, bool autoFlush, long maxFileSizeInBytes)
        {
            // These checks sit outside the try, so empty or whitespace arguments throw to the
            // caller. Any later failure is only traced, and it leaves a disposed logger that drops
            // every message.
            ValidateArgumentNotEmpty("sourceName", sourceName);
            ValidateArgumentNotEmpty("logFolder", logFolder);

            IncludeVerbose = includeVerbose;
            AutoFlush = autoFlush;
            MaxLogSizeInBytes = maxFileSizeInBytes;

            try
            {
                SourceName = sourceName;
                LogFilename = Path.Combine(logFolder, sourceName+".log");
                LogArchiveFolder = Path.Combine(logFolder, sourceName + "LogArchive");

                if (!Directory.Exists(logFolder))
                {
                    Directory.CreateDirectory(logFolder);
                }

                PrepareLogStream(true);
            }
            catch (Exception ex)
            {
                LogLogError("Failed to initialize log file with errors: {0}", ex.Message);

                Dispose();
            }
        }

        ~FileLogger()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns the full paths of up to maxCount archive files whose names start with the log's
        /// base name, newest first by last write time. If the archive folder is absent, the result
        /// is an empty sequence.
        /// </summary>
        public IEnumerable<string> GetArchivedFiles(int maxCount = 2)
        {
            var baseName = Path.GetFileNameWithoutExtension(this.LogFilename);

            lock (this.archiveLockObj)
            {
                var logArchiveFolder = new DirectoryInfo(LogArchiveFolder);
                if (!logArchiveFolder.Exists)
                {
                    return Enumerable.Empty<string>();
                }
                return logArchiveFolder.GetFileSystemInfos(baseName + "*.*").OfType<FileInfo>().OrderByDescending(f=>f.LastWriteTimeUtc).Select(fi=>fi.FullName).Take(maxCount);
            }
        }

        public bool AutoFlush
        {
            get;
            private set;
        }

        public long MaxLogSizeInBytes
        {
            get;
            private set;
        }

        public bool IsDisposed
        {
            get;
            private set;
        }

        public string LogFilename
        {
            get;
            private set;
        }

        public string LogArchiveFolder
        {
            get;
            private set;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // disposing is not relevant here as we have no other managed objects to dispose of
            IsDisposed = true;

            // IsDisposed is set before the stream is closed, so Log stops writing and
            // RotateLogFile does not reopen a file.
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }
        }

        /// <summary>
        /// Rotation runs under the write lock, and the wait happens after that lock is released.
        /// The event is set only by the tidy task, which starts only when the move succeeds, so the
        /// 10-second cap bounds the wait.
        /// </summary>
        public void RotateNow()
        {
            using (ManualResetEvent archivedEvent = new ManualResetEvent(false))
            {
                lock (lockObj)
                {
                    this.RotateLogFile(archivedEvent);
                }

                archivedEvent.WaitOne(10000);
            }
        }

        protected override void Log(MessageType messageType, string message)
        {
            if ((fileStream != null) && !IsDisposed)
            {
                var msg = Encoding.UTF8.GetBytes(message + "\r\n");

                lock (lockObj)
                {
                    try
                    {
                        fileStream.Write(msg, 0, msg.Length);

                        if (AutoFlush)
                            fileStream.Flush();

                        // The size check runs after the write, so a file can exceed
                        // MaxLogSizeInBytes by up to one message before it is archived.
                        if (fileStream.Position > MaxLogSizeInBytes)
                        {
                            this.RotateLogFile();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogLogError("Failed to write log file with errors: {0}", ex.Message);
                        this.Dispose();
                    }
                }
            }
        }

        private void ValidateArgumentNotEmpty(string name, string arg)
        {
            if (string.IsNullOrEmpty(arg) || arg.Trim().Length == 0)
            {
                throw new ArgumentException(name + " cannot be empty");
            }
        }

        private void PrepareLogStream(bool append)
        {
            // With a limit of zero or less no stream is opened, so fileStream stays null and Log
            // writes nothing.
            if (MaxLogSizeInBytes > 0)
            {
                int tryAttemptCount = 0;

                // Up to four attempts, 200 ms apart, allow for a file briefly held elsewhere, and
                // the fourth IOException is rethrown. FileShare.Read lets other readers open the
                // file while it is being written.
                while (tryAttemptCount < 4)
                {
                    try
                    {
                        fileStream = new FileStream(LogFilename, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
                    }
                    catch(IOException)
                    {
                        ++tryAttemptCount;

                        if(tryAttemptCount >= 4)
                        {
                            throw;
                        }

                        Thread.Sleep(200);
                        continue;
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Sends the logger's own failures to Trace instead of the log file and swallows formatting
        /// errors, so a failure here never loops back into logging.
        /// </summary>
        private void LogLogError(string format, params object[] args)
        {
            try
            {
                var description = string.Format(format, args);
                System.Diagnostics.Trace.WriteLine(this.SourceName + " : " + description);
            }
            catch { }
        }

        private void RotateLogFile(EventWaitHandle archivedEvent = null)
        {
            string logFolder = Path.GetDirectoryName(LogFilename);
            string baseName = Path.GetFileNameWithoutExtension(LogFilename);

            // Uses the sortable "s" pattern with colons turned into hyphens, since Windows file
            // names cannot contain colons. An archive from the same second replaces the earlier
            // one.
            string archiveDate = DateTime.Now.ToString("s").Replace(":", "-");
            string archiveFile = Path.Combine(LogArchiveFolder, string.Format("{0}_{1}.log", baseName, archiveDate));

            // The stream is closed before File.Move, because the open handle would block the move.
            // The file opened afterwards uses FileMode.Create.
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }

            try
            {
                if (!Directory.Exists(LogArchiveFolder))
                {
                    Directory.CreateDirectory(LogArchiveFolder);
                }

                if (File.Exists(archiveFile))
                {
                    File.Delete(archiveFile);
                }

                File.Move(LogFilename, archiveFile);

                Task.Factory.StartNew(() =>
                    {
                        TidyArchiveFolder(archivedEvent);
                    });
            }
            catch (Exception ex)
            {
                LogLogError("Failed to rotate log file to {0} with errors: {1}", archiveFile, ex.Message);
            }

            if (!IsDisposed)
            {
                PrepareLogStream(false);
            }
        }

        private void TidyArchiveFolder(EventWaitHandle archivedEvent)
        {
            try
            {
                lock (this.archiveLockObj)
                {
                    var logArchiveFolder = new DirectoryInfo(LogArchiveFolder);
                    var files = logArchiveFolder.GetFileSystemInfos("*.*").OfType<FileInfo>().OrderBy(f=>f.LastWriteTimeUtc).ToList();

                    long totalFileSizes = files.Sum(f => f.Length);

                    // Archives are deleted oldest first until their total is at most 16 times the
                    // size limit; for example, a 1 MB limit keeps about 16 MB. A file that cannot
                    // be deleted is still dropped from the list, so the loop ends.
                    while ((totalFileSizes > MaxLogSizeInBytes * 16) && (files.Count > 0))
                    {
                        string filename = files[0].FullName;

                        try
                        {
                            File.Delete(filename);
                        }
                        catch (Exception ex)
                        {
                            LogLogError("Fail to delete old log file {0} with errors: {1}", filename, ex.Message);
                        }

                        files.RemoveAt(0);
                        totalFileSizes = files.Sum(f => f.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                LogLogError("Exception in tidying up '{0}' with errors: {1}", LogArchiveFolder, ex.Message);
            }

            // Set is wrapped in a try because RotateNow disposes the event once its wait ends, so
            // a late Set can throw.
            if (archivedEvent != null)
            {
                try
                {
                    archivedEvent.Set();
                }
                catch { }
            }
        }
    }
}
