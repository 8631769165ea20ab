/*
 * Wraps one SlidingWindowRateLimiter shared by all callers, and each AcquireLease call attempts
 * one permit without waiting. A lock guards every use of the inner limiter, so ResetCore can swap
 * in a fresh one while other threads are acquiring.
 */
using System.Threading.RateLimiting;

namespace TradeApp.TradingSystem.Exchanges.RateLimiting;

internal sealed class GlobalSlidingWindowLimiter : SlidingWindowRequestLimiterBase
{
    private readonly object _sync = new();
    /// <summary>
    /// These settings are kept so that ResetCore can rebuild a limiter identical to the first.
    /// </summary>
    private readonly int _permitLimit;
    private readonly TimeSpan _window;
    private readonly int _segmentsPerWindow;

    private SlidingWindowRateLimiter _limiter;

    public GlobalSlidingWindowLimiter(int permitLimit, TimeSpan window, int segmentsPerWindow)
    {
        _permitLimit = permitLimit;
        _window = window;
        _segmentsPerWindow = segmentsPerWindow;
        _limiter = CreateSlidingWindowLimiter(_permitLimit, _window, _segmentsPerWindow);
    }

    protected override RateLimitLease AcquireLease()
    {
        lock (_sync) return _limiter.AttemptAcquire(permitCount: 1);
    }

    protected override void ResetCore()
    {
        SlidingWindowRateLimiter old;

        lock (_sync)
        {
            old = _limiter;
            _limiter = CreateSlidingWindowLimiter(_permitLimit, _window, _segmentsPerWindow);
        }

        // The old limiter is disposed outside the lock, after new callers already see its
        // replacement.
        old.Dispose();
    }

    protected override void DisposeCore()
    {
        lock (_sync) _limiter.Dispose();
    }
}
