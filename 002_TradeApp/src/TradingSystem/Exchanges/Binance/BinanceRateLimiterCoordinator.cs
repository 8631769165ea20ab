/*
 * Paces Binance REST calls against two per-minute IP weight buckets, one for paths under "/fapi/"
 * and one for everything else. AcquireAsync prices a request from its path, method and query, then
 * loops under a lock until any shared backoff has passed and the current UTC minute has room. It
 * then reserves the weight and links a release record to the returned context through a weak
 * table. UpdateFromHeaders frees that reservation and raises the bucket to the server-reported
 * used weight. ProcessResponse does the same and, on 429, 418 or exchange code -1003, pushes a
 * shared backoff deadline forward that stalls every later acquisition.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges.RateLimiting;

namespace TradeApp.TradingSystem.Exchanges.Binance;

/// <summary>
/// Global REST coordinator that enforces Binance IP weight limits across all exchanges adapters, endpoints, and subscriptions.
/// </summary>
internal sealed partial class BinanceRateLimiterCoordinator : RestRateLimiterCoordinatorBase<(string IdentityKey, string Endpoint)>
{
    /// <summary>
    /// Lazily built process-wide instance using the system clock, a spot bucket of 5400 and a
    /// futures bucket of 2000 per minute.
    /// </summary>
    public static BinanceRateLimiterCoordinator Shared => _shared.Value;

    /// <summary>
    /// Fallback prices for paths that GetWeight's switch does not handle. Keys are matched
    /// ordinally against the path with its query removed, so a path differing only in case or a
    /// trailing slash is not found.
    /// </summary>
    private static readonly FrozenDictionary<string, int> _weights = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        // Public market data. Binance's official limits here are IP-based.
        ["/api/v3/ping"] = 1,
        ["/api/v3/time"] = 1,
        ["/api/v3/exchangeInfo"] = 20,
        ["/api/v3/klines"] = 2,
        ["/api/v3/aggTrades"] = 4,
        ["/api/v3/trades"] = 25,
        ["/api/v3/historicalTrades"] = 25,
        ["/api/v3/avgPrice"] = 2,
        ["/api/v3/depth"] = 5,
        ["/api/v3/ticker/24hr"] = 2,
        ["/api/v3/ticker/price"] = 2,
        ["/api/v3/ticker/bookTicker"] = 2,

        // Private endpoints still consume the public IP weight bucket before the request reaches account routing/permissions.
        ["/api/v3/account"] = 20,
        ["/api/v3/order"] = 4,
        ["/api/v3/order/cancelReplace"] = 1,
        ["/api/v3/openOrders"] = 6,
        ["/api/v3/allOrders"] = 20,
        ["/api/v3/myTrades"] = 20,

        ["/fapi/v1/ping"] = 1,
        ["/fapi/v1/time"] = 1,
        ["/fapi/v1/exchangeInfo"] = 1,
        ["/fapi/v1/klines"] = 1,
        ["/fapi/v1/continuousKlines"] = 1,
        ["/fapi/v1/indexPriceKlines"] = 1,
        ["/fapi/v1/markPriceKlines"] = 1,
        ["/fapi/v1/aggTrades"] = 20,
        ["/fapi/v1/trades"] = 5,
        ["/fapi/v1/depth"] = 5,
        ["/fapi/v1/ticker/24hr"] = 1,
        ["/fapi/v1/ticker/price"] = 1,
        ["/fapi/v1/ticker/bookTicker"] = 1,

        ["/fapi/v2/account"] = 5,
        ["/fapi/v2/balance"] = 5,
        ["/fapi/v1/order"] = 1,
        ["/fapi/v1/openOrders"] = 1,
        ["/fapi/v1/allOrders"] = 5,
        ["/fapi/v1/userTrades"] = 5,
        ["/fapi/v1/listenKey"] = 1,
        ["/fapi/v1/leverage"] = 1,
        ["/fapi/v1/leverageBracket"] = 1,
        ["/fapi/v1/adlQuantile"] = 5,
        ["/fapi/v1/batchOrders"] = 5,
        ["/fapi/v1/allOpenOrders"] = 1,
        ["/fapi/v1/algoOrder"] = 1,
        ["/fapi/v1/openAlgoOrders"] = 1,
        ["/fapi/v1/algoOpenOrders"] = 1,
        ["/sapi/v1/account/status"] = 1,
        ["/sapi/v1/account/apiRestrictions"] = 1
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Lazy's default thread-safety mode runs the factory once even when first accessed
    /// concurrently.
    /// </summary>
    private static readonly Lazy<BinanceRateLimiterCoordinator> _shared = new(static () => new BinanceRateLimiterCoordinator(null, 5400, 2000));

    /// <summary>
    /// Guards both buckets, the backoff deadline and the flags on every release record.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly TimeProvider _clock;
    private readonly IPMinuteBucket _spotIp;
    private readonly IPMinuteBucket _futuresIp;
    /// <summary>
    /// Keyed weakly by context, so entries disappear once a context is collected. Contexts handed
    /// to order requests are never added here.
    /// </summary>
    private readonly ConditionalWeakTable<RateLimitRequestContext<EndpointSlidingWindowLimiter>, IPWeightRelease> _leases = new();
    /// <summary>
    /// One limiter instance carried by every context this coordinator returns.
    /// </summary>
    private readonly EndpointSlidingWindowLimiter _disabledOrderLimiter;

    /// <summary>
    /// Starts at the default value, which is far in the past, so there is no backoff until
    /// ProcessResponse sets one. It is only ever moved later.
    /// </summary>
    private DateTimeOffset _sharedBackoffUntilUtc;

    /// <summary>
    /// A null clock means the system clock. Orders get a limiter that waits for a server limit
    /// before it throttles anything.
    /// </summary>
    internal BinanceRateLimiterCoordinator(TimeProvider? clock, int spotIpLimit, int futuresIpLimit)
        : base(null, CreateLimiter)
    {
        _clock = clock ?? TimeProvider.System;
        _spotIp = new IPMinuteBucket(spotIpLimit);
        _futuresIp = new IPMinuteBucket(futuresIpLimit);
        // CreateLimiter ignores its key, so a default key yields the same configuration as any
        // other.
        _disabledOrderLimiter = CreateLimiter(default);
    }

    /// <summary>
    /// Returns the documented IP weight for a Binance REST request URI.
    /// </summary>
    public static int GetWeight(string requestUri) => GetWeight(requestUri, null);

    /// <summary>
    /// Waits for a shared IP weight lease before a request is sent.
    /// </summary>
    public override async Task<RateLimitRequestContext<EndpointSlidingWindowLimiter>> AcquireAsync(string? apiKey, string requestUri, CancellationToken token) =>
        await AcquireAsync(apiKey, requestUri, null, token).ConfigureAwait(false);

    /// <summary>
    /// Records the latest Binance <c>X-MBX-USED-WEIGHT-1M</c> observed by any client.
    /// </summary>
    public override void UpdateFromHeaders(RateLimitRequestContext<EndpointSlidingWindowLimiter> context, HttpResponseHeaders headers)
    {
        // Contexts without a reservation, such as those from the order shortcut, carry no bucket
        // state to update.
        if (!_leases.TryGetValue(context, out var release))
            return;

        lock (_gate)
        {
            // The Observed flag makes this run once per context, so ProcessResponse calling in
            // again cannot release or apply headers twice.
            if (release.Observed)
                return;

            release.Observed = true;
            DateTimeOffset now = _clock.GetUtcNow();
            IPMinuteBucket bucket = release.Bucket;
            // Rolls the minute first; if it changed, ObservedWeight resets to Reserved, which
            // still includes this request, before the reservation is dropped.
            bucket.RefreshToCurrentMinute(now);
            ReleaseReservation(release);

            // -1 means no usable weight header. The server's Date header sets the minute, and
            // local time is used when it is missing.
            int observed = GetObservedUsedWeight(headers);
            DateTimeOffset serverTime = IPMinuteBucket.UtcMinute(headers.Date ?? now);
            // Responses dated before the bucket's current minute are stale and are ignored.
            if (observed >= 0 && serverTime >= bucket.MinuteUtc)
            {
                bucket.RefreshToCurrentMinute(serverTime);
                // The server count lacks requests still in flight, so Reserved is added, and Max
                // only ever raises the count. Example: local 100, header 300, Reserved 10 gives
                // 310.
                bucket.ObservedWeight = Math.Max(bucket.ObservedWeight, observed + bucket.Reserved);
            }
        }
    }

    /// <summary>
    /// Applies 429/418 and Binance IP-ban backoff.
    /// </summary>
    public override void ProcessResponse(
        RateLimitRequestContext<EndpointSlidingWindowLimiter> context,
        HttpStatusCode statusCode,
        HttpResponseHeaders headers,
        string responseBody,
        int? exchangeErrorCode)
    {
        lock (_gate)
        {
            UpdateFromHeaders(context, headers);

            // 418 is compared numerically. Exchange error -1003 also triggers backoff whatever the
            // status code.
            bool retryableRateLimit = statusCode == HttpStatusCode.TooManyRequests || (int)statusCode == 418;
            if (!retryableRateLimit && exchangeErrorCode != -1003)
                return;

            DateTimeOffset now = _clock.GetUtcNow();
            TimeSpan retryAfter = GetRetryAfter(headers, now);
            DateTimeOffset banUntil = ParseIpBanUntil(responseBody);

            // Precedence is Retry-After, then a future ban time from the body, then two minutes
            // for 418, else the next UTC minute. Example: a bare 429 at 12:00:40 backs off until
            // 12:01:00.
            DateTimeOffset backoff = retryAfter > TimeSpan.Zero
                ? now.Add(retryAfter)
                : banUntil > now
                    ? banUntil
                    : statusCode == (HttpStatusCode)418
                        ? now.AddMinutes(2)
                        : IPMinuteBucket.UtcMinute(now).AddMinutes(1);

            // A later ban time still overrides a shorter Retry-After.
            if (banUntil > backoff)
                backoff = banUntil;

            // The shared deadline only extends, so a short response cannot cut an earlier longer
            // backoff.
            if (backoff > _sharedBackoffUntilUtc)
                _sharedBackoffUntilUtc = backoff;
        }
    }

    /// <summary>
    /// Prices the request for its bucket. A null method, as from the public overload, matches none
    /// of the method-specific branches.
    /// </summary>
    internal static int GetWeight(string requestUri, HttpMethod? method)
    {
        string path = NormalizedPath(requestUri);
        bool hasSymbol = !string.IsNullOrEmpty(GetQueryValue(requestUri, "symbol"));

        switch (path)
        {
            case "/api/v3/depth":
            case "/fapi/v1/depth":
                // Spot defaults to 100 and caps at 5000, futures defaults to 500 and caps at 1000.
                // Example: spot limit=500 costs 25, and futures with no limit costs 10.
                int limit = GetLimit(requestUri, path.StartsWith("/api/", StringComparison.Ordinal) ? 100 : 500, path.StartsWith("/api/", StringComparison.Ordinal) ? 5000 : 1000);
                return path.StartsWith("/api/", StringComparison.Ordinal)
                    ? limit <= 100 ? 5 : limit <= 500 ? 25 : limit <= 1000 ? 50 : 250
                    : limit <= 50 ? 2 : limit <= 100 ? 5 : limit <= 500 ? 10 : 20;
            case "/fapi/v1/klines":
            case "/fapi/v1/continuousKlines":
            case "/fapi/v1/indexPriceKlines":
            case "/fapi/v1/markPriceKlines":
                int klineLimit = GetLimit(requestUri, 500, 1500);
                // With no limit the default of 500 costs 5. A limit of 99 costs 1, and 1500 costs
                // 10.
                return klineLimit < 100 ? 1 : klineLimit < 500 ? 2 : klineLimit <= 1000 ? 5 : 10;
            case "/api/v3/openOrders":
                return method == HttpMethod.Delete ? 1 : hasSymbol ? 6 : 80;
            case "/fapi/v1/openOrders":
            case "/fapi/v1/openAlgoOrders":
                return hasSymbol ? 1 : 40;
            case "/fapi/v1/batchOrders":
                return method == HttpMethod.Delete ? 1 : 5;
            case "/api/v3/order":
                return method == HttpMethod.Post || method == HttpMethod.Delete ? 1 : 4;
            case "/fapi/v1/order":
            case "/fapi/v1/algoOrder":
                return method == HttpMethod.Post ? 0 : 1;
            case "/fapi/v1/ticker/24hr":
                return hasSymbol ? 1 : 40;
            case "/fapi/v1/ticker/price":
            case "/fapi/v1/ticker/bookTicker":
                return hasSymbol ? 1 : 2;
            case "/api/v3/ticker/bookTicker":
            case "/api/v3/ticker/price":
                return hasSymbol ? 2 : 4;
            case "/api/v3/ticker/24hr":
                string symbols = GetQueryValue(requestUri, "symbols") ?? "";
                // Without symbol or symbols the item count is int.MaxValue, pricing the call at
                // 80. Otherwise items are the commas plus one, so 25 symbols cost 40.
                int items = hasSymbol ? 1 : string.IsNullOrEmpty(symbols) ? int.MaxValue : symbols.Count(static c => c == ',') + 1;
                return items <= 20 ? 2 : items <= 100 ? 40 : 80;
            default:
                // An unknown path is priced at its flavor's default full bucket, so it is admitted
                // only in an otherwise empty minute of a bucket that size.
                return _weights.GetValueOrDefault(path, Flavor(path) == "FUTURES" ? 2000 : 5400);
        }
    }

    internal async Task<RateLimitRequestContext<EndpointSlidingWindowLimiter>> AcquireAsync(
        string? apiKey,
        string requestUri,
        HttpMethod? method,
        CancellationToken token)
    {
        // Order requests and signed requests are classified once, before the wait loop.
        IPMinuteBucket ip = ChooseBucket(requestUri);
        int weight = GetWeight(requestUri, method);
        bool orderWait = IsOrderRequest(requestUri, method);
        bool signed = GetQueryValue(requestUri, "signature") is not null;

        while (true)
        {
            TimeSpan delay;
            // The delay is computed inside the lock but slept outside it, so waiting never blocks
            // other callers.
            using (_gate.EnterScope())
            {
                token.ThrowIfCancellationRequested();
                DateTimeOffset now = _clock.GetUtcNow();
                ip.RefreshToCurrentMinute(now);

                delay = _sharedBackoffUntilUtc - now;
                // Order requests skip both reservation and the weak table once no backoff is
                // active; their release callback does nothing.
                if (orderWait && delay <= TimeSpan.Zero)
                    return new RateLimitRequestContext<EndpointSlidingWindowLimiter>(_disabledOrderLimiter, static () => { }, requestUri);

                // A weight of 0 is admitted even into a full bucket. Example: limit 2000, observed
                // 1995, weight 5 fits, but weight 6 waits.
                if (delay <= TimeSpan.Zero && (weight == 0 || ip.ObservedWeight + weight <= ip.Limit))
                {
                    ip.ObservedWeight += weight;
                    // Reserved marks the weight as in flight, so a minute rollover carries it into
                    // the new count until it is released.
                    ip.Reserved += weight;
                    IPWeightRelease release = new(ip, weight);
                    RateLimitRequestContext<EndpointSlidingWindowLimiter> context = new(
                        _disabledOrderLimiter,
                        () => ReleaseReservationLocked(release),
                        requestUri);
                    _leases.Add(context, release);
                    return context;
                }

                // Signed requests fail instead of waiting for backoff or room. A non-order weight
                // above the limit can never fit, so it fails too. An order request gets this far
                // only while a backoff is active.
                if (signed || (!orderWait && weight > ip.Limit))
                    throw DefaultRestException.TooManyRequestsWebAppException;

                // With no backoff but a full bucket, the wait lasts until the next UTC minute.
                // Example: at 12:00:45 it waits 15 seconds.
                if (delay <= TimeSpan.Zero)
                {
                    DateTimeOffset reset = ip.MinuteUtc;
                    delay = reset.AddMinutes(1) - now;
                }
            }

            // Rounding up avoids waking just before the boundary. The clock's TimeProvider drives
            // the delay, and cancellation ends the wait by throwing.
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(delay.TotalMilliseconds)), _clock, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every API key maps to one identity, so any base-class state keyed by identity is shared by
    /// the whole IP.
    /// </summary>
    protected override string GetIdentityKey(string? apiKey)
        => "_PUBLIC_IP_";

    /// <summary>
    /// The flavor is appended to the identity, giving keys such as "_PUBLIC_IP_:SPOT".
    /// </summary>
    protected override (string IdentityKey, string Endpoint) CreateEndpointKey(string identityKey, string normalizedRequestUri)
        => (identityKey + ":" + Flavor(normalizedRequestUri), normalizedRequestUri);

    private static EndpointSlidingWindowLimiter CreateLimiter((string IdentityKey, string Endpoint) key) =>
        new(1, TimeSpan.FromMinutes(1), 10, TimeSpan.FromSeconds(1), true);

    /// <summary>
    /// Only a "/fapi/" prefix means FUTURES. Every other path, including "/sapi/", is SPOT.
    /// </summary>
    private static string Flavor(string normalizedRequestUri)
    {
        int queryIndex = normalizedRequestUri.IndexOf('?', StringComparison.Ordinal);
        if (queryIndex >= 0)
            normalizedRequestUri = normalizedRequestUri[..queryIndex];
        return normalizedRequestUri.StartsWith("/fapi/", StringComparison.Ordinal) ? "FUTURES" : "SPOT";
    }

    /// <summary>
    /// Idempotent through Released. The caller must already hold _gate.
    /// </summary>
    private static void ReleaseReservation(IPWeightRelease release)
    {
        if (release.Released)
            return;

        release.Bucket.Reserved -= release.Weight;
        release.Released = true;
    }

    private void ReleaseReservationLocked(IPWeightRelease release)
    {
        lock (_gate)
        {
            ReleaseReservation(release);
        }
    }

    private IPMinuteBucket ChooseBucket(string requestUri) => Flavor(requestUri) == "FUTURES" ? _futuresIp : _spotIp;

    /// <summary>
    /// Only strips the query; case and trailing slashes are left as they are.
    /// </summary>
    private static string NormalizedPath(string relativeUri)
    {
        int queryIndex = relativeUri.IndexOf('?', StringComparison.Ordinal);
        string path = queryIndex < 0 ? relativeUri : relativeUri[..queryIndex];
        return path;
    }

    /// <summary>
    /// Returns the unescaped value of the first matching key, an empty string for "key=", or null
    /// when absent. Keys are compared without unescaping, and parts without '=' are skipped.
    /// </summary>
    private static string? GetQueryValue(string relativeUri, string key)
    {
        int queryIndex = relativeUri.IndexOf('?', StringComparison.Ordinal);
        if (queryIndex < 0)
            return null;

        ReadOnlySpan<char> query = relativeUri.AsSpan(queryIndex + 1);
        while (!query.IsEmpty)
        {
            int separator = query.IndexOf('&');
            ReadOnlySpan<char> part = separator >= 0 ? query[..separator] : query;
            int equals = part.IndexOf('=');
            if (equals >= 0 && part[..equals].Equals(key, StringComparison.Ordinal))
                return Uri.UnescapeDataString(part[(equals + 1)..].ToString());
            if (separator < 0)
                break;
            query = query[(separator + 1)..];
        }
        return null;
    }

    private static int GetLimit(string relativeUri, int defaultLimit, int maximumLimit)
    {
        string? raw = GetQueryValue(relativeUri, "limit");
        if (raw is null)
            return defaultLimit;

        // NumberStyles.None rejects signs and spaces, so "-5", "abc" and "0" all fall back to the
        // maximum and are priced at the highest tier.
        if (!int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int parsed) || parsed <= 0)
            return maximumLimit;
        return Math.Min(parsed, maximumLimit);
    }

    /// <summary>
    /// Reads the digits after "banned until" as Unix milliseconds. No digits, or an out-of-range
    /// value, yields MinValue, which never counts as a future ban.
    /// </summary>
    private static DateTimeOffset ParseIpBanUntil(string responseBody)
    {
        int index = responseBody.IndexOf("banned until", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return DateTimeOffset.MinValue;

        ReadOnlySpan<char> tail = responseBody.AsSpan(index + "banned until".Length).TrimStart();
        int end = 0;
        while (end < tail.Length && char.IsAsciiDigit(tail[end]))
            end++;

        return long.TryParse(tail[..end], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long ms) && ms >= 0 && ms <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
            : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Both header names count, and the largest parsed value across every entry wins.
    /// </summary>
    private static int GetObservedUsedWeight(HttpResponseHeaders headers)
    {
        int observed = -1;
        foreach (KeyValuePair<string, IEnumerable<string>> header in headers)
        {
            if (!(header.Key.Equals("X-MBX-USED-WEIGHT-1M", StringComparison.OrdinalIgnoreCase) ||
                  header.Key.Equals("X-MBX-USED-WEIGHT", StringComparison.OrdinalIgnoreCase)))
                continue;

            foreach (string value in header.Value)
            {
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed))
                    observed = Math.Max(observed, parsed);
            }
        }
        return observed;
    }

    /// <summary>
    /// A delta is returned as given. A date is turned into time remaining from now, floored at
    /// zero.
    /// </summary>
    private static TimeSpan GetRetryAfter(HttpResponseHeaders headers, DateTimeOffset now)
    {
        if (headers.RetryAfter is null)
            return TimeSpan.Zero;

        if (headers.RetryAfter.Delta is { } delta)
            return delta;

        if (headers.RetryAfter.Date is { } date)
        {
            TimeSpan remaining = date - now;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        return TimeSpan.Zero;
    }

    private static bool IsOrderRequest(string requestUri, HttpMethod? method)
    {
        // A null method or GET is never an order request, so the public AcquireAsync always goes
        // through the weight check.
        bool isStateful = method == HttpMethod.Post || method == HttpMethod.Delete || method == HttpMethod.Put;
        if (!isStateful)
            return false;

        return NormalizedPath(requestUri) switch
        {
            "/api/v3/order" or "/api/v3/order/cancelReplace" or "/api/v3/openOrders" or
            "/fapi/v1/algoOrder" or "/fapi/v1/order" or "/fapi/v1/batchOrders" or
            "/fapi/v1/allOpenOrders" or "/fapi/v1/algoOpenOrders" => true,
            _ => false
        };
    }

    /// <summary>
    /// Weight counter for one UTC minute. MinuteUtc starts at the default value, so the first
    /// refresh always rolls it over.
    /// </summary>
    private sealed class IPMinuteBucket
    {
        public IPMinuteBucket(int limit)
        {
            Limit = limit;
        }

        public int Limit { get; }

        public DateTimeOffset MinuteUtc { get; private set; }

        public long ObservedWeight { get; set; }

        /// <summary>
        /// Weight acquired and not yet released, kept so in-flight requests survive a minute reset.
        /// </summary>
        public long Reserved { get; set; }

        public static DateTimeOffset UtcMinute(DateTimeOffset value)
        {
            DateTime utc = value.UtcDateTime;
            // Truncates to the whole UTC minute, dropping seconds and finer parts.
            return new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, TimeSpan.Zero);
        }

        public void RefreshToCurrentMinute(DateTimeOffset now)
        {
            DateTimeOffset minute = UtcMinute(now);
            // Only moves forward, so an older time leaves the bucket unchanged.
            if (minute > MinuteUtc)
            {
                MinuteUtc = minute;
                ObservedWeight = Reserved;
            }
        }
    }

    /// <summary>
    /// Per-request reservation. Released guards the single decrement, and Observed guards the
    /// single header update.
    /// </summary>
    private sealed class IPWeightRelease
    {
        public IPWeightRelease(IPMinuteBucket bucket, int weight)
        {
            Bucket = bucket;
            Weight = weight;
        }

        public IPMinuteBucket Bucket { get; }

        public int Weight { get; }

        public bool Released { get; set; }

        public bool Observed { get; set; }
    }
}
