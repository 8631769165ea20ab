/*
 * Gets permission for a REST call by combining a per-key endpoint limiter from the registry with
 * an optional global limiter, and offers a merged blocked/unblocked signal for an endpoint.
 * Subclasses decide how API keys and request URIs map to registry keys. They also decide how
 * response headers and status codes feed back into the limiters, through the protected block and
 * reset helpers. AcquireAsync returns a context the caller must dispose once the request is
 * finished, because disposal releases the endpoint record's active count.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.RateLimiting;

/***********************************************************************************************************************/
/*
    One exchange coordinator per REST client type. Private and public share this instance, so a private 429/before/reset
    window makes public calls wait and vice versa. Endpoint limiters are stored in a per-exchange registry.
*/
internal abstract class RestRateLimiterCoordinatorBase<TKey>
{
    /// <summary>
    /// Null means there is no account-level limit; the global block and reset helpers then do
    /// nothing, and acquisition uses only the endpoint limiter.
    /// </summary>
    private readonly SlidingWindowRequestLimiterBase? _globalLimiter;
    private readonly EndpointLimiterRegistry<TKey, EndpointSlidingWindowLimiter> _endpointLimiters;

    protected RestRateLimiterCoordinatorBase(SlidingWindowRequestLimiterBase? globalLimiter,
                                             Func<TKey, EndpointSlidingWindowLimiter> endpointLimiterFactory)
    {
        _globalLimiter = globalLimiter;
        _endpointLimiters = new EndpointLimiterRegistry<TKey, EndpointSlidingWindowLimiter>(endpointLimiterFactory);
    }

    /// <summary>
    /// The registry key is built from the normalized URI, while the returned context carries the
    /// URI exactly as passed in. Any failure or cancellation after the registry acquire disposes
    /// the context, so an abandoned attempt does not leave the record counted as active.
    /// </summary>
    public virtual async Task<RateLimitRequestContext<EndpointSlidingWindowLimiter>> AcquireAsync(string apiKey, string requestUri, CancellationToken token)
    {
        var identityKey = GetIdentityKey(apiKey);
        var normalizedRequestUri = HttpUtility.NormalizeRequestUri(requestUri);

        var key = CreateEndpointKey(identityKey, normalizedRequestUri);
        var requestContext = _endpointLimiters.Acquire(key, requestUri);

        try
        {
            //
            // Endpoint queue gives us endpoint-only FIFO. The shared account/private queue is acquired after that, so
            // private calls still share one account-level sequence without forcing unrelated public calls onto the same
            // endpoint sequence. Reset/block notifications later cancel tasks already awaiting these queues.
            //

            requestContext.EndpointLimiter.ThrowIfBlocked();
            await requestContext.EndpointLimiter.AcquireOrThrowEndpointAsync(token).ConfigureAwait(false);

            if (_globalLimiter is not null)
            {
                _globalLimiter.ThrowIfBlocked();
                await _globalLimiter.AcquireOrThrowAsync(token).ConfigureAwait(false);
            }

            // Checked again because the endpoint may have been blocked while this call waited on
            // the global limiter.
            requestContext.EndpointLimiter.ThrowIfBlocked();
            return requestContext;
        }
        catch
        {
            requestContext.Dispose();
            throw;
        }
    }

    public abstract void UpdateFromHeaders(RateLimitRequestContext<EndpointSlidingWindowLimiter> context, HttpResponseHeaders headers);

    public abstract void ProcessResponse(RateLimitRequestContext<EndpointSlidingWindowLimiter> context, HttpStatusCode statusCode, HttpResponseHeaders headers, string responseBody, int? exchangeErrorCode);

    public IDisposable Subscribe(string apiKey, string requestUri, Action<bool> callback)
    {
        var identityKey = GetIdentityKey(apiKey);
        var normalizedRequestUri = HttpUtility.NormalizeRequestUri(requestUri);
        var key = CreateEndpointKey(identityKey, normalizedRequestUri);

        return new BlockStateObservers(_globalLimiter, _endpointLimiters, key, callback);
    }

