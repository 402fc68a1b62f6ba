/*
 * Keeps jobs that could not be posted as encrypted files and posts them later. AddJob serializes a
 * job to JSON and writes it machine-encrypted to OfflinePath under its identifier, so saving the
 * same job again overwrites its file. Pump reads the files back oldest first by last write time
 * and posts each one through the Beacon channel. After each post it deletes the file, unless the
 * server could not be reached; then it stops and leaves that file and all later ones for the next
 * pump. A flag shared by all callers lets only one pump run at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.Offline
{
    /// <summary>
    /// Jobs that could not be posted, kept machine-encrypted in ApplicationDataPath/Offline until
    /// a later Pump posts them.
    /// </summary>
    public sealed class OfflinePosting
    {
        public static OfflinePosting Instance { get; } = new OfflinePosting();

        /// <summary>
        /// Holds 1 while a Pump runs and 0 otherwise; it is changed only through Interlocked, so
        /// two threads cannot both start pumping.
        /// </summary>
        private int pumpInProgress;

        private OfflinePosting()
        {
        }

        /// <summary>
        /// Read on every use, so it follows the current ApplicationDataPath of LocalConfig.Current.
        /// </summary>
        public static string OfflinePath => Path.Combine(LocalConfig.Current.ApplicationDataPath, "Offline");

        public void AddJob(Job job)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));

            Utilities.EnsureFolderCreated(OfflinePath);
            // The "N" format gives 32 hex digits with no hyphens, so each job identifier maps to
            // one file name.
            var file = Path.Combine(OfflinePath, job.Identifier.ToString("N") + ".job");
            // FileMode.Create truncates any earlier file for the same job.
            using (var fs = new FileStream(file, FileMode.Create))
            {
                SecurityUtil.MachineEncrypt(fs, stream =>
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(Utilities.JsonSerialize(job));
                    }
                });
            }
            Logger.Log("[OfflinePosting.AddJob] Job '{0}' saved for a later post.", job.Identifier);
        }

        /// <summary>
        /// Posts the saved jobs, oldest first. True when none is left; false when the server could
        /// not be reached (the rest stay); null when another pump is running.
        /// </summary>
        public bool? Pump()
        {
            // Sets the flag from 0 to 1 atomically; a caller that finds it already at 1 returns
            // without touching the folder.
            if (Interlocked.CompareExchange(ref pumpInProgress, 1, 0) != 0)
            {
                return null;
            }

            try
            {
                if (!Directory.Exists(OfflinePath))
                {
                    return true;
                }

                var files = new DirectoryInfo(OfflinePath).GetFiles("*.job");
                // Sorted by last write time so that the jobs saved earliest are posted first.
                Array.Sort(files, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                foreach (var file in files)
                {
                    Job job = null;
                    try
                    {
                        using (var fs = file.OpenRead())
                        {
                            SecurityUtil.MachineDecrypt(fs, stream =>
                            {
                                using (var reader = new StreamReader(stream))
                                {
                                    job = Utilities.JsonDeserialize<Job>(reader.ReadToEnd());
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // The job stays null, so the file falls through to the delete below and is
                        // never retried.
                        Logger.LogError("[OfflinePosting.Pump] Discarding unreadable '{0}' - {1}", file.Name, ex.Message);
                    }

                    if (job != null)
                    {
                        try
                        {
                            Channels.BeaconService.PostJob(job);
                            Logger.Log("[OfflinePosting.Pump] Job '{0}' posted.", job.Identifier);
                        }
                        catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError)
                        {
                            // Rejected by the server: posting it again would be rejected again.
                            Logger.LogError("[OfflinePosting.Pump] Job '{0}' rejected by the server: {1}", job.Identifier, ex.Message);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning("[OfflinePosting.Pump] Server not reachable, {0} job(s) kept - {1}", files.Length, ex.Message);
                            // Returning here skips the delete, so this file and every later one
                            // remain for the next Pump; the finally block still clears the flag.
                            return false;
                        }
                    }

                    // Reached after a successful post, after a server rejection, or for an
                    // unreadable file.
                    Utilities.DeleteFileNoThrow(file.FullName);
                }

                return true;
            }
            finally
            {
                // Runs on every return path, including the early ones, so a later Pump can start.
                Interlocked.Exchange(ref pumpInProgress, 0);
            }
        }
    }
}
