/*
 * Hands out one rate limiter per key, created on first use by the supplied factory, and tracks how
 * many in-flight requests and block-state subscriptions use each one. Acquire and Subscribe both
 * bump a shared operation counter, and every 128th call sweeps the map, retiring and disposing
 * records that have been idle for thirty minutes with nothing active. A retired record refuses new
 * work, so a caller holding a stale reference drops it and fetches or creates a fresh record under
 * the same key. Each LimiterRecord keeps its counters, retired flag and activity timestamp behind
 * its own lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace TradeApp.TradingSystem.Exchanges.RateLimiting;

internal sealed class EndpointLimiterRegistry<TKey, TLimiter> where TKey : notnull
                                                              where TLimiter : class, IDisposable, IRateLimitBlockStateNotifier, IRateLimitResettable
{
    /// <summary>
    /// Idle time after which a record with no active requests or subscriptions becomes eligible for
    /// retirement during a sweep.
    /// </summary>
    private static readonly TimeSpan _cleanupInterval = TimeSpan.FromMinutes(30);

    private readonly ConcurrentDictionary<TKey, LimiterRecord> _entries = new();
    private readonly Func<TKey, TLimiter> _limiterFactory;
    /// <summary>
    /// Counts Acquire and Subscribe calls to decide when a sweep runs; it is only ever incremented.
    /// </summary>
    private int _operationCount;

    public EndpointLimiterRegistry(Func<TKey, TLimiter> limiterFactory)
    {
        _limiterFactory = limiterFactory;
    }

    /// <summary>
    /// Returns a context whose disposal lowers this record's active request count, so the caller
    /// must dispose it or the record can never be retired. TryAcquire fails only on a retired
    /// record. That record is then removed if it is still the mapped value, and the lookup is
    /// repeated once, which normally creates a new record. Reaching the throw requires the second
    /// record to be retired as well, between its lookup and its acquire.
    /// </summary>
    public RateLimitRequestContext<TLimiter> Acquire(TKey key, string requestUri)
    {
        RunBackgroundCleanupIfNeeded();

        var record = _entries.GetOrAdd(key, CreateRecord);

        if (record.TryAcquire())
        {
            return new RateLimitRequestContext<TLimiter>(record.Limiter, record.ReleaseRequest, requestUri);
        }

        TryRemove(key, record);

        record = _entries.GetOrAdd(key, CreateRecord);

        if (record.TryAcquire())
        {
            return new RateLimitRequestContext<TLimiter>(record.Limiter, record.ReleaseRequest, requestUri);
        }

        throw new InvalidOperationException("Endpoint limiter registry could not acquire a non-retired limiter record.");
    }

    /// <summary>
    /// Uses the same retire-and-retry pattern as Acquire; the returned handle keeps the record's
    /// subscription count raised until it is disposed.
    /// </summary>
    public IDisposable Subscribe(TKey key, Action<bool> callback)
    {
        RunBackgroundCleanupIfNeeded();

        var record = _entries.GetOrAdd(key, CreateRecord);

        if (record.TrySubscribe(callback, out var subscription))
        {
            return subscription;
        }

        TryRemove(key, record);

        record = _entries.GetOrAdd(key, CreateRecord);

        if (record.TrySubscribe(callback, out subscription))
        {
            return subscription;
        }

        throw new InvalidOperationException("Endpoint limiter registry could not subscribe to a non-retired limiter record.");
    }

    /// <summary>
    /// Enumerates live entries without locking, so records added concurrently may or may not be
    /// visited. A matching record that is retired but not yet removed is still reset.
    /// </summary>
    public void Reset(Func<TKey, bool> predicate)
    {
        foreach (var entry in _entries)
        {
            if (predicate(entry.Key))
            {
                entry.Value.Reset();
            }
        }
    }

    private LimiterRecord CreateRecord(TKey _)
    {
        return new LimiterRecord(_limiterFactory(_));
    }

    /// <summary>
    /// Example: a record last touched at time T with no requests or subscriptions is retired by any
    /// sweep at T + 30 minutes or later, since its timestamp then no longer exceeds the cutoff.
    /// Records that fail TryRetire are skipped until a later sweep.
    /// </summary>
    private void RunBackgroundCleanupIfNeeded()
    {
        // Every 128th increment triggers a sweep; all other calls return at once, so the common
        // path costs a single interlocked add.
        if ((Interlocked.Increment(ref _operationCount) % 128) != 0)
        {
            return;
        }

        var latestExpiredTimestampMs = TradingCore.GetFastUnixTimeMs() - (long)_cleanupInterval.TotalMilliseconds;

        foreach (var entry in _entries)
        {
            var record = entry.Value;

            if (!record.TryRetire(latestExpiredTimestampMs))
            {
                continue;
            }

            TryRemove(entry.Key, record);
        }
    }

    private void TryRemove(TKey key, LimiterRecord record)
    {
        //
        // `TryRemove(KeyValuePair)` checks both the key and record instance to ensure the dictionary
        // entry still points to the exact record this caller observed before throwing the record away.
        //

        if (_entries.TryRemove(new KeyValuePair<TKey, LimiterRecord>(key, record)))
        {
            // A given record instance can be removed only once, so only one caller disposes its
            // limiter, even when a sweep and a retrying Acquire race for it.
            record.Dispose();
        }
    }

    /// <summary>
    /// Per-key wrapper that keeps the limiter alive while it is in use. Its lock makes the count
    /// check in TryRetire and the increments in TryAcquire and TrySubscribe mutually exclusive, so
    /// a record cannot be retired while work is being registered on it.
    /// </summary>
    private sealed class LimiterRecord : IDisposable
    {
        private readonly Lock _gate = new();
        private int _activeRequestCount;
        private int _activeSubscriptionCount;
        private bool _isRetired;
        /// <summary>
        /// Refreshed on every acquire, release, subscribe and unsubscribe; TryRetire compares it
        /// against the sweep cutoff.
        /// </summary>
        private long _lastActivityTimestampMs;

        public LimiterRecord(TLimiter limiter)
        {
            Limiter = limiter;
            _lastActivityTimestampMs = TradingCore.GetFastUnixTimeMs();
        }

        public TLimiter Limiter { get; }

        public bool TryAcquire()
        {
            using (_gate.EnterScope())
            {
                if (_isRetired)
                {
                    return false;
                }

                _activeRequestCount++;
                _lastActivityTimestampMs = TradingCore.GetFastUnixTimeMs();
                return true;
            }
        }

        public void ReleaseRequest()
        {
            using (_gate.EnterScope())
            {
                _activeRequestCount--;
                _lastActivityTimestampMs = TradingCore.GetFastUnixTimeMs();
            }
        }

        /// <summary>
        /// The count is raised inside the lock, but the limiter subscription is made outside it, so
        /// a concurrent sweep sees the record as busy throughout. If subscribing throws, the count
        /// is rolled back and the exception is rethrown.
        /// </summary>
        public bool TrySubscribe(Action<bool> callback, out IDisposable subscription)
        {
            using (_gate.EnterScope())
            {
                if (_isRetired)
                {
                    subscription = null!;
                    return false;
                }

                _activeSubscriptionCount++;
                _lastActivityTimestampMs = TradingCore.GetFastUnixTimeMs();
            }

            try
            {
                subscription = new ObservedSubscription(this, Limiter.SubscribeBlockedStateChanged(callback));
                return true;
            }
            catch
            {
                using (_gate.EnterScope())
                {
                    _activeSubscriptionCount--;
                    _lastActivityTimestampMs = TradingCore.GetFastUnixTimeMs();
                }

                throw;
            }
        }

        public bool TryRetire(long latestAllowedTimestampMs)
        {
            using (_gate.EnterScope())
            {
                if (_isRetired || _activeRequestCount != 0 || _activeSubscriptionCount != 0 || _lastActivityTimestampMs > latestAllowedTimestampMs)
                {
                    return false;
                }

                //
                // Once the record is retired it becomes invisible to callers that still hold an old dictionary reference. This
                // prevents acquiring/subscribing to a record that may already be removed and disposed by cleanup.
                //

                _isRetired = true;
                return true;
            }
        }

        public void Dispose()
        {
            Limiter.Dispose();
        }

        public void Reset()
        {
            Limiter.Reset();
        }

        /// <summary>
        /// Disposes the limiter-side subscription before lowering the count, so the record cannot
        /// look idle while that subscription still exists.
        /// </summary>
        private void ReleaseSubscription(IDisposable subscription)
        {
            subscription.Dispose();

            using (_gate.EnterScope())
            {
                _activeSubscriptionCount--;
                _lastActivityTimestampMs = TradingCore.GetFastUnixTimeMs();
            }
        }

        /// <summary>
        /// Wraps the limiter subscription so that repeated Dispose calls release the record's
        /// subscription count only once.
        /// </summary>
        private sealed class ObservedSubscription : IDisposable
        {
            private readonly LimiterRecord _owner;
            private readonly IDisposable _subscription;
            private int _isDisposed;

            public ObservedSubscription(LimiterRecord owner, IDisposable subscription)
            {
                _owner = owner;
                _subscription = subscription;
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
                {
                    _owner.ReleaseSubscription(_subscription);
                }
            }
        }
    }
}
