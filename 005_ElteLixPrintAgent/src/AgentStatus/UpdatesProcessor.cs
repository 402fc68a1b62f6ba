/*
 * Applies the downloads a server report lists: first a device-collection-rules package, then,
 * unless automatic updates are disabled, an agent updater package. For each, the highest-versioned
 * entry of the right type that is newer than the running version and whose AppliesToVersion
 * pattern matches it is downloaded as a zip under UpdatesPath, reusing a valid zip already saved
 * under the same name. Rules packages go to the profile factory and are deleted; updater packages
 * are extracted into UpdatesWorkingPath, checked by public key token on Windows and launched as a
 * separate process. The static downloadingInProgress flag keeps overlapping updater downloads from
 * running together.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Ionic.Zip;
using ElteLix.AssetManagement.Asset;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.AgentStatus
{
    internal static class UpdatesProcessor
    {
        /// <summary>
        /// 0 when idle, 1 while an updater download and launch run; it is only changed through
        /// Interlocked so concurrent thread-pool work items agree on a single owner.
        /// </summary>
        private static int downloadingInProgress = 0;

        /// <summary>
        /// Start of the saved zip name for rules packages; GetSaveFileName appends the version and
        /// .zip.
        /// </summary>
        public static string RulesPackagePrefix => "DeviceCollectionRules-";

        public static string UpdaterPackagePrefix => "PrintAgentUpdate-";

        /// <summary>
        /// On macOS StartUpdater runs this script through /bin/sh; other platforms start the
        /// executable directly.
        /// </summary>
        public static string UpdaterExecutable => Utilities.MacOS ? "PrintAgentUpdater.sh" : "PrintAgentUpdater.exe";

        /// <summary>
        /// Only these types get a save file name; GetSaveFileName throws for any other, such as the
        /// full-installer and OpenIdLinux types.
        /// </summary>
        private static AgentDownloadType[] knownDownloadTypes = new AgentDownloadType[]
        {
            AgentDownloadType.WindowsUpdate,
            AgentDownloadType.MacUpdate,
            AgentDownloadType.JalvitorUpdate,
            AgentDownloadType.DeviceCollectionRules,
        };

        /// <summary>
        /// Returns at once when the response or its download list is null; otherwise the rules
        /// update finishes on the calling thread before the agent update starts.
        /// </summary>
        public static void ProcessAgentDownloads(ReportAgentResponse reportAgentResponse)
        {
            if (reportAgentResponse == null || reportAgentResponse.Downloads == null)
            {
                return;
            }

            // CancellationToken.None is never cancelled, so the cancellation checks below pass and
            // the download wait loop ends only through completion.
            CancellationToken cancellationToken = CancellationToken.None;

            ProcessRulesUpdate(reportAgentResponse, cancellationToken);
            ProcessAutoUpdate(reportAgentResponse, cancellationToken);
        }

        private static void ProcessRulesUpdate(ReportAgentResponse reportAgentResponse, CancellationToken ct)
        {
            // A null loaded version becomes 0.0, so any listed rules version above 0.0 counts as
            // newer.
            var currentRuleSetVersion = AssetDataCollectorProfileFactory.Factory.LoadedProfilesVersion ?? new Version();
            var ruleUpdate = GetLatestUpdate(reportAgentResponse.Downloads, currentRuleSetVersion, AgentDownloadType.DeviceCollectionRules);
            if (ruleUpdate == null)
            {
                Logger.LogVerbose("[UpdatesProcessor] (ProcessRulesUpdate) No suitable device-collection-rules update found.");
                return;
            }

            try
            {
                var package = DownloadUpdater(ruleUpdate, ct);
                // If saving throws, the delete is skipped and the zip stays in UpdatesPath, where
                // the next DownloadUpdater call for the same version reuses it instead of
                // downloading again.
                AssetDataCollectorProfileFactory.Factory.SaveDistributionPackage(package, ruleUpdate.Version, true);
                Utilities.DeleteFileNoThrow(package);
                Logger.Log("[UpdatesProcessor] (ProcessRulesUpdate) Downloaded and applied new profile rules with version '{0}'.", ruleUpdate.Version);
            }
            catch (Exception ex)
            {
                Logger.LogError("[UpdatesProcessor] (ProcessRulesUpdate) Exception occured - {0}", ex.Message);
            }
        }

        private static void ProcessAutoUpdate(ReportAgentResponse reportAgentResponse, CancellationToken ct)
        {
            if (AutomaticUpdateDisabled())
            {
                Logger.Log("[UpdatesProcessor] (ProcessAutoUpdate) Automatic updates disabled in the registry.");
                return;
            }
            
            var currentVersion = LocalConfig.Current.CurrentVersion ?? new Version();
            // AgentDownloadTypeFor throws for agent types other than Windows, Mac or Jalvitor;
            // nothing here catches it, so it reaches the caller of ProcessAgentDownloads.
            var serviceFullInstallerType = AgentDownloadTypeFor(LocalConfig.Current.PrintAgentType);
            var latestUpdate = GetLatestUpdate(reportAgentResponse.Downloads, currentVersion, serviceFullInstallerType);
            if (latestUpdate == null)
            {
                Logger.Log("[UpdatesProcessor] (ProcessAutoUpdate) No suitable PrintScout updates found.");
                return;
            }

            // The work item catches every exception itself, which matters when it runs on the
            // thread pool, where an escaping exception would end the process.
            WaitCallback dowork = (a) =>
            {
                const int IDLE = 0;
                const int BUSY = 1;
                // Sets BUSY only if the flag was IDLE and returns the old value, so of two
                // overlapping work items just the first proceeds.
                int originalState = Interlocked.CompareExchange(ref downloadingInProgress, BUSY, IDLE);
                if (originalState != IDLE)
                {
                    Logger.Log("[UpdatesProcessor] (ProcessAutoUpdate) Another downloading is in progress, skip current one ...");
                    return;
                }
                
                try
                {
                    var package = DownloadUpdater(latestUpdate, ct);
                    StartUpdater(package, ct);
                }
                catch (OperationCanceledException)
                {
                    Logger.Log("[UpdatesProcessor] (ProcessAutoUpdate) Operation cancelled.");
                }
                catch (Exception ex)
                {
                    Logger.LogError("[UpdatesProcessor] (ProcessAutoUpdate) Exception occured - {0}", ex.Message);
                }
                finally
                {
                    // Reset in finally so the flag returns to IDLE after success, cancellation or
                    // any exception, letting a later report start a new download.
                    Interlocked.Exchange(ref downloadingInProgress, IDLE);
                }
            };

            // download in idle thread
            if (Utilities.JobProcessorLongRunning)
            {
                // On the pool the caller does not wait for the download; otherwise the work runs
                // inline and ProcessAgentDownloads returns only after the download and updater
                // launch.
                ThreadPool.QueueUserWorkItem(dowork);
            }
            else
            {
                dowork(null);
            }
        }

        /// <summary>
        /// Windows, Mac and Jalvitor map to their update download types; any other value throws
        /// ArgumentException.
        /// </summary>
        private static AgentDownloadType AgentDownloadTypeFor(PrintAgentType printAgentType)
        {
            switch (LocalConfig.Current.PrintAgentType)
            {
                case PrintAgentType.Windows:
                    return AgentDownloadType.WindowsUpdate;

                case PrintAgentType.Mac:
                    return AgentDownloadType.MacUpdate;

                case PrintAgentType.Jalvitor:
                    return AgentDownloadType.JalvitorUpdate;

                default:
                    throw new ArgumentException($"Unrecognized PrintAgentType: {printAgentType}", nameof(printAgentType));
            };
        }

        private static bool AutomaticUpdateDisabled()
        {
            return LocalConfig.Current.AutomaticUpdateDisabled();
        }

        private static AgentDownload GetLatestUpdate(System.Collections.Generic.IEnumerable<AgentDownload> downloads, Version currentVersion, AgentDownloadType downloadType)
        {
            return downloads
                .Where(d => d.Version > currentVersion && d.Type == downloadType && Applicable(d.AppliesToVersion, currentVersion))
                .OrderByDescending(d => d.Version)
                .FirstOrDefault();
        }

        /// <summary>
        /// Compares the dotted pattern part by part with Major, Minor, Build and Revision, where *
        /// matches anything and a number must be equal; parts past the shorter list are ignored, so
        /// 2 matches every 2.x version. A null pattern or a non-numeric part throws inside the try
        /// and yields false.
        /// </summary>
        private static bool Applicable(string appliesTo, Version version)
        {
            try
            {
                var range = appliesTo.Split('.');
                // Version reports -1 for an unset Build or Revision, so the pattern 2.1.0 does not
                // match a version parsed from 2.1.
                var actual = new[] { version.Major, version.Minor, version.Build, version.Revision };

                for (var i = 0; i < Math.Min(range.Length, actual.Length); i++)
                {
                    if (range[i] != "*" && int.Parse(range[i]) != actual[i])
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the local zip path: an existing valid zip is reused, otherwise the file is
        /// fetched through the configured web proxy, synchronously on macOS and asynchronously
        /// elsewhere with a polling wait. A failed or cancelled asynchronous download deletes the
        /// partial file, and the path is returned either way.
        /// </summary>
        private static string DownloadUpdater(AgentDownload downloadDefinition, CancellationToken cancellationToken)
        {
            int downloadCompleted;

            if (downloadDefinition == null)
            {
                throw new ArgumentNullException(nameof(downloadDefinition));
            }

            cancellationToken.ThrowIfCancellationRequested();

            // A null or malformed DownloadLink throws here, before anything is written to disk.
            var downloadUri = new Uri(downloadDefinition.DownloadLink);

            Utilities.EnsureFolderCreated(LocalConfig.Current.UpdatesPath);

            var saveFilename = GetSaveFileName(downloadDefinition);

            // The IsZipFile check keeps a truncated file from an interrupted download from being
            // reused; such a file is overwritten by the new download.
            if (File.Exists(saveFilename) && ZipFile.IsZipFile(saveFilename))
            {
                Logger.Log("[UpdatesProcessor] (DownloadUpdater) updater already downloaded - '{0}'", saveFilename);
                return saveFilename;
            }

            Logger.Log("[UpdatesProcessor] (DownloadUpdater) Downloading updater... from '{0}' to '{1}'", downloadUri, saveFilename);

            using (var wc = new WebClient() { Proxy = LocalConfig.Current.WebProxy })
            {
                downloadCompleted = 0;
                // Runs only for the asynchronous download; an error or cancellation removes the
                // partial file, and finally sets the flag so the wait loop below ends.
                Action<object, AsyncCompletedEventArgs> handler = (object sender, AsyncCompletedEventArgs args) =>
                {
                    try
                    {
                        if (args.Error != null || args.Cancelled)
                        {
                            if (args.Error != null)
                            {
                                Logger.LogError("[UpdatesProcessor] (DownloadUpdater) DownloadFileCompleted with error - {0}", args.Error.Message);
                            }

                            Utilities.DeleteFileNoThrow(saveFilename);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("[UpdatesProcessor] (DownloadUpdater) DownloadFileCompleted action has exception - {0}", ex.Message);
                    }
                    finally
                    {
                        downloadCompleted = 1;
                    }
                };

                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(handler);

                if (Utilities.MacOS)
                {
                    wc.DownloadFile(downloadUri, saveFilename);
                    // DownloadFile blocks and raises no DownloadFileCompleted event, so the flag
                    // is set here; a download error throws straight to the caller instead of going
                    // through the handler.
                    downloadCompleted = 1;
                }
                else
                {
                    wc.DownloadFileAsync(downloadUri, saveFilename);
                }

                // check if service stop is pending
                while (Thread.VolatileRead(ref downloadCompleted) == 0)
                {
                    // The 100 ms timeout doubles as the poll delay; once the token is cancelled
                    // WaitOne returns at once and CancelAsync makes the handler finish with
                    // Cancelled, deleting the file and setting the flag.
                    if (cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(100)))
                    {
                        Logger.Log("[UpdatesProcessor] (DownloadUpdater) Updater download canceled by service");
                        wc.CancelAsync();
                    }
                }
            }
            return saveFilename;
        }

        /// <summary>
        /// Skips when an updater is already running; otherwise empties UpdatesWorkingPath, extracts
        /// the package there and launches the updater only if the file exists and passes
        /// IsAssemblyTrusted, without waiting for it to exit.
        /// </summary>
        private static void StartUpdater(string updaterPackagePath, CancellationToken cancellationToken)
        {
            if (UpdaterHelper.IsKnownUpdaterRunning())
            {
                Logger.Log("[UpdatesProcessor] (StartUpdater) Another Updater instance is already running. Skip current one.");
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();

            var extractTo = LocalConfig.Current.UpdatesWorkingPath;

            // Removing the previous working folder first keeps files from an older package from
            // mixing with the new one.
            Utilities.DeleteDirectoryNoThrow(extractTo, true);

            cancellationToken.ThrowIfCancellationRequested();

            using (ZipFile zip = Ionic.Zip.ZipFile.Read(updaterPackagePath))
            {
                ExtractAll(zip, extractTo);
                Logger.Log("[UpdatesProcessor] (StartUpdater) Updater package extracted to '{0}'", extractTo);
            }

            cancellationToken.ThrowIfCancellationRequested();

            var updaterPath = Path.Combine(extractTo, UpdaterExecutable);

            if (File.Exists(updaterPath))
            {
                if (IsAssemblyTrusted(updaterPath))
                {
                    string updaterArg = string.Format(CultureInfo.InvariantCulture, "{0}:-1", "/INITIATORSESSIONID");
                    if (Utilities.MacOS)
                    {
                        // The quoted script path is passed to /bin/sh, so a path with spaces stays
                        // one argument and the script needs no execute permission.
                        updaterArg = string.Format("\"{0}\"", updaterPath);
                        updaterPath = "/bin/sh";
                    }

                    Process.Start(updaterPath, updaterArg);
                    Logger.Log("[UpdatesProcessor] (StartUpdater) Starting updater \"{0}\" {1}", updaterPath, updaterArg);
                }
                else
                {
                    Logger.LogError("[UpdatesProcessor] (StartUpdater) Cannot run updater: '{0}' as file can not be trusted.", updaterPath);
                }
            }
            else
            {
                Logger.LogError("[UpdatesProcessor] (StartUpdater) Cannot find updater: '{0}'", updaterPath);
            }
        }

        /// <summary>
        /// On Windows every entry is checked with GetEntryPath before ExtractAll writes anything,
        /// so one entry outside the folder aborts with no files written; on macOS entries are
        /// checked and written one by one, so those before a rejected entry are already on disk.
        /// </summary>
        private static void ExtractAll(ZipFile zipFile, string extractTo)
        {
            if (!Utilities.MacOS)
            {
                foreach (var entry in zipFile.Entries)
                {
                    // The returned path is discarded; the call is made for the exception it throws
                    // on an entry that escapes extractTo.
                    GetEntryPath(extractTo, entry.FileName);
                }
                zipFile.ExtractAll(extractTo);
                return;
            }

            foreach (var e in zipFile.Entries)
            {
                var filePath = GetEntryPath(extractTo, e.FileName);
                // Parent folders are created first; directory entries need nothing more and are
                // skipped.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                if (e.IsDirectory) continue;
                using (var s = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    e.Extract(s);
                }
                Logger.Log("[UpdatesProcessor] (ExtractAll) extract {0} to '{1}'", e.FileName, filePath);
            }
        }

        /// <summary>
        /// Resolves the entry against the full extraction folder, the current directory when
        /// extractTo is empty, and throws InvalidDataException unless the result is the folder or
        /// lies inside it. The trailing separator matters: with base /w, entry ../w2/a resolves to
        /// /w2/a, which starts with /w but not /w/, so it is rejected.
        /// </summary>
        private static string GetEntryPath(string extractTo, string entryName)
        {
            var baseFolder = Path.GetFullPath(string.IsNullOrEmpty(extractTo) ? "." : extractTo);
            var entryPath = Path.GetFullPath(Path.Combine(baseFolder, entryName));
            var prefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? baseFolder
                : baseFolder + Path.DirectorySeparatorChar;
            if (!entryPath.StartsWith(prefix, StringComparison.Ordinal) && !string.Equals(entryPath, baseFolder, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Package entry '" + entryName + "' is outside of the extraction folder.");
            }
            return entryPath;
        }

        /// <summary>
        /// Returns true on macOS. Elsewhere the file must load as a .NET assembly name whose public
        /// key token equals the running assembly's; a file that cannot be read that way logs a
        /// warning and returns false.
        /// </summary>
        private static bool IsAssemblyTrusted(string fullPath)
        {
            if (Utilities.MacOS) return true;

            // must be signed with the same cert
            var _knownSigningKeys = new System.Collections.Generic.List<byte[]>()
            {
                Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken()
            };

            try
            {
                var updaterName = AssemblyName.GetAssemblyName(fullPath);
                var updaterKeyToken = updaterName.GetPublicKeyToken();
                return _knownSigningKeys.Any(t => t.SequenceEqual(updaterKeyToken));
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[UpdatesProcessor] (IsAssemblyTrusted) Cannot identify assembly '{0}' publickey token: '{1}'", fullPath, ex.Message);
            }

            return false;
        }

        private static string GetSaveFileName(AgentDownload downloadDefinition)
        {
            // All is true when the type equals none of the known types, e.g. WindowsFullInstaller.
            if (knownDownloadTypes.All(x => downloadDefinition.Type != x))
            {
                throw new InvalidOperationException("Unrecognized download definition: " + downloadDefinition.Type);
            }

            var prefix = downloadDefinition.Type == AgentDownloadType.DeviceCollectionRules
                ? RulesPackagePrefix
                : UpdaterPackagePrefix;

            var saveFilename = Path.Combine(LocalConfig.Current.UpdatesPath, $"{prefix}{downloadDefinition.Version}.zip");

            return saveFilename;
        }
    }
}
