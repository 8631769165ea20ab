/*
 * Holds one process-wide IP limiter for the exchange's public API and ties it to HTTP traffic.
 * Before a request, it rejects while blocked and counts only the listed market-data routes. After
 * a response, it blocks the limiter for two minutes when the response looks like a rate-limit
 * rejection. Callers can subscribe to blocked-state changes and reset the counts.
 */
using System.Net;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha;

internal sealed class BinanceAlphaRateLimiterCoordinator
{
    internal static readonly TimeSpan ExchangeRateLimitBlockDuration =
        TimeSpan.FromMinutes(2);

    private static readonly TimeSpan IpWindowBucketDuration = TimeSpan.FromMilliseconds(100);

    internal static BinanceAlphaRateLimiterCoordinator Shared { get; } = new();

    /// <summary>
    /// 50 buckets of 100 ms make a 5 s window: the 41st request in it is rejected, and requests
    /// resume once old buckets drop the count to 39.
    /// </summary>
    private readonly BinanceAlphaIpRequestLimiter ipRequestLimiter = new(
        bucketCount: 50,
        bucketDuration: IpWindowBucketDuration,
        blockThreshold: 40,
        resumeThreshold: 39);

    public Task AcquirePublicLimitAsync(string requestUri, CancellationToken token)
    {
        // A block rejects every route, including routes that are never counted.
        if (ipRequestLimiter.IsBlocked)
            return ipRequestLimiter.ThrowIfBlockedLocalAsync(token);

        if (!IsPublicRateLimitedRoute(requestUri))
            return Task.CompletedTask;

        return ipRequestLimiter.AcquireOrThrowLocalAsync(token);
    }

    public IDisposable SubscribePublicLimit(Action<bool> callback)
    {
        return ipRequestLimiter.SubscribeBlockedStateChanged(callback);
    }

    public void ProcessPublicResponse(
        HttpStatusCode statusCode,
        string responseBody,
        int? exchangeErrorCode)
    {
        if (!IsBlockingStatus(statusCode, responseBody, exchangeErrorCode))
            return;

        ipRequestLimiter.BlockFor(ExchangeRateLimitBlockDuration);
    }

    public bool IsPublicRateLimitedRoute(string requestUri)
    {
        // Matching is exact on the normalized path, so any route not listed here bypasses
        // counting.
        var normalized = global::Braroro.Utils.HttpUtility.NormalizeRequestUri(requestUri);

        return normalized is "/bapi/defi/v1/public/alpha-trade/klines"
                          or "/bapi/defi/v1/public/alpha-trade/get-exchange-info"
                          or "/bapi/defi/v1/public/wallet-direct/buw/wallet/cex/alpha/all/token/list"
                          or "/bapi/defi/v1/public/alpha-trade/fullDepth";
    }

    internal void ResetMarketDataLimiters()
    {
        ipRequestLimiter.Reset();
    }

    private static bool IsBlockingStatus(
        HttpStatusCode statusCode,
        string responseBody,
        int? exchangeErrorCode)
    {
        // Any of these signals starts a block: this exchange error code, status 429 or status 418.
        // A 403 counts only when its body matches one of the markers below.
        if (exchangeErrorCode == -1003)
            return true;

        if (statusCode == HttpStatusCode.TooManyRequests)
            return true;

        const HttpStatusCode RateLimitedStatusCode = (HttpStatusCode)418;
        if (statusCode == RateLimitedStatusCode)
            return true;

        if (statusCode != HttpStatusCode.Forbidden)
            return false;

        // Spaces are stripped so the markup matches regardless of spacing, while the last check
        // reads the raw body.
        var compactBody = responseBody.Replace(" ", string.Empty, StringComparison.Ordinal);

        return compactBody.Contains("<head><title>403Forbidden</title></head>", StringComparison.OrdinalIgnoreCase)
               || compactBody.Contains("<H1>403ERROR</H1>", StringComparison.OrdinalIgnoreCase)
               || responseBody.Contains("cloudfront", StringComparison.OrdinalIgnoreCase);
    }
}
