/*
 * Returns the result of the supplied function and reuses it for the configured number of seconds
 * (default 10). The first call always runs the function because the last fetch time starts at
 * DateTime.MinValue. If the function throws, the fetch time is not updated, so the next call tries
 * again.
 */
using System;

namespace ElteLix.SecurePullPrint.Service.Utils {
    internal class CachedGetter<T> {
        readonly TimeSpan _cacheExpireSpan;
        T _cachedCopy;
        DateTime _lastGetTime = DateTime.MinValue;

        public CachedGetter(int cacheExpireInSeconds = 10) {
            _cacheExpireSpan = TimeSpan.FromSeconds(cacheExpireInSeconds);
        }

        public T Get(Func<T> getFunction) {
            if ((DateTime.Now - _lastGetTime) < _cacheExpireSpan) {
                return _cachedCopy;
            }

            _cachedCopy = getFunction();
            _lastGetTime = DateTime.Now;
            return _cachedCopy;
        }
    }
}
