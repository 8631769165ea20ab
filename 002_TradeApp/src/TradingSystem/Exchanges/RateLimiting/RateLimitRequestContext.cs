/*
 * Ties one acquired endpoint limiter to its request URI and to a release callback that runs once,
 * on the first Dispose, however many times Dispose is called.
 */
using System;
using System.Threading;

namespace TradeApp.TradingSystem.Exchanges.RateLimiting;

internal sealed class RateLimitRequestContext<TEndpointLimiter> : IDisposable
{
    private readonly Action _release;
    private int _isDisposed;

    public RateLimitRequestContext(TEndpointLimiter endpointLimiter, Action release, string requestUri)
    {
        EndpointLimiter = endpointLimiter;
        _release = release;
        RequestUri = requestUri;
    }

    public TEndpointLimiter EndpointLimiter { get; }

    public string RequestUri { get; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
        {
            _release();
        }
    }
}
