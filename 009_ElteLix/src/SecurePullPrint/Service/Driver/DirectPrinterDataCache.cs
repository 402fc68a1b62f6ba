/*
 * Caches per-queue printer info and IPP device capabilities as files in CacheFolder, one file per
 * queue and kind, named "<queueId>.info" or "<queueId>.caps". Lookups go through an in-memory map
 * of queues still being created, then a file entry younger than 24 hours, then the live source
 * (the queue manager's installed list or a capability query). When the live source gives nothing,
 * an expired file entry is returned as last-known-good, and a live result is written back.
 * Queue-manager events keep info entries current, a reader/writer lock orders file reads against
 * writes, and with an empty CacheFolder no file is touched. Dispose detaches the event handlers.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.IppCore;
using ElteLix.IppCore.Client;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Utils;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElteLix.SecurePullPrint.Service.Driver
{
    internal class DirectPrinterDataCache : IDirectPrinterDataCache, IDisposable
    {
        internal abstract class CacheEntry
        {
            /// <summary>
            /// One fixed lifetime applies to both info and capability entries.
            /// </summary>
            public static readonly TimeSpan ExpiryPeriod = TimeSpan.FromHours(24);

            public DateTime? UpdatedUtc { get; set; }

            public bool IsExpired()
            {
                // UpdatedUtc is stamped by TrySetCache; if it is null the subtraction yields null
                // and the lifted comparison is false, so such an entry never counts as expired.
                return (DateTime.UtcNow - UpdatedUtc) > ExpiryPeriod;
            }
        }

        internal class QueueInfoCache : CacheEntry
        {
            public DirectPrinter QueueInfo { get; set; }
        }

        /// <summary>
        /// Capabilities are held as Base64 text of the IPP message bytes so the entry can be saved
        /// like any other field.
        /// </summary>
        internal class QueueCapCache : CacheEntry
        {
            public string Capabilities { get; set; }

            public static IppMessage StringToIppMessage(string s)
            {
                // Invalid Base64 throws FormatException here, which reaches TryGetDeviceCapability
                // and turns into a null result.
                var buffer = Convert.FromBase64String(s);
                return new IppMessage(buffer, 0, buffer.Length);
            }

            public static string IppMessageToString(IppMessage ippMessage)
            {
                byte[] buffer = ippMessage.GetBytes(false);
                return Convert.ToBase64String(buffer);
            }
        }

        /// <summary>
        /// A null or empty cacheFolder turns file caching off, so every lookup goes live;
        /// capabilityQuerier defaults to QueryPrinterWithTimeout.
        /// </summary>
        public DirectPrinterDataCache(IQueueManager queueManager, string cacheFolder, Func<Uri, IppMessage> capabilityQuerier = null)
        {
            QueueManager = queueManager ?? throw new ArgumentNullException(nameof(queueManager));
            CacheFolder = cacheFolder;
            _capabilityQuerier = capabilityQuerier ?? QueryPrinterWithTimeout;

            // These handlers stay attached to the queue manager until Dispose is called.
            queueManager.LocalIppQueueCreating += OnLocalIppQueueCreating;
            queueManager.LocalIppQueueCreated += OnLocalIppQueueCreated;
            queueManager.LocalIppQueueConfigChanged += OnLocalIppQueueConfigChanged;

            Logger.Log($"[{nameof(DirectPrinterDataCache)}.ctor] cacheFolder:{cacheFolder}");
        }

        public IQueueManager QueueManager { get; }

        public string CacheFolder { get; }

        #region private
        private readonly Func<Uri, IppMessage> _capabilityQuerier;
        /// <summary>
        /// Queues between their Creating and Created events, served ahead of any file or live
        /// lookup.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DirectPrinter> _localIppQueueCreating = new ConcurrentDictionary<Guid, DirectPrinter>();
        /// <summary>
        /// Shared by TryGetCache and TrySetCache so a file is never read while another thread
        /// writes it.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// Runs the query on the thread pool and waits at most 10 seconds; on timeout the task is
        /// left running and its result is ignored. Timeouts, exceptions and error statuses all come
        /// back as null, which GetDeviceCapability treats as a live-query failure.
        /// </summary>
        internal static IppMessage QueryPrinterWithTimeout(Uri uri)
        {
            Task<IppMessage> queryTask = Task.Run(() => PpdBuilder.QueryPrinter(uri, null));

            try
            {
                var timeout = TimeSpan.FromSeconds(10);
                if (!queryTask.Wait(timeout))
                {
                    throw new TimeoutException($"Timed out in {timeout.TotalSeconds} seconds");
                }

                var capabilityResponse = queryTask.Result;
                // IPP status codes from 0x0100 (256) upward are not successful, so any such
                // response is rejected; a null response passes through as null.
                if (capabilityResponse != null && (int)capabilityResponse.StatusCode >= 256)
                {
                    throw new IppClientException("Server returns error StatusCode");
                }

                return capabilityResponse;
            }
            catch (Exception ex)
            {
                // Waiting on a faulted task wraps its exception in AggregateException, so the
                // inner one is unwrapped to log the real message.
                var innerException = (ex as AggregateException)?.InnerException ?? ex;
                Logger.LogError($"[{nameof(DirectPrinterDataCache)}.{nameof(QueryPrinterWithTimeout)}] Return null due to error - {innerException.Message}");
                return null;
            }
        }

        /// <summary>
        /// Never throws: any failure from the lookup chain is logged and returns null.
        /// </summary>
        public DirectPrinter TryGetDirectPrintQueue(Guid queueId)
        {
            try
            {
                return GetDirectPrintQueue(queueId);
            }
            catch (Exception ex)
            {
                Logger.Log($"[{nameof(DirectPrinterDataCache)}.{nameof(TryGetDirectPrintQueue)}] Return null due to error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Never throws: a failed lookup or a corrupt cached capability string is logged and
        /// returns null.
        /// </summary>
        public IppMessage TryGetDeviceCapability(Guid queueId, Uri uri)
        {
            try
            {
                return GetDeviceCapability(queueId, uri);
            }
            catch (Exception ex)
            {
                Logger.Log($"[{nameof(DirectPrinterDataCache)}.{nameof(TryGetDeviceCapability)}] Return null due to error: {ex.Message}");
                return null;
            }
        }

        public void Dispose()
        {
            QueueManager.LocalIppQueueCreating -= OnLocalIppQueueCreating;
            QueueManager.LocalIppQueueCreated -= OnLocalIppQueueCreated;
            QueueManager.LocalIppQueueConfigChanged -= OnLocalIppQueueConfigChanged;
        }

        /// <summary>
        /// Example: an info file stamped 30 hours ago is expired, so the installed queues are
        /// listed; if the queue is found, the file is rewritten with a fresh stamp; if not, the
        /// 30-hour-old QueueInfo is returned.
        /// </summary>
        private DirectPrinter GetDirectPrintQueue(Guid queueId)
        {
            if (_localIppQueueCreating.TryGetValue(queueId, out var directPrinter))
            {
                return directPrinter;
            }

            var cacheEntry = TryGetCache<QueueInfoCache>(queueId);
            if (cacheEntry?.QueueInfo != null && !cacheEntry.IsExpired())
            {
                return cacheEntry.QueueInfo;
            }

            var queueInfo = GetDirectPrintQueueNoThrow(queueId);
            // Null is returned only when neither the live lookup nor any file entry, fresh or
            // stale, has the queue.
            if (queueInfo == null && cacheEntry?.QueueInfo != null)
            {
                Logger.Log($"[{nameof(DirectPrinterDataCache)}.{nameof(GetDirectPrintQueue)}] Return expired last-known-good QueueInfo.");
                return cacheEntry.QueueInfo;
            }

            if (queueInfo != null && !string.IsNullOrEmpty(CacheFolder))
            {
                TrySetCache(queueId, new QueueInfoCache { QueueInfo = queueInfo });
            }

            return queueInfo;
        }

        private DirectPrinter GetDirectPrintQueueNoThrow(Guid queueId)
        {
            try
            {
                // Null when no installed queue has this id, which then falls back to a stale entry
                // if there is one.
                return QueueManager.ListInstalledQueues().FirstOrDefault(x => x.QueueId == queueId);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"[{nameof(DirectPrinterDataCache)}.{nameof(GetDirectPrintQueueNoThrow)}]");
                return null;
            }
        }

        private IppMessage GetDeviceCapability(Guid queueId, Uri uri)
        {
            var cacheEntry = TryGetCache<QueueCapCache>(queueId);
            if (cacheEntry?.Capabilities != null && !cacheEntry.IsExpired())
            {
                return QueueCapCache.StringToIppMessage(cacheEntry.Capabilities);
            }

            // Reached when there is no capability file, it is expired, or it has no Capabilities;
            // the uri is used only here, not for the cache file name.
            var capabilityResponse = _capabilityQuerier(uri);
            if (capabilityResponse == null && cacheEntry?.Capabilities != null)
            {
                Logger.Log($"[{nameof(DirectPrinterDataCache)}.{nameof(GetDeviceCapability)}] Return expired last-known-good Capabilities.");
                return QueueCapCache.StringToIppMessage(cacheEntry.Capabilities);
            }

            if (capabilityResponse != null && !string.IsNullOrEmpty(CacheFolder))
            {
                TrySetCache(queueId, new QueueCapCache { Capabilities = QueueCapCache.IppMessageToString(capabilityResponse) });
            }

            return capabilityResponse;
        }

        private void OnLocalIppQueueCreating(object sender, DirectPrinterEventArgs e)
        {
            // Memory guard: the check runs before inserting, so the map never holds more than 65
            // entries; the 66th Creating event wipes every pending entry and then adds its own.
            if (_localIppQueueCreating.Count > 64)
            {
                Logger.LogError($"[{nameof(DirectPrinterDataCache)}.{nameof(OnLocalIppQueueCreating)}] Memory guard clears 'localIppQueueCreating' map.");
                _localIppQueueCreating.Clear();
            }

            var directPrinter = e.DirectPrinter;

            // A repeated Creating event for the same queue id overwrites the earlier entry.
            _localIppQueueCreating[directPrinter.QueueId] = directPrinter;
            Logger.Log($"[{nameof(DirectPrinterDataCache)}.{nameof(OnLocalIppQueueCreating)}] " +
                $"Add to creating map. OsQueueName='{directPrinter.OsQueueName}' QueueName='{directPrinter.QueueName}'");
        }

        private void OnLocalIppQueueCreated(object sender, DirectPrinterEventArgs e)
        {
            var directPrinter = e.DirectPrinter;

            // Moving the queue from the in-memory map to the info file lets later lookups find it
            // without a live query.
            _localIppQueueCreating.TryRemove(directPrinter.QueueId, out var _);
            TrySetCache(directPrinter.QueueId, new QueueInfoCache { QueueInfo = directPrinter });

            Logger.Log($"[{nameof(DirectPrinterDataCache)}.{nameof(OnLocalIppQueueCreated)}] " +
                $"OsQueueName='{directPrinter.OsQueueName}' QueueName='{directPrinter.QueueName}'");
        }

        private void OnLocalIppQueueConfigChanged(object sender, DirectPrinterEventArgs e)
        {
            var directPrinter = e.DirectPrinter;

            // Overwrites any existing info entry, even a fresh one, and restarts its 24-hour
            // lifetime.
            TrySetCache(directPrinter.QueueId, new QueueInfoCache { QueueInfo = directPrinter });

            Logger.Log($"[{nameof(DirectPrinterDataCache)}.{nameof(OnLocalIppQueueConfigChanged)}] " +
                $"OsQueueName='{directPrinter.OsQueueName}' Config='{directPrinter.IppQueueConfiguration}'");
        }

        /// <summary>
        /// Returns null when caching is off, when no file exists for this queue and kind, or when
        /// loading fails.
        /// </summary>
        internal T TryGetCache<T>(Guid queueId) where T : CacheEntry
        {
            if (string.IsNullOrEmpty(CacheFolder))
            {
                return null;
            }

            try
            {
                _lock.EnterReadLock();

                var fileName = $"{queueId}.{GetExtension<T>()}";
                var filePath = Path.Combine(CacheFolder, fileName);
                return File.Exists(filePath) ? new SecureFileStore(filePath).LoadFromFile<T>() : null;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"[{nameof(DirectPrinterDataCache)}.{nameof(TryGetCache)}]");
                return null;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed write only means the next lookup goes live
        /// again.
        /// </summary>
        internal void TrySetCache<T>(Guid queueId, T cacheEntry) where T : CacheEntry
        {
            if (string.IsNullOrEmpty(CacheFolder) || cacheEntry == null)
            {
                return;
            }

            try
            {
                _lock.EnterWriteLock();

                // The cache folder is created on the first write if it does not exist yet.
                Utilities.EnsureFolderExists(CacheFolder, false);
                var fileName = $"{queueId}.{GetExtension<T>()}";
                var filePath = Path.Combine(CacheFolder, fileName);
                // Any timestamp set by the caller is overwritten with the current time.
                cacheEntry.UpdatedUtc = DateTime.UtcNow;
                new SecureFileStore(filePath).SaveToFile(cacheEntry);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"[{nameof(DirectPrinterDataCache)}.{nameof(TrySetCache)}]");
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        internal static string GetExtension<T>() where T : CacheEntry
        {
            // Any entry type other than QueueCapCache maps to the "info" extension.
            return typeof(T) == typeof(QueueCapCache) ? "caps" : "info";
        }
        #endregion private
    }
}
