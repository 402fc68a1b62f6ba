/*
 * A thread-safe key/value cache with case-insensitive string keys and a time limit per entry,
 * counted in seconds from the moment of insertion. Expired entries stay stored and are simply not
 * returned; they go away when they are overwritten or when the whole cache is cleared on reaching
 * its size cap.
 */
using System;
using System.Collections.Concurrent;

namespace ElteLix.SecurePullPrint.Service
{
    public class MemoryCache
    {
        /// <summary>
        /// When the store already holds 4096 entries it is emptied entirely before the new entry
        /// goes in, so every earlier key is lost at once. The default time limit is 86400 seconds,
        /// which is one day.
        /// </summary>
        public T Add<T>(string key, T value, int ttlInSeconds = 24 * 60 * 60)
        {
            if (_entries.Count >= 4096)
            {
                _entries.Clear();
            }

            _entries[key] = new CacheEntry(value, ttlInSeconds);
            return value;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            // A key found with a value of another type counts as a miss, just like a missing or
            // expired key.
            if (_entries.TryGetValue(key, out var entry) && !entry.Expired)
            {
                if (entry.Value is T valueOfType)
                {
                    value = valueOfType;
                    return true;
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// The factory runs on every miss, including one caused by an expired entry. Its result is
        /// stored even when it is null or the default value.
        /// </summary>
        public T GetOrAddValue<T>(string key, Func<T> valueFactory, int ttlInSecondsWhenMissing = 24 * 60 * 60)
        {
            if (TryGetValue<T>(key, out var value))
            {
                return value;
            }

            value = valueFactory();
            Add(key, value, ttlInSecondsWhenMissing);

            return value;
        }

        private readonly ConcurrentDictionary<string, CacheEntry> _entries = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        private class CacheEntry
        {
            public CacheEntry(object value, int ttlInSeconds)
            {
                this.Value = value;
                this.TimeUtc = DateTime.UtcNow;
                this.TtlInSeconds = ttlInSeconds;
            }

            public object Value { get; }
            private DateTime TimeUtc { get; }
            private int TtlInSeconds { get; }
            /// <summary>
            /// An entry expires only once the elapsed time is strictly greater than its time limit,
            /// so a limit of 0 still holds the value while no time has passed.
            /// </summary>
            public bool Expired => (DateTime.UtcNow - this.TimeUtc).TotalSeconds > this.TtlInSeconds;
        }
    }
}