    protected abstract string GetIdentityKey(string apiKey);

    protected abstract TKey CreateEndpointKey(string identityKey, string normalizedRequestUri);

    protected void BlockGlobalFor(TimeSpan duration)
    {
        _globalLimiter?.BlockFor(duration);
    }

    protected void ResetGlobalLimiter()
    {
        _globalLimiter?.Reset();
    }

    protected void ResetEndpointLimiters(Predicate<TKey> predicate)
    {
        // Adapts the Predicate to the Func the registry expects; only endpoint records currently
        // in the registry are reset.
        _endpointLimiters.Reset(key => predicate(key));
    }

    /// <summary>
    /// Merges two block signals into one. The callback sees the logical OR of the global and
    /// endpoint states, but only when that combined value changes, and the first change is always
    /// reported. Example: global blocks (true reported), endpoint blocks (still true, nothing
    /// reported), global unblocks (still true, nothing), endpoint unblocks (false reported).
    /// </summary>
    private sealed class BlockStateObservers : IDisposable
    {
        private readonly Lock _gate = new();
        private readonly Action<bool> _callback;
        private readonly IDisposable? _globalSubscription;
        private readonly IDisposable _endpointSubscription;
        private bool _isGloballyBlocked;
        private bool _isEndpointBlocked;
        private bool _hasNotifiedState;
        private bool _lastNotifiedState;
        private int _isDisposed;

        public BlockStateObservers(SlidingWindowRequestLimiterBase? globalLimiter,
                                   EndpointLimiterRegistry<TKey, EndpointSlidingWindowLimiter> endpointLimiters,
                                   TKey key,
                                   Action<bool> callback)
        {
            _callback = callback;

            // The global state is read before subscribing; the endpoint flag starts false and is
            // set by the endpoint's first notification.
            _isGloballyBlocked = globalLimiter?.IsBlocked ?? false;
            _globalSubscription = globalLimiter?.SubscribeBlockedStateChanged(OnGlobalBlockChanged);
            _endpointSubscription = endpointLimiters.Subscribe(key, OnEndpointBlockChanged);
        }

        public void Dispose()
        {
            //
            // Subscriptions hold references to both limiter records for their lifetime. Disposing them makes old records visible
            // again as inactive so the background cleanup can safely remove and dispose them.
            //

            if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
            {
                return;
            }

            _globalSubscription?.Dispose();
            _endpointSubscription.Dispose();
        }

        private void OnGlobalBlockChanged(bool isBlocked)
        {
            UpdateBlockedState(isBlocked, isEndpoint: false);
        }

        private void OnEndpointBlockChanged(bool isBlocked)
        {
            UpdateBlockedState(isBlocked, isEndpoint: true);
        }

        private void UpdateBlockedState(bool isBlocked, bool isEndpoint)
        {
            bool effectiveBlockedState;

            using (_gate.EnterScope())
            {
                // Notifications that arrive after Dispose has set the flag are dropped.
                if (Volatile.Read(in _isDisposed) != 0)
                {
                    return;
                }

                if (isEndpoint)
                {
                    _isEndpointBlocked = isBlocked;
                }
                else
                {
                    _isGloballyBlocked = isBlocked;
                }

                effectiveBlockedState = _isGloballyBlocked || _isEndpointBlocked;

                if (_hasNotifiedState && _lastNotifiedState == effectiveBlockedState)
                {
                    return;
                }

                _hasNotifiedState = true;
                _lastNotifiedState = effectiveBlockedState;
            }

            // The callback runs outside the lock, and any exception it throws is logged rather
            // than passed back to the limiter that raised the notification.
            try
            {
                _callback(effectiveBlockedState);
            }
            catch (Exception ex)
            {
                LogManager.Logging(AppNotification.UnhandledException, ex);
            }
        }
    }
}
