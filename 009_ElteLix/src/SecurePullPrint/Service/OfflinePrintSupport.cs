/*
 * Backs up a cloud IPP print job locally so it can still be released while the cloud is
 * unreachable. BackupCloudIppJob returns null unless failover is enabled in the last-known-good
 * settings and the detector reports offline. Otherwise it turns the job and customer ids into
 * GUIDs, reads job options from the attribute map with defaults, and builds a Job. It then fixes
 * the page counts in AdjustContents, serializes a JSON metadata record in BuildJobMetaData and
 * passes both to the job manager. AdjustContents runs before BuildJobMetaData so the stored counts
 * are the corrected ones.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.JobManager;
using System;
using System.Collections.Generic;
using System.Globalization;
using Evritro.Mps.SecurePullPrint.Interfaces;
using JobSource = Evritro.Mps.SecurePullPrint.Interfaces.JobSource;

namespace ElteLix.SecurePullPrint.Service
{
    public class OfflinePrintSupport : IOfflinePrintSupport
    {
        // Keys for Ipp attributes
        public const string ApplicationName = "ApplicationName";
        public const string ApplicationDescription = "ApplicationDescription";
        /// <summary>
        /// The ColorMode value is never stored; AdjustContents only searches its text for Gray or
        /// Mono.
        /// </summary>
        public const string ColorMode = "ColorMode";
        public const string Copies = "Copies";
        public const string Pages = "Pages";
        public const string Duplex = "Duplex";
        public const string NUp = "NUp";
        public const string PaperSize = "PaperSize";
        public const string Orientation = "Orientation";
        public const string FinishingOptions = "FinishingOptions";

        private readonly ISettingsManager _settingsManager;
        private readonly IOfflineModeDetector _offlineModeDetector;
        private readonly IJobManager _jobManager;
        private readonly ISecurePullPrintIdentity _securePullPrintIdentity;
        private readonly IUserFactory _userFactory;

        public OfflinePrintSupport(
            ISettingsManager settingsManager,
            IOfflineModeDetector offlineModeDetector,
            IJobManager jobManager,
            ISecurePullPrintIdentity securePullPrintIdentity,
            IUserFactory userFactory)
        {
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _offlineModeDetector = offlineModeDetector ?? throw new ArgumentNullException(nameof(offlineModeDetector));
            _jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
            _securePullPrintIdentity = securePullPrintIdentity ?? throw new ArgumentNullException(nameof(securePullPrintIdentity));
            _userFactory = userFactory ?? throw new ArgumentNullException(nameof(userFactory));
        }

        /// <summary>
        /// Returns the GUID under which the job was stored, or null when nothing was backed up;
        /// markOffline is passed unchanged to IJobManager.BackupJob.
        /// </summary>
        public Guid? BackupCloudIppJob(string jobId, string userName, string userDomain, string jobName, string jobFile, string printerName, bool markOffline, IDictionary<string, string> attributes)
        {
            // This is checked before InOfflineMode, whose first read can start a cloud health
            // check.
            if (_settingsManager.LastKnownGood.SecureReleaseSettings?.SecurePrintFailoverAllowed != true)
            {
                Logger.LogVerbose($"[OfflinePrintSupport.BackupCloudIppJob] Failover feature is not on.");
                return null;
            }

            if (!_offlineModeDetector.InOfflineMode)
            {
                Logger.LogVerbose($"[OfflinePrintSupport.BackupCloudIppJob] Not in offline mode.");
                return null;
            }

            // A jobId that is not a GUID does not stop the backup; the job is stored and returned
            // under a fresh GUID, so callers must use the return value rather than their own
            // jobId.
            if (!Guid.TryParse(jobId, out var jobGuid))
            {
                jobGuid = Guid.NewGuid();
                Logger.LogError(
                    $"[OfflinePrintSupport.BackupCloudIppJob] Specified jobId {jobId} is not a guid. " +
                    $"Will use generated {jobGuid} instead.");
            }

            // In the same way, a customer id that cannot be parsed is stored as Guid.Empty instead
            // of failing.
            if (!Guid.TryParse(_securePullPrintIdentity.CustomerId, out var customerId))
            {
                customerId = Guid.Empty;
                Logger.LogError(
                    $"[OfflinePrintSupport.BackupCloudIppJob] CustomerId {_securePullPrintIdentity.CustomerId} is not a guid. " +
                    $"Will use empty guid.");
            }

            Logger.Log($"[OfflinePrintSupport.BackupCloudIppJob] Backing up job {jobGuid}, mark offline {markOffline}");

            // A missing ApplicationName becomes "<Unknown>" without a warning, because
            // logMissingKey defaults to false.
            var application = new Evritro.Mps.SecurePullPrint.Interfaces.Application
            {
                Name = attributes.TryGetValue(ApplicationName,"<Unknown>"),
                Description = attributes.TryGetValue<string>(ApplicationDescription, null, false)
            };

            // Copies and Pages default to 1 and log a warning when absent, and text such as "two"
            // also yields 1 through the conversion fallback. PaperSize falls back to Letter with a
            // warning, while Duplex falls back to false and NUp to 1 silently.
            var contents = new Evritro.Mps.SecurePullPrint.Interfaces.Contents
            {
                Counts = new Counts
                {
                    // Assume 1 when they are not specified
                    Copies = attributes.TryGetValue<int>(Copies, 1, true),
                    Pages = attributes.TryGetValue<int>(Pages, 1, true),
                    // JobOptions does not translate these two. Will be guessed in AdjustContents
                    PagesBW = null,
                    PagesColor = null,
                    // PHA-10067, we don't know how many sheets it will consume so they will be guessed in AdjustContents
                    Sheets = null
                },
                Duplex = attributes.TryGetValue(Duplex, false, false),

                NUp = attributes.TryGetValue<int>(NUp, 1, false),
                PaperSize = attributes.TryGetValue(PaperSize, "Letter", true),

                FinishingOptions = attributes.TryGetValue<string>(FinishingOptions, null, false),
            };

            // The job data is the spool file path wrapped in SpoolFileJobDataProvider, Source
            // follows the host OS, and SubmittedTime is taken in UTC.
            var job = new Evritro.Mps.SecurePullPrint.Interfaces.Job
            {
                Application = application,
                Contents = contents,
                Customer = customerId,
                DocumentName = jobName,
                Identifier = jobGuid,
                IsTestJob = false,
                JobDataProvider = new SpoolFileJobDataProvider(jobFile),
                OpenIdLoginEmail = null,
                Source = Utilities.MacOS ? JobSource.MacOS : JobSource.Windows,
                SourceMachine = _securePullPrintIdentity.MachineId,
                RawJobMetadata = null,
                SubmittedTime = DateTime.UtcNow,
                SupportedOptions = null,
                User = _userFactory.UserFrom(userName, userDomain)

            };

            // The color mode is read only to guess how pages split between mono and color.
            var colorMode = attributes.TryGetValue<string>(ColorMode,null);
            AdjustContents(contents, colorMode);
             
            // Received value is entirely different than offline print processor value
            var orientation = attributes.TryGetValue(Orientation, "Portrait");

            // Metadata is built after AdjustContents so it records the corrected counts; the
            // orientation text goes only into the metadata, not onto the Job.
            job.MetaData = BuildJobMetaData(userName, userDomain, printerName, orientation, job);

            _jobManager.BackupJob(job, markOffline);

            Logger.Log($"[OfflinePrintSupport.BackupCloudIppJob] Job {jobGuid} has been backed up locally.");
            return jobGuid;
        }

        /// <summary>
        /// Repairs the counts in place: a missing or non-positive Copies or Pages becomes 1, Copies
        /// larger than Pages is reset to 1, and the whole page total is assigned to either mono or
        /// color.
        /// </summary>
        private void AdjustContents(Evritro.Mps.SecurePullPrint.Interfaces.Contents contents, string colorMode)
        {
            // Check copies and pages
            if ((contents.Counts.Copies ?? 0) <= 0)
            {
                Logger.LogError($"[{nameof(OfflinePrintSupport)}.{nameof(AdjustContents)}] Correct copies value from {contents.Counts.Copies} to 1");
                contents.Counts.Copies = 1;
            }

            if ((contents.Counts.Pages ?? 0) <= 0)
            {
                Logger.LogError($"[{nameof(OfflinePrintSupport)}.{nameof(AdjustContents)}] Correct pages value from {contents.Counts.Pages} to 1");
                contents.Counts.Pages = 1;
            }


            // For example, Copies 3 with Pages 2 sets Copies to 1, while Copies 2 with Pages 5 is
            // left alone.
            if (contents.Counts.Copies > contents.Counts.Pages)
            {
                Logger.LogError($"[{nameof(OfflinePrintSupport)}.{nameof(AdjustContents)}] Force Copies '{contents.Counts.Copies}' to 1 since it is bigger than Pages '{contents.Counts.Pages}'");
                contents.Counts.Copies = 1;
            }

            // For contents built by BackupCloudIppJob, PagesBW and PagesColor are null, so their
            // sum is null and this lifted comparison is true; the branch therefore runs for every
            // job backed up there.
            if (contents.Counts.Pages != contents.Counts.PagesBW + contents.Counts.PagesColor)
            {
                // A color mode containing Gray or Mono in any case counts as grayscale, and a null
                // mode makes both tests false.
                var isGrayscaleMode = colorMode?.IndexOf("Gray",StringComparison.OrdinalIgnoreCase) >= 0 ||
                    colorMode?.IndexOf("Mono",StringComparison.OrdinalIgnoreCase) >= 0;

                // Don't know enough but try our best
                contents.Counts.PagesBW = isGrayscaleMode ? contents.Counts.Pages : 0;
                contents.Counts.PagesColor = isGrayscaleMode ? 0 : contents.Counts.Pages;
                // For example, Pages 4 with mode "Grayscale" gives 4 mono and 0 color, while Pages
                // 4 with a null or "Color" mode gives 0 mono and 4 color.
                Logger.Log($"[{nameof(OfflinePrintSupport)}.{nameof(AdjustContents)}] Adjust pages mono={contents.Counts.PagesBW} color={contents.Counts.PagesColor}");
            }
        }



        /// <summary>
        /// Produces a single JSON string describing the job, user, printer and contents, and throws
        /// ArgumentException if the job or its counts are missing.
        /// </summary>
        private string BuildJobMetaData(string userName, string userDomain, string printerName, string jobOrientation, Evritro.Mps.SecurePullPrint.Interfaces.Job job)
        {
            if (job?.Contents?.Counts == null)
            {
                throw new ArgumentException("job.Contents.Counts cannot be empty.");
            }

            // We need to dump the metadata for backup            
            var metaData = new JObject
            {
                ["SchemaVersion"] = "2.0",
                // We need to store customer id in the metadata
                ["Customer"] = job.Customer,
                ["Identifier"] = job.Identifier,
                ["Source"] = job.Source.ToString(),
                ["SubmittedTime"] = job.SubmittedTime.ToString("o", CultureInfo.InvariantCulture),
                ["User"] = new JObject(),
                ["Printer"] = new JObject(),
                ["Contents"] = new JObject()
            };

            // DocumentName and Application are written only when non-empty, so readers must allow
            // these keys to be absent.
            if (!string.IsNullOrEmpty(job.DocumentName))
            {
                metaData["DocumentName"] = job.DocumentName;
            }

            if (!string.IsNullOrEmpty(job.Application?.Name))
            {
                var application = new JObject
                {
                    ["Name"] = job.Application?.Name
                };

                metaData["Application"] = application;
            };

            // The empty placeholders added above are fetched back and filled here, so User,
            // Printer and Contents keep their places in the JObject's insertion order.
            var userData = (JObject)metaData["User"];
            userData["Name"] = userName;

            if(!string.IsNullOrEmpty(userDomain))
            {
                userData["Domain"] = userDomain;
            }

            var machine = new JObject();
            var destination = new JObject();
            var printerData = (JObject)metaData["Printer"];

            printerData["Name"] = printerName;
            printerData["Machine"] = machine;
            printerData["Destination"] = destination;

            // The machine name is the host this service runs on, not a value taken from the
            // attributes.
            machine["Name"] = Environment.MachineName;
            destination["Type"] = "Network";

            var contents = (JObject)metaData["Contents"];
            contents["DataType"] = "RAW";
            contents["PDL"] = "PDF";
            contents[nameof(job.Contents.Duplex)] = job.Contents.Duplex;
            contents[nameof(job.Contents.NUp)] = job.Contents.NUp;
            // The Orientation constant doubles as the property name, giving the key "Orientation"
            // like its neighbors named by nameof.
            contents[Orientation] = jobOrientation;
            contents[nameof(job.Contents.PaperSize)] = job.Contents.PaperSize;
            contents["Source"] = "OperatingSystem";
            contents["Heuristic"] = 21;
            contents["DeviceMonitorOutcome"] = "Unknown";

            var counts = new JObject();
            contents["Counts"] = counts;
            counts[nameof(job.Contents.Counts.Copies)] = job.Contents.Counts.Copies;
            counts[nameof(job.Contents.Counts.Pages)] = job.Contents.Counts.Pages;
            counts[nameof(job.Contents.Counts.PagesBW)] = job.Contents.Counts.PagesBW;
            counts[nameof(job.Contents.Counts.PagesColor)] = job.Contents.Counts.PagesColor;

            // Sheets is written only when set; BackupCloudIppJob leaves it null, so its records
            // omit the key.
            if (job.Contents.Counts.Sheets.HasValue)
            {
                counts[nameof(job.Contents.Counts.Sheets)] = job.Contents.Counts.Sheets;
            }

            // Formatting.None produces single-line JSON.
            return metaData.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
