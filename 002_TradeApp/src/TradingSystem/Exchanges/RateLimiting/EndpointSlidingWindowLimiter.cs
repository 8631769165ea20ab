/*
 * Wraps a System.Threading.RateLimiting sliding-window limiter for a single endpoint and lets its
 * permit limit be replaced at runtime. Blocking and the awaiting acquire logic come from the base
 * class; this type supplies leases through AcquireLease and swaps or disposes the inner limiter
 * under its lock. While dynamic updates are allowed, endpoint throttling is skipped until
 * UpdateLimit sees a positive server limit. When dynamic updates are disallowed, throttling with
 * the default limit is active from construction.
 */
using System;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;

namespace TradeApp.TradingSystem.Exchanges.RateLimiting;

internal sealed class EndpointSlidingWindowLimiter : SlidingWindowRequestLimiterBase
{
    private readonly Lock _gate = new();
    private readonly TimeSpan _window;
    private readonly int _segmentsPerWindow;
    private readonly TimeSpan _fallbackBlockDuration;
    private readonly bool _allowDynamicLimitUpdates;

    private bool _hasObservedServerLimit;
    private SlidingWindowRateLimiter? _slidingWindowLimiter;
    private int _permitLimit;

    public EndpointSlidingWindowLimiter(int defaultPermitLimit,
                                        TimeSpan window,
                                        int segmentsPerWindow,
                                        TimeSpan fallbackBlockDuration,
                                        bool allowDynamicLimitUpdates = true)
    {
        _permitLimit = defaultPermitLimit;
        _window = window;
        _segmentsPerWindow = segmentsPerWindow;
        _fallbackBlockDuration = fallbackBlockDuration;
        _allowDynamicLimitUpdates = allowDynamicLimitUpdates;
        // Example: passing allowDynamicLimitUpdates as false sets this to true, so every
        // AcquireOrThrowEndpointAsync call throttles with defaultPermitLimit and UpdateLimit never
        // changes anything.
        _hasObservedServerLimit = !allowDynamicLimitUpdates;

        _slidingWindowLimiter = CreateSlidingWindowLimiter(_permitLimit, _window, _segmentsPerWindow);
    }

    /// <summary>
    /// Only the block check runs before a server limit is known; after that, the call goes through
    /// the base acquire path.
    /// </summary>
    public Task AcquireOrThrowEndpointAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ThrowIfBlocked();

        using (_gate.EnterScope())
        {
            if (!_hasObservedServerLimit)
            {
                return Task.CompletedTask;
            }
        }

        return AcquireOrThrowAsync(token);
    }

    /// <summary>
    /// Non-positive values are ignored. A repeated value still marks the limit as observed but
    /// keeps the current limiter and its window. The replaced limiter is disposed only after the
    /// lock is released.
    /// </summary>
    public void UpdateLimit(int permitLimit)
    {
        SlidingWindowRateLimiter? previousLimiter = null;

        using (_gate.EnterScope())
        {
            if (!_allowDynamicLimitUpdates || permitLimit <= 0)
            {
                return;
            }

            _hasObservedServerLimit = true;

            if (permitLimit == _permitLimit)
            {
                return;
            }

            //
            // A dedicated endpoint limiter starts from conservative/default permits. Once the server publishes an endpoint
            // specific value, each observed value owns a fresh limiter so leases from the previous value cannot distort the
            // new window.
            //

            previousLimiter = _slidingWindowLimiter;
            _permitLimit = permitLimit;
            _slidingWindowLimiter = CreateSlidingWindowLimiter(_permitLimit, _window, _segmentsPerWindow);
        }

        previousLimiter?.Dispose();
    }

    public void BlockUsingFallbackDuration()
    {
        BlockFor(_fallbackBlockDuration);
    }

    protected override RateLimitLease AcquireLease()
    {
        using (_gate.EnterScope())
        {
            // AttemptAcquire does not wait, and holding the lock stops UpdateLimit or ResetCore
            // from disposing the limiter during the call.
            return _slidingWindowLimiter!.AttemptAcquire(1);
        }
    }

    /// <summary>
    /// Keeps the current permit limit but starts a new, empty window by replacing the inner
    /// limiter.
    /// </summary>
    protected override void ResetCore()
    {
        SlidingWindowRateLimiter oldLimiter;

        using (_gate.EnterScope())
        {
            oldLimiter = _slidingWindowLimiter!;
            _slidingWindowLimiter = CreateSlidingWindowLimiter(_permitLimit, _window, _segmentsPerWindow);
        }

        oldLimiter.Dispose();
    }

    protected override void DisposeCore()
    {
        using (_gate.EnterScope())
        {
            _slidingWindowLimiter!.Dispose();
        }
    }
}
