/*
 * Hosts a local IPP server that exposes one secure pull printer plus, on demand, per-queue direct
 * printers whose attributes are shaped from a real device. The constructor sets up the server's
 * own printer and registers CreatePrinterOnRequest as the factory for other request paths. For a
 * direct queue, the path's queue id is looked up in the data cache, the device's capabilities are
 * queried and pushed through the configurators, and then the built-in defaults and the queue's
 * stored JSON defaults are applied in that order. Every printer object shares one job storage
 * factory and hands jobs to the job collector.
 */
using Newtonsoft.Json;
using Evritro.Mps.PpdParser;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.IppCore;
using ElteLix.IppCore.Server;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Driver;
using ElteLix.SecurePullPrint.Service.Extensions;
using ElteLix.SecurePullPrint.Service.Ipp.Configurator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service.Ipp
{
    class LocalIppServer : IDisposable
    {
        /// <summary>
        /// Receives jobs from every printer object as their JobReleaser.
        /// </summary>
        readonly IppJobCollector _jobCollector;
        readonly IDirectPrinterDataCache _directPrinterDataCache;
        readonly IppServer _ippServer;
        /// <summary>
        /// One instance is shared by the server's own printer and every per-queue printer.
        /// </summary>
        readonly JobDataStorageFactory _jobDataStorageFactory;

        /// <summary>
        /// CreatePrinterOnRequest compares request paths with SecurePullPrinter ignoring case;
        /// ExtractSecureDirectQueueId uses SecureDirect as a case-insensitive prefix.
        /// </summary>
        public const string SecurePullPrinter = "SecurePullPrinter";
        public const string SecureDirect = "SecureDirect";

        public LocalIppServer(IppJobCollector jobCollector,
            IDirectPrinterDataCache directPrinterDataCache,
            string securePrinterName,
            string securePrinterOptions = null,
            string baseUrl = null)
        {
            SecurePrinterName = securePrinterName ?? throw new ArgumentNullException(nameof(securePrinterName));
            // Without a base URL the server uses the loopback address under ipp/print/.
            BaseUrl = baseUrl ?? "ipp://127.0.0.1/ipp/print/";

            _jobCollector = jobCollector ?? throw new ArgumentNullException(nameof(jobCollector));
            _directPrinterDataCache = directPrinterDataCache ?? throw new ArgumentNullException(nameof(directPrinterDataCache));
            _jobDataStorageFactory = new JobDataStorageFactory();

            _ippServer = new IppServer(SecurePrinterName, BaseUrl);
            _ippServer.SetPrinterFactory(CreatePrinterOnRequest);

            // Order matters: the pull printer gets no device capabilities, then the built-in
            // defaults, then the CSV options; the CSV result already holds the built-in defaults
            // overridden by the options, and a null option string skips the last step.
            SetupIppPrinter(_ippServer.Printer, null);
            ApplyIntendedDefaults(_ippServer.Printer, DefaultDefaults());
            ApplyIntendedDefaults(_ippServer.Printer, TryParseDefaultsFromCsv(securePrinterOptions));

            Logger.Log($"[LocalIppServer.ctor] SecurePrinterName:{SecurePrinterName}, BaseUrl:{BaseUrl}");
        }

        public string SecurePrinterName { get; }

        public string BaseUrl { get; }

        public IppServer IppServer => _ippServer;

        public void Start()
        {
            _ippServer.Start();
            // Failure to start is reported only through the log, not through a return value.
            if (_ippServer.Started)
            {
                Logger.Log($"[LocalIppServer.Start] Local ipp server started at {_ippServer.UriPrefix}");
            }
            else
            {
                Logger.LogError($"[LocalIppServer.Start] Failed to start listening at {_ippServer.UriPrefix}");
            }
        }

        public void Stop()
        {
            _ippServer.Stop();
            Logger.Log("[LocalIppServer.Stop] Local ipp server stopped.");
        }

        public void Dispose()
        {
            // Disposing only stops the server.
            Stop();
        }

        /// <summary>
        /// Builds a new printer object for each call on a valid SecureDirect path; the checks below
        /// return null for an empty or pull-printer path, paths ending in '/', paths without a
        /// queue id, unknown queues, other queue types and queues without an OS name.
        /// </summary>
        internal IppPrinterObject CreatePrinterOnRequest(string requestRelativePath)
        {
            if (string.IsNullOrEmpty(requestRelativePath))
            {
                return null; // default to SecurePrinterName
            }

            if (StringComparer.OrdinalIgnoreCase.Equals(requestRelativePath, SecurePullPrinter))
            {
                return null; // default to SecurePrinterName
            }

            if (requestRelativePath.EndsWith("/"))
            {
                return null;
            }

            var queueId = ExtractSecureDirectQueueId(requestRelativePath);
            if (queueId == null)
            {
                Logger.LogVerbose($"[LocalIppServer.CreatePrinterOnRequest] Unrecognized relative path '{requestRelativePath}'");
                return null;
            }

            var queueSpec = _directPrinterDataCache.TryGetDirectPrintQueue(queueId.Value);
            if (queueSpec == null)
            {
                Logger.LogError($"[LocalIppServer.CreatePrinterOnRequest] Unrecognized queue {queueId}");
                return null;
            }
            // Only Direct and Sandbox queues get a printer object.
            if (queueSpec.QueueType != DirectPrinterQueueType.Direct && queueSpec.QueueType != DirectPrinterQueueType.Sandbox)
            {
                Logger.LogError($"[LocalIppServer.CreatePrinterOnRequest] Mismatched queue type {queueSpec.QueueType}");
                return null;
            }
            if (string.IsNullOrEmpty(queueSpec.OsQueueName))
            {
                Logger.LogError($"[LocalIppServer.CreatePrinterOnRequest] 'OsQueueName' no specified. Fallback to sanitized QueueName.");
                return null;
            }

            var printerObj = new IppPrinterObject(queueSpec.OsQueueName, BaseUrl, null, requestRelativePath);
            SetupIppPrinter(printerObj, queueSpec);
            Logger.Log($"[LocalIppServer.CreatePrinterOnRequest] IppPrinterObject created. Name:'{printerObj.PrinterName}' QueueId:{queueId}");
            return printerObj;
        }

        /// <summary>
        /// Ignores case in the prefix test and requires the GUID as the second '/'-separated
        /// segment; 'SecureDirect/&lt;guid&gt;/x' yields that GUID, while 'SecureDirect' alone has
        /// no second segment and yields null.
        /// </summary>
        public static Guid? ExtractSecureDirectQueueId(string relativePath)
        {
            if (!relativePath.StartsWith(SecureDirect, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!Guid.TryParse(relativePath.Split('/').Skip(1).FirstOrDefault(), out var queueId))
            {
                return null;
            }

            return queueId;
        }

        /// <summary>
        /// Applies settings common to all printers, then either gives the pull printer PPD-derived
        /// finishings and stops, or queries the device for a direct queue and applies capabilities
        /// followed by defaults.
        /// </summary>
        void SetupIppPrinter(IppPrinterObject printerObj, DirectPrinterQueueDto queueSpec)
        {
            printerObj.JobDataStorageFactory = _jobDataStorageFactory;
            printerObj.JobReleaser = _jobCollector;
            printerObj.PrinterLocation = "Local Ipp Emulator";

            printerObj.PrintQualityDefault = PrintQuality.Normal;
            printerObj.MultipleDocumentHandlingDefault = MultipleDocumentHandlingKeyword.SeparateDocumentsCollatedCopies;
            // Union puts 'auto' and 'by-pass-tray' first and drops any duplicate already in the
            // list.
            printerObj.MediaSourceSupported = new[] { "auto", "by-pass-tray" }.Union(printerObj.MediaSourceSupported).ToArray();

            if (queueSpec == null)
            {
                printerObj.FinishingsSupported = PpdBuilder.GetFinishingsSupported(PpdFile.GetIppeve()).ToArray(); // Required by some client testing tools
                return;
            }

            // If the device query fails, the printer keeps its stock capabilities, but defaults
            // are still applied below.
            var deviceCapabilities = TryQueryPrinter(queueSpec);
            if (deviceCapabilities != null)
            {
                Logger.LogVerbose($"[LocalIppServer.SetupIppPrinter] ApplyDeviceCapabilities to '{printerObj.PrinterName}'");
                ApplyDeviceCapabilities(printerObj, deviceCapabilities);
            }

            // Built-in defaults go first so the queue's JSON options override them; Finishings
            // rebuilds its default on each pass, so finishings come only from the last dictionary
            // applied.
            ApplyIntendedDefaults(printerObj, DefaultDefaults());
            var defaults = TryParseDefaults(queueSpec.IppQueueConfiguration);
            if (defaults != null)
            {
                Logger.LogVerbose($"[LocalIppServer.SetupIppPrinter] ApplyIntendedDefaults to '{printerObj.PrinterName}'");
                ApplyIntendedDefaults(printerObj, defaults);
            }
        }

        /// <summary>
        /// Any exception from building the URL or from the cache lookup is logged and turns into
        /// null.
        /// </summary>
        IppMessage TryQueryPrinter(DirectPrinterQueueDto target)
        {
            try
            {
                var ippUri = target.GetIppUrl();
                return _directPrinterDataCache.TryGetDeviceCapability(target.QueueId, ippUri);
            }
            catch (Exception ex)
            {
                Logger.Log($"[LocalIppServer.QueryPrinter] Failed to query ipp printer - {ex.Message}");
            }
            return null;
        }

        internal static void ApplyDeviceCapabilities(IppPrinterObject printerObj, IppMessage deviceCapabilities)
        {
            // Each configurator reads the device response and writes its part of printerObj, in
            // the order Configurators lists them.
            foreach (var configurator in Configurators(printerObj))
            {
                configurator.ApplyCapabilities(deviceCapabilities); // populate printerObj as per printer capabilities
            }
        }

        internal static void ApplyIntendedDefaults(IppPrinterObject printerObj, IReadOnlyDictionary<string, string> intendedDefaults)
        {
            // Null or empty dictionaries change nothing, including the Finishings reset to [None].
            if (intendedDefaults == null || intendedDefaults.Count <= 0)
            {
                return;
            }

            foreach (var configurator in Configurators(printerObj))
            {
                configurator.ApplyDefaults(intendedDefaults); // apply defaults that are capable, otherwise skip.
            }
        }

        internal static IReadOnlyDictionary<string, string> TryParseDefaults(string json)
        {
            // Blank input, malformed JSON (logged) or a configuration without SelectedOptions all
            // give null.
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    return JsonConvert.DeserializeObject<IppQueueConfiguration>(json)?.SelectedOptions;
                }
                catch (Exception ex)
                {
                    Logger.LogError($"[LocalIppServer.FromJson] Invalid json. {ex.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// Parses option selection in the input csv. For example: "sides:Grayscale,sides:OneSided".
        /// Use this for dev harness testing.
        /// </summary>
        /// <param name="ippSecureQueueOptions">Comma separated values in the form of category:value</param>
        /// <returns>Categorical options</returns>
        internal static IReadOnlyDictionary<string, string> TryParseDefaultsFromCsv(string ippSecureQueueOptions)
        {
            if (ippSecureQueueOptions == null)
            {
                return null;
            }

            // Starts from DefaultDefaults and overrides per key; e.g. 'sides-default:OneSided,
            // print-color-mode-default:Grayscale' keeps media-size-default and maps Grayscale to
            // 'monochrome'. Segments without exactly one ':' are ignored, and the AliasMap lookup
            // is case-sensitive.
            var intendedDefaults = DefaultDefaults();
            foreach (var segment in ippSecureQueueOptions.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                var tokens = segment.Split(':');
                if (tokens.Length == 2)
                {
                    var key = tokens[0].Trim();
                    var value = tokens[1].Trim();
                    intendedDefaults[key] = AliasMap.TryGetValue(value, out var map) ? map : value;
                }
            }
            return intendedDefaults;
        }

        /// <summary>
        /// Returns a new mutable dictionary on each call, so callers such as
        /// TryParseDefaultsFromCsv can change it without affecting others.
        /// </summary>
        internal static Dictionary<string, string> DefaultDefaults()
        {
            return new Dictionary<string, string>
            {
                { "media-size-default", "na_letter_8.5x11in" },
                { "print-color-mode-default", "monochrome" },
                { "sides-default", "two-sided-long-edge" },
            };
        }

        /// <summary>
        /// Every call creates new configurator instances bound to printerObj, so none keep state
        /// between passes.
        /// </summary>
        internal static IReadOnlyCollection<IVirtualPrinterConfigurator> Configurators(IppPrinterObject printerObj) // known configurators
        {
            return new IVirtualPrinterConfigurator[]
            {
                new ConfiguratorColor(printerObj),
                new ConfiguratorPaperSizes(printerObj),
                new ConfiguratorDuplex(printerObj),
                new ConfiguratorInputSlots(printerObj),
                new ConfiguratorOutputTrays(printerObj),
                new ConfiguratorMediaType(printerObj),
                new ConfiguratorFinishings(printerObj),
                new ConfiguratorCollates(printerObj), // not configurable
                new ConfiguratorCopies(printerObj),
            };
        }

        /// <summary>
        /// Map aliasing SPP Admin UI option values to IPP keywords
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, string> AliasMap = new Dictionary<string, string>
        {
            { "Grayscale", "monochrome" },
            { "OneSided", IppFormatter.CamelCaseToDashSeparated("OneSided") },
            { "TwoSidedLongEdge", IppFormatter.CamelCaseToDashSeparated("TwoSidedLongEdge") },
            { "TwoSidedShortEdge", IppFormatter.CamelCaseToDashSeparated("TwoSidedShortEdge") },
        };
    }
}
