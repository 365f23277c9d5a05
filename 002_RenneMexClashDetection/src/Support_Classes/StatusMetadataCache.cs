using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RenneMex.Clash_Detection.Support_Classes
{
    // Caches one value per key with a time-to-live. Population is gated per
    // key: concurrent callers queue on one semaphore, and a caller that gets
    // the gate after a fresh value was stored reuses it instead of reading
    // again. Entries expire on a time budget.
    public sealed class StatusMetadataCache<T>
    {
        private readonly TimeSpan _lifetime;
        private readonly Func<DateTime> _now;
        private readonly ConcurrentDictionary<string, Entry> _values =
            new ConcurrentDictionary<string, Entry>();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates =
            new ConcurrentDictionary<string, SemaphoreSlim>();

        public StatusMetadataCache(TimeSpan lifetime, Func<DateTime> now = null)
        {
            _lifetime = lifetime;
            _now = now ?? (() => DateTime.UtcNow);
        }

        public bool TryGet(string key, out T value)
        {
            Entry entry;
            // Fresh means strictly younger than the lifetime. With a lifetime of zero or less,
            // nothing is ever fresh and every call reads.
            if (_values.TryGetValue(key, out entry) && _now() - entry.ReadAt < _lifetime)
            {
                value = entry.Value;
                return true;
            }

            value = default(T);
            return false;
        }

        public void Store(string key, T value)
        {
            _values[key] = new Entry(value, _now());
        }

        // forceRefresh bypasses a fresh cached value. A waiter that observed
        // a snapshot before the gate but acquires the gate after a completed
        // forced refresh sees that different entry and reuses it instead of
        // reading again.
        // When a forced refresh begins, readers keep using the previous cached
        // value while exactly one refresh populates the replacement.
        public async Task<T> ReadAsync(string key, Func<Task<T>> read,
            bool forceRefresh = false, CancellationToken cancellationToken = default)
        {
            Entry beforeRefresh;
            // Snapshot taken before waiting on the gate, so a forced refresh can tell whether
            // another caller replaced this entry while it waited.
            _values.TryGetValue(key, out beforeRefresh);
            T pulsedValue;
            if (!forceRefresh && TryGet(key, out pulsedValue))
            {
                return pulsedValue;
            }

            // One gate per key, created on first use. Gates are never removed, so this dictionary
            // grows with the number of distinct keys.
            SemaphoreSlim gate = _gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                Entry entry;
                // A fresh entry is reused unless this is a forced refresh and it is the same
                // object seen before waiting. A different object means another caller already
                // refreshed.
                if (_values.TryGetValue(key, out entry)
                    && _now() - entry.ReadAt < _lifetime
                    && (!forceRefresh || !ReferenceEquals(entry, beforeRefresh)))
                {
                    return entry.Value;
                }

                // Checked before and after the read, so a cancelled caller neither starts a read
                // nor stores its result.
                cancellationToken.ThrowIfCancellationRequested();
                T value = await read().ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                Store(key, value);
                return value;
            }
            finally
            {
                // Released in finally, so a throwing read or a cancellation never leaves the key
                // locked for later callers.
                gate.Release();
            }
        }

        private sealed class Entry
        {
            public readonly T Value;
            public readonly DateTime ReadAt;

            public Entry(T value, DateTime readAt)
            {
                Value = value;
                ReadAt = readAt;
            }
        }
    }
}
