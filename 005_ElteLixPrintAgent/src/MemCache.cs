using System;
using System.Collections.Concurrent;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// A small in-memory cache whose entries expire after the time their policy gives.
    /// </summary>
    public class MemCache
    {
        public static readonly TimeSpan PolicyOneHour = TimeSpan.FromHours(1);

        public static MemCache Default { get; } = new MemCache();

        private readonly ConcurrentDictionary<string, Tuple<object, DateTime>> _entries = new ConcurrentDictionary<string, Tuple<object, DateTime>>();

        public void Add(string key, object value, TimeSpan timeToLive)
        {
            _entries[key] = Tuple.Create(value, DateTime.UtcNow + timeToLive);
        }

        /// <summary>
        /// Default when missing, expired or of another type.
        /// </summary>
        public T Get<T>(string key)
        {
            return _entries.TryGetValue(key, out var entry) && entry.Item2 > DateTime.UtcNow && entry.Item1 is T value ? value : default(T);
        }

        public void Clear()
        {
            _entries.Clear();
        }
    }
}
