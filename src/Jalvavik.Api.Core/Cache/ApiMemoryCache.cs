/*
 * Keeps values in a concurrent dictionary, each wrapped with an optional expiry time fixed when it
 * is written. Expired entries are dropped lazily: a lookup removes the one it hits, and listing
 * skips them without removing them.
 */
using System.Collections.Concurrent;

namespace Jalvavik.Api.Core.Cache
{
    public interface IApiMemoryCache<TKey, TValue>
    {
        void AddOrUpdate(TKey key, TValue value);
        bool TryGetValue(TKey key, out ApiMemoryCacheEntry<TValue> entry);
        bool TryRemove(TKey key, out ApiMemoryCacheEntry<TValue> entry);
        IEnumerable<TValue> GetAllValues(Func<TValue, bool> selector);
    }

    public class ApiMemoryCacheOptions
    {
        /// <summary>
        /// How long an entry lives after it is added or updated; -1 means it never expires.
        /// </summary>
        public int DataExpirationSeconds { get; set; } = -1;
    }

    public sealed class ApiMemoryCacheEntry<TValue>
    {
        private readonly DateTime? _expiresAt;

        public TValue Content { get; }

        internal ApiMemoryCacheEntry(TValue content, DateTime? expiresAt)
        {
            Content = content;
            _expiresAt = expiresAt;
        }

        /// <summary>
        /// A null expiry makes the lifted comparison false, so such entries never expire; with
        /// DataExpirationSeconds at 0 the entry counts as expired right away.
        /// </summary>
        internal bool IsExpired => _expiresAt <= DateTime.UtcNow;
    }

    internal sealed class ApiMemoryCache<TKey, TValue> : IApiMemoryCache<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, ApiMemoryCacheEntry<TValue>> _entries = new();
        private readonly ApiMemoryCacheOptions _options;

        public ApiMemoryCache(ApiMemoryCacheOptions options)
        {
            _options = options;
        }

        public void AddOrUpdate(TKey key, TValue value)
        {
            // The option is read on each write, so with 30 seconds an entry written at time T
            // expires at T+30s, and a rewrite of the key restarts that span.
            var expiresAt = _options.DataExpirationSeconds < 0 ? (DateTime?)null : DateTime.UtcNow.AddSeconds(_options.DataExpirationSeconds);

            _entries[key] = new ApiMemoryCacheEntry<TValue>(value, expiresAt);
        }

        public bool TryGetValue(TKey key, out ApiMemoryCacheEntry<TValue> entry)
        {
            if (_entries.TryGetValue(key, out entry) && entry.IsExpired)
            {
                // Removes only if the key still maps to this same entry, so a value written by
                // another thread in between is kept.
                _entries.TryRemove(KeyValuePair.Create(key, entry));
                entry = null;
            }

            return entry is not null;
        }

        public bool TryRemove(TKey key, out ApiMemoryCacheEntry<TValue> entry)
        {
            // Does not check expiry, so it can hand back an entry that TryGetValue would have
            // treated as absent.
            return _entries.TryRemove(key, out entry);
        }

        public IEnumerable<TValue> GetAllValues(Func<TValue, bool> selector)
        {
            return _entries.Values.Where(x => !x.IsExpired).Select(x => x.Content).Where(selector).ToList();
        }
    }
}
