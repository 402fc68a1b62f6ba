using System;
using ElteLix.SecurePullPrint.Core;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service.Utils {
    /// <summary>
    /// Keeps the last copy of a cloud resource in memory and in a file. After CacheExpireTimeSpan
    /// the getter is asked again with the copy's DateUpdated; a null answer (not modified) keeps
    /// the copy. A failing getter also keeps it.
    /// </summary>
    internal class CachedGetterWithDateUpdated<T> where T : class, IDateUpdated {
        private readonly Func<string, T> _getter;
        private readonly SecureFileStore _fileStore;
        private readonly object _lockObj = new object();
        private T _cachedCopy;
        private DateTime _lastGetTime = DateTime.MinValue;

        public CachedGetterWithDateUpdated(string cacheFilePath, Func<string, T> getter) {
            _getter = getter ?? throw new ArgumentNullException(nameof(getter));
            _fileStore = new SecureFileStore(cacheFilePath);
            _cachedCopy = _fileStore.LoadFromFile<T>();
        }

        public TimeSpan CacheExpireTimeSpan { get; set; } = TimeSpan.Zero;

        public T Get() {
            lock (_lockObj) {
                if (DateTime.UtcNow - _lastGetTime < CacheExpireTimeSpan)
                    return _cachedCopy;

                try {
                    var latest = _getter(_cachedCopy?.DateUpdated);
                    _lastGetTime = DateTime.UtcNow;
                    if (latest != null) {
                        _cachedCopy = latest;
                        _fileStore.SaveToFile(latest);
                    }
                }
                catch (Exception ex) {
                    Logger.LogError("[CachedGetterWithDateUpdated.Get] {0}: keeping the cached copy. {1}", typeof(T).Name, ex.Message);
                }

                return _cachedCopy;
            }
        }
    }
}
