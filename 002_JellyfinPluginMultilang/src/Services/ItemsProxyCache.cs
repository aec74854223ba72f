/*
 * Keeps proxied items responses in memory under string keys, within a byte budget, tagged with the
 * owning user. It also keeps the last 100 request records for diagnostics. One lock guards all
 * state: the entries, the running byte total, the user policy map and a generation counter. A
 * caller reads Generation or ObserveUserPolicy's result before building a response, then passes it
 * to Store, which refuses the write if a clear happened in between. Expiry is lazy: TryGet and
 * Store purge entries older than the ttl they are given, while micro entries use a fixed 3
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jellyfin.Plugin.Multilang.Services {
    public sealed class ItemsProxyCache {
        private readonly object _lock = new();
        private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _userPolicies = new(StringComparer.Ordinal);
        private readonly Queue<RecentRequest> _recentRequests = new();
        /// <summary>
        /// Equals the sum of SizeBytes over all entries; Store adds, Remove subtracts and ClearAll
        /// resets it to zero.
        /// </summary>
        private long _totalBytes;
        /// <summary>
        /// Goes up on every ClearAll and ClearUser, so a response built before a clear cannot be
        /// stored after it when its generation is passed to Store.
        /// </summary>
        private long _generation;
        private const int MaxRecentRequests = 100;
        private const int MaxMicroEntries = 50;
        /// <summary>
        /// Micro entries are purged after this age whatever ttl is passed to TryGet or Store.
        /// </summary>
        private static readonly TimeSpan MicroTtl = TimeSpan.FromSeconds(3);

        public long Generation {
            get {
                lock (_lock) return _generation;
            }
        }

        /// <summary>
        /// Seeing a user for the first time only records the policy. A different policy string
        /// drops that user's entries and bumps the generation. The returned generation is read
        /// after any such clear, and calling ClearUser here is fine because the lock is reentrant.
        /// </summary>
        public long ObserveUserPolicy(string userId, string policy) {
            lock (_lock) {
                if (_userPolicies.TryGetValue(userId, out var p) && p != policy)
                    ClearUser(userId);
                _userPolicies[userId] = policy;
                return _generation;
            }
        }

        public void ClearAll() {
            lock (_lock) {
                _entries.Clear();
                _totalBytes = 0;
                _generation++;
            }
        }

        public void ClearUser(string userId) {
            lock (_lock) {
                // The generation rises even when the user has no entries; keys are copied to an
                // array first because the dictionary cannot change while it is enumerated.
                _generation++;
                foreach (var key in _entries.Values.Where(e => e.UserId == userId).Select(e => e.Key).ToArray())
                    Remove(key);
            }
        }

        public bool TryGet(string key, TimeSpan ttl, out CachedItemsProxyResponse response) {
            lock (_lock) {
                // Purging with the caller's ttl first means a stale entry is never returned; with
                // ttl 30s, an entry created 31s ago is removed and the call misses.
                PurgeExpired(ttl);
                if (!_entries.TryGetValue(key, out var entry)) {
                    response = default;
                    return false;
                }
                response = new CachedItemsProxyResponse(
                    entry.Body,
                    entry.ContentType,
                    entry.ItemCount,
                    entry.SizeBytes);
                return true;
            }
        }

        public bool Store(
            string key,
            string userId,
            string url,
            int itemCount,
            string body,
            string contentType,
            long durationMs,
            long maxBytes,
            TimeSpan ttl,
            long? generation = null,
            bool micro = false) {
            // A zero or negative budget or ttl turns caching off, and the call returns false.
            if (maxBytes <= 0 || ttl <= TimeSpan.Zero)
                return false;
            // The size is counted in UTF-8 bytes; a body bigger than the whole budget is refused
            // before the lock is taken.
            var size = Encoding.UTF8.GetByteCount(body);
            if (size > maxBytes)
                return false;
            lock (_lock) {
                // A null generation skips this check; any other value must equal the current
                // generation.
                if (generation is not null && generation != _generation)
                    return false;
                PurgeExpired(ttl);
                // Removing the old entry first keeps _totalBytes correct when a key is
                // overwritten, and the new entry gets a fresh CreatedUtc.
                Remove(key);

                // Micro entries are capped at 50; at the cap, the oldest micro entry is dropped.
                if (micro && _entries.Values.Count(e => e.Micro) >= MaxMicroEntries)
                    Remove(_entries.Values.Where(e => e.Micro).MinBy(e => e.CreatedUtc)!.Key);

                // Evicts oldest-first until the body fits: with maxBytes 1000, 900 used and a
                // 300-byte body, entries go until at most 700 bytes remain. Since size ≤ maxBytes,
                // emptying the cache always makes room.
                while (_totalBytes + size > maxBytes && _entries.Count > 0) {
                    var oldest = _entries.Values.OrderBy(e => e.CreatedUtc).First();
                    Remove(oldest.Key);
                }

                _entries[key] = new Entry {
                    Key = key,
                    UserId = userId,
                    Url = url,
                    ItemCount = itemCount,
                    Body = body,
                    ContentType = contentType,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    DurationMs = durationMs,
                    SizeBytes = size,
                    Micro = micro
                };
                _totalBytes += size;
                return true;
            }
        }

        /// <summary>
        /// Stores with micro set. The ttl, 1 minute by default, only gates the zero check in Store
        /// and purges non-micro entries older than it during this call.
        /// </summary>
        public bool StoreMicro(
            string key,
            string userId,
            string url,
            int itemCount,
            string body,
            string contentType,
            long durationMs,
            long maxBytes,
            long? generation = null,
            TimeSpan? ttl = null) =>
            Store(key, userId, url, itemCount, body, contentType,
                durationMs, maxBytes, ttl ?? TimeSpan.FromMinutes(1),
                generation, micro: true);

        /// <summary>
        /// Lists non-micro entries newest first as anonymous objects with camelCase members; bodies
        /// are left out.
        /// </summary>
        public object[] GetEntries() {
            lock (_lock) {
                var now = DateTimeOffset.UtcNow;
                return _entries.Values
                    .Where(e => !e.Micro)
                    .OrderByDescending(e => e.CreatedUtc)
                    .Select(e => new {
                        userId = e.UserId,
                        url = e.Url,
                        ageSeconds = (long)(now - e.CreatedUtc).TotalSeconds,
                        durationMs = e.DurationMs,
                        sizeBytes = e.SizeBytes,
                        itemCount = e.ItemCount
                    })
                    .Cast<object>()
                    .ToArray();
            }
        }

        public void RecordRequest(
            string url,
            bool cacheHit,
            bool cacheStored,
            int statusCode,
            int itemCount,
            long totalMs,
            long upstreamMs,
            long transformMs,
            long sizeBytes,
            bool inFlightCoalesced = false) {
            lock (_lock) {
                _recentRequests.Enqueue(new RecentRequest {
                    Url = url,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    CacheHit = cacheHit,
                    CacheStored = cacheStored,
                    InFlightCoalesced = inFlightCoalesced,
                    StatusCode = statusCode,
                    ItemCount = itemCount,
                    TotalMs = totalMs,
                    UpstreamMs = upstreamMs,
                    TransformMs = transformMs,
                    SizeBytes = sizeBytes
                });
                // Keeps only the latest 100 records by dropping from the front.
                while (_recentRequests.Count > MaxRecentRequests)
                    _recentRequests.Dequeue();
            }
        }

        public object[] GetRecentRequests() {
            lock (_lock) {
                var now = DateTimeOffset.UtcNow;
                // Reverse turns the oldest-first queue into newest-first output.
                return _recentRequests.Reverse()
                    .Select(e => new {
                        url = e.Url,
                        ageSeconds = (long)(now - e.CreatedUtc).TotalSeconds,
                        cacheHit = e.CacheHit,
                        cacheStored = e.CacheStored,
                        inFlightCoalesced = e.InFlightCoalesced,
                        statusCode = e.StatusCode,
                        itemCount = e.ItemCount,
                        totalMs = e.TotalMs,
                        upstreamMs = e.UpstreamMs,
                        transformMs = e.TransformMs,
                        sizeBytes = e.SizeBytes
                    })
                    .Cast<object>()
                    .ToArray();
            }
        }

        /// <summary>
        /// Runs only with the lock already held, and does nothing for a non-positive ttl or an
        /// empty cache.
        /// </summary>
        private void PurgeExpired(TimeSpan ttl) {
            if (ttl <= TimeSpan.Zero || _entries.Count == 0) return;
            var now = DateTimeOffset.UtcNow;
            foreach (var key in _entries.Values.Where(e => now - e.CreatedUtc > (e.Micro ? MicroTtl : ttl)).Select(e => e.Key).ToArray())
                Remove(key);
        }

        /// <summary>
        /// A missing key is a no-op; otherwise the byte total drops by the entry's size.
        /// </summary>
        private void Remove(string key) {
            if (!_entries.Remove(key, out var entry)) return;
            _totalBytes -= entry.SizeBytes;
        }

        private sealed class Entry {
            public required string Key { get; init; }
            public required string UserId { get; init; }
            public required string Url { get; init; }
            public required int ItemCount { get; init; }
            public required string Body { get; init; }
            public required string ContentType { get; init; }
            public required DateTimeOffset CreatedUtc { get; init; }
            public required long DurationMs { get; init; }
            public required long SizeBytes { get; init; }
            public bool Micro { get; init; }
        }

        private sealed class RecentRequest {
            public required string Url { get; init; }
            public required DateTimeOffset CreatedUtc { get; init; }
            public required bool CacheHit { get; init; }
            public required bool CacheStored { get; init; }
            public required bool InFlightCoalesced { get; init; }
            public required int StatusCode { get; init; }
            public required int ItemCount { get; init; }
            public required long TotalMs { get; init; }
            public required long UpstreamMs { get; init; }
            public required long TransformMs { get; init; }
            public required long SizeBytes { get; init; }
        }
    }

    /// <summary>
    /// Returned by TryGet; on a miss it is the default value, with null strings and zero counts.
    /// </summary>
    public readonly record struct CachedItemsProxyResponse(
        string Body,
        string ContentType,
        int ItemCount,
        long SizeBytes);
}
