/*
 * Sets up Bybit REST rate limiting as one shared coordinator. It holds an address-wide
 * BybitIpRequestLimiter and gives the base class a factory for sliding-window limiters keyed by
 * identity and normalized endpoint. Identity is the API key, or a common public key for
 * unauthenticated calls. After each response, the header values can change an endpoint's limit or
 * block it until a reset time. A 403 block page blocks all requests, and the exchange error code
 * blocks only the endpoint.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.RateLimiting;
using TradeApp.TradingSystem.Exchanges.RateLimiting;

namespace TradeApp.TradingSystem.Exchanges.Bybit;

internal sealed class BybitRateLimiterCoordinator
    : RestRateLimiterCoordinatorBase<(string IdentityKey, string EndpointName)>
{
    private const string PublicIdentityKey = "public";
    private const int BybitPublicRateLimitErrorCode = 10006;

    private static readonly TimeSpan PerSecondWindow = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan FallbackBlockDuration = TimeSpan.FromMinutes(10);
    private static readonly EndpointRateLimit PrivateReadEndpointLimit = new(1, true);
    private static readonly EndpointRateLimit PublicReadEndpointLimit = new(120);

    /// <summary>
    /// The constructor is private, so this instance and its address-wide limiter are shared by all
    /// callers.
    /// </summary>
    internal static BybitRateLimiterCoordinator Shared { get; } = new();

    /// <summary>
    /// The address limiter follows the exchange's 600 requests in 5 seconds a client address (50
    /// slots of 100 ms); each endpoint gets its own limiter from GetEndpointRateLimit.
    /// </summary>
    private BybitRateLimiterCoordinator()
        : base(new BybitIpRequestLimiter(50, TimeSpan.FromMilliseconds(100), 600, 599), CreateEndpointLimiter)
    {
    }

    /// <summary>
    /// Four public market endpoints get a limit of 120 per window; every other path gets 1.
    /// </summary>
    private static EndpointSlidingWindowLimiter CreateEndpointLimiter((string IdentityKey, string EndpointName) endpointKey) =>
        new(GetEndpointRateLimit(endpointKey.EndpointName).RequestLimit, PerSecondWindow, 1, FallbackBlockDuration);

    public override void UpdateFromHeaders(
        RateLimitRequestContext<EndpointSlidingWindowLimiter> context,
        HttpResponseHeaders headers)
    {
        // The limit is updated before the status check, so the new limit applies even when the
        // endpoint is blocked below.
        if (TryGetIntegerHeader(headers, "X-Bapi-Limit", out int endpointRequestLimit))
        {
            context.EndpointLimiter.UpdateLimit(endpointRequestLimit);
        }

        if (TryGetIntegerHeader(headers, "X-Bapi-Limit-Status", out int endpointRequestRemaining)
            && endpointRequestRemaining <= 0)
        {
            // The exchange's reset time is used when present; a missing or unparsable one falls
            // back to the fixed ten-minute block.
            if (TryGetInt64Header(headers, "X-Bapi-Limit-Reset-Timestamp", out long resetTimestamp))
            {
                context.EndpointLimiter.RejectUntil(resetTimestamp);
                return;
            }

            context.EndpointLimiter.BlockUsingFallbackDuration();
        }
    }

    public override void ProcessResponse(
        RateLimitRequestContext<EndpointSlidingWindowLimiter> context,
        HttpStatusCode statusCode,
        HttpResponseHeaders headers,
        string responseBody,
        int? exchangeErrorCode)
    {
        // The address-wide block and the endpoint block below are checked independently, so one
        // response can trigger both.
        if (IsIpRateLimited(statusCode, responseBody))
        {
            BlockGlobalFor(FallbackBlockDuration);
        }

        if (exchangeErrorCode == BybitPublicRateLimitErrorCode
            && TryGetInt64Header(headers, "X-Bapi-Limit-Reset-Timestamp", out long resetTimestamp))
        {
            context.EndpointLimiter.RejectUntil(resetTimestamp);
            return;
        }

        if (exchangeErrorCode == BybitPublicRateLimitErrorCode)
        {
            context.EndpointLimiter.BlockUsingFallbackDuration();
        }
    }

    internal void ResetMarketDataLimiters()
    {
        ResetGlobalLimiter();
        // Only limiters keyed by the public identity are reset; those for API keys keep their
        // state.
        ResetEndpointLimiters(endpointKey => string.Equals(endpointKey.IdentityKey, PublicIdentityKey, StringComparison.Ordinal));
    }

    protected override string GetIdentityKey(string apiKey)
    {
        // Empty or whitespace keys all map to the public identity, so unauthenticated requests
        // share endpoint limiters.
        return string.IsNullOrWhiteSpace(apiKey)
            ? PublicIdentityKey
            : apiKey;
    }

    protected override (string IdentityKey, string EndpointName) CreateEndpointKey(
        string identityKey,
        string normalizedRequestUri)
    {
        return (identityKey, normalizedRequestUri);
    }

    private static EndpointRateLimit GetEndpointRateLimit(string normalizedRequestUri)
    {
        return normalizedRequestUri switch
        {
            "/v5/market/instruments-info"
                or "/v5/market/kline"
                or "/v5/market/recent-trade"
                or "/v5/market/time" => PublicReadEndpointLimit,

            _ => PrivateReadEndpointLimit
        };
    }

    private static bool IsIpRateLimited(HttpStatusCode statusCode, string responseBody)
    {
        // A 403 counts as address throttling only when its body holds one of these markers,
        // matched case-insensitively.
        return statusCode == HttpStatusCode.Forbidden
            && (
                responseBody.Contains("access too frequent", StringComparison.OrdinalIgnoreCase)
                || responseBody.Contains("<head><title>403Forbidden</title></head>", StringComparison.OrdinalIgnoreCase)
                || responseBody.Contains("<H1>403ERROR</H1>", StringComparison.OrdinalIgnoreCase)
            );
    }

    private static bool TryGetIntegerHeader(
        HttpResponseHeaders headers,
        string headerName,
        out int value)
    {
        value = 0;

        if (!headers.TryGetValues(headerName, out IEnumerable<string>? values))
        {
            return false;
        }

        // Repeated header values are joined with no separator before parsing. A missing header or
        // non-integer text returns false with value 0.
        string rawValue = string.Concat(values);
        return int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetInt64Header(
        HttpResponseHeaders headers,
        string headerName,
        out long value)
    {
        value = 0;

        if (!headers.TryGetValues(headerName, out IEnumerable<string>? values))
        {
            return false;
        }

        string rawValue = string.Concat(values);
        return long.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// RequestLimit feeds CreateEndpointLimiter; RetainsIdentity is set only on the default limit
    /// for non-public endpoints.
    /// </summary>
    private readonly record struct EndpointRateLimit(int RequestLimit, bool RetainsIdentity = false);
}
