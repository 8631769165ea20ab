/*
 * Sends public REST requests to the exchange API through a shared rate-limiter coordinator,
 * turning any non-success response into a DefaultRestException that carries the status, headers
 * and any parsed API error code. Signed requests are not handled. When a blocked-change callback
 * is supplied, each in-flight public request on a rate-limited route holds a reference on a
 * per-endpoint entry that subscribes to the coordinator's block notifications. While any entry is
 * blocked, new public requests fail at once with a rate-limit exception, and the callback hears
 * only when that overall blocked flag flips. All health state is guarded by _rateLimitHealthGate,
 * while subscriptions are disposed and callbacks invoked after the lock is released.
 */
using MessagePack;
using SpanJson;
using System.Net.Http;
using System.Text;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha;

internal sealed class BinanceAlphaRestService : IRestService, IDisposable
{
    internal const int DefaultRecvWindow = 45000;

    internal const int DefaultFastCancellationTimeoutS = 15;

    internal const int DefaultSlowCancellationTimeoutS = 120;
    internal static readonly string DefaultBaseSpotUrl = BinanceAlphaConsts.RestBaseUrl;

    private readonly string _baseSpotUrl;
    private readonly HttpClient _httpClient;
    private readonly BinanceAlphaRateLimiterCoordinator _rateLimiterCoordinator;
    private readonly Lock _rateLimitHealthGate = new();
    /// <summary>
    /// Keyed by normalized request URI. An entry lives while requests on it are in flight, or while
    /// the coordinator reports it blocked.
    /// </summary>
    private readonly Dictionary<string, PublicRestHealthState> _publicRestEndpointHealth = new(StringComparer.Ordinal);
    private readonly Action<bool>? _rateLimitBlockedChanged;
    /// <summary>
    /// Cached "any entry IsBlocked" value, recomputed under the gate whenever entries are removed
    /// or change state.
    /// </summary>
    private bool _isAnyPublicRestEndpointBlocked;
    private bool _isDisposed = false;

    // Constructor to inject HttpClient
    public BinanceAlphaRestService(
        HttpClient httpClient,
        bool useProxy,
        Action<bool>? rateLimitBlockedChanged = null)
    {
        _httpClient = httpClient;
        // Every instance uses the default base URL, and ExecuteSendAsync appends requestUri to it
        // unchanged.
        _baseSpotUrl = DefaultBaseSpotUrl;
        // The coordinator is the static Shared instance, so limits are counted across all services
        // built this way.
        _rateLimiterCoordinator = BinanceAlphaRateLimiterCoordinator.Shared;
        _rateLimitBlockedChanged = rateLimitBlockedChanged;
        UseProxy = useProxy;
    }

    public bool IsDisposed
    {
        get => _isDisposed;
        private set => _isDisposed = value;
    }

    internal bool UseProxy { get; init; }

    public async Task<T> SendPublicAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        CancellationToken token,
        Dictionary<string, object?>? query = null,
        object? content = null)
    {
        if (query is not null)
        {
            StringBuilder queryBuilder = HttpUtility.BuildQueryString(query, false, true);
            // An empty query leaves the URI as it was, without a trailing '?'.
            if (queryBuilder.Length > 0)
            {
                requestUri = $"{requestUri}?{queryBuilder}";
            }
        }

        // Called before the try: if subscribing fails, BeginPublicRestRequest has already removed
        // its entry, so no matching End call is needed.
        string? blockedEndpoint = BeginPublicRestRequest(requestUri);
        try
        {
            // Runs after registration and before the limiter wait, so a blocked state fails fast
            // instead of queueing for a slot.
            ThrowIfAnyPublicRestEndpointBlocked();
            await AcquirePublicLimitAsync(requestUri, token).ConfigureAwait(false);
            return await ExecuteSendAsync<T>(requestUri, httpMethod, token, content).ConfigureAwait(false);
        }
        finally
        {
            // Releases this request's reference even when the limiter wait is cancelled or the
            // send throws, so usage counts cannot leak.
            EndPublicRestRequest(blockedEndpoint);
        }
    }

    public async Task<T> SendSignedAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        SyncDateTime timestampProvider,
        int recvWindow,
        CancellationToken token,
        Dictionary<string, object?>? query = null,
        object? content = null)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Releases the health subscriptions, which may report false to the callback, and then disposes
    /// the injected HttpClient. After construction the service owns that client.
    /// </summary>
    public void Dispose()
    {
        IsDisposed = true;
        ClearPublicRestHealthSubscriptions();
        _httpClient.Dispose();
    }

    /// <summary>
    /// Every rate-limit failure reuses the shared TooManyRequests message, so callers can recognize
    /// all of them the same way.
    /// </summary>
    private static DefaultRestException CreateRateLimitException() =>
        new(DefaultRestException.TooManyRequestsWebAppException.Message);

    private async Task<T> ExecuteSendAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token, object? content = null)
    {
        using HttpRequestMessage request = new(httpMethod, _baseSpotUrl + requestUri);

        // Add content if necessary
        if (content != null)
        {
            // The body is serialized to a UTF-16 string and then sent as UTF-8 JSON.
            request.Content = new StringContent(SpanJson.JsonSerializer.Generic.Utf16.Serialize(content),
                Encoding.UTF8, "application/json");
        }

        // Send the request
        HttpResponseMessage res = await _httpClient.SendAsync(request, token).ConfigureAwait(false);
        using HttpContent resContent = res.Content;
        // The whole body is read before the status check because the success path and the error
        // path both need the bytes.
        byte[] jsonBytes = await resContent.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
        {
            try
            {
                // When T is string, the raw text is returned without parsing.
                return typeof(T) == typeof(string)
                    ? (T)(object)Encoding.UTF8.GetString(jsonBytes)
                    : SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(jsonBytes);
            }
            catch (Exception e) when (e is InvalidOperationException or JsonParserException or InvalidCastException)
            {
                // A mapping failure keeps the status, headers and raw body (in
                // Data["ResponseContent"]) for diagnosis.
                throw new DefaultRestException($"Failed to map response from {requestUri}", e)
                {
                    StatusCode = (int)res.StatusCode,
                    Headers = res.Headers.ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal),
                    Data = { { "ResponseContent", Encoding.UTF8.GetString(jsonBytes) } }
                };
            }
        }

        // Only 4xx bodies are examined further. Other failures, such as 5xx, use the raw text as
        // the message and have no ApiException.
        string responseText = Encoding.UTF8.GetString(jsonBytes);
        DefaultRestException exception = new(responseText);
        int statusCode = (int)res.StatusCode;
        int? apiExceptionCode = null;
        if (statusCode >= 400 && statusCode < 500)
        {
            if (string.IsNullOrWhiteSpace(responseText))
            {
                // A bodyless 429 becomes the rate-limit exception with code -1003.
                // apiExceptionCode stays null here, so the coordinator sees only the 429 status.
                if (statusCode == 429)
                {
                    exception = CreateRateLimitException();
                    exception.ApiException = new BinanceAlphaAPIException(string.Empty, -1003);
                }
                else
                {
                    // Any other bodyless 4xx gets code -1, and that code is passed on to the
                    // coordinator.
                    exception.ApiException = new BinanceAlphaAPIException("Unsuccessful response with no content", -1);
                    apiExceptionCode = exception.ApiException.Code;
                }
            }
            else
            {
                try
                {
                    // The body is expected to be the exchange's JSON error object. Code can still
                    // be null if deserialization yields null.
                    exception.ApiException = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceAlphaAPIException>(jsonBytes);
                    apiExceptionCode = exception.ApiException?.Code;
                }
                catch (JsonParserException e)
                {
                    // Spaces are removed so HTML 403 pages match however they are spaced:
                    // "<title>403 Forbidden</title>" becomes "<title>403Forbidden</title>". Such
                    // pages count as rate limiting, while any other unparseable body keeps its
                    // parse error as the inner exception.
                    string compactContent = responseText.Replace(" ", string.Empty, StringComparison.Ordinal);
                    exception = compactContent.Contains("<head><title>403Forbidden</title></head>", StringComparison.OrdinalIgnoreCase)
                        || compactContent.Contains("<H1>403ERROR</H1>", StringComparison.OrdinalIgnoreCase)
                            ? CreateRateLimitException()
                            : new DefaultRestException(responseText, e);
                }
            }
        }

        // Every non-success response is reported to the coordinator before throwing, including
        // 5xx, so it can update its limits and blocks. The status and headers then overwrite those
        // on whichever exception was chosen.
        _rateLimiterCoordinator.ProcessPublicResponse(res.StatusCode, responseText, apiExceptionCode);
        exception.StatusCode = statusCode;
        exception.Headers = res.Headers.ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal);
        throw exception;
    }

    private async Task AcquirePublicLimitAsync(string requestUri, CancellationToken token) =>
        await _rateLimiterCoordinator.AcquirePublicLimitAsync(requestUri, token).ConfigureAwait(false);

    /// <summary>
    /// Returns the endpoint key only when tracking applies, meaning a callback exists and the route
    /// is rate-limited. Otherwise it returns null and EndPublicRestRequest does nothing.
    /// </summary>
    private string? BeginPublicRestRequest(string requestUri)
    {
        if (_rateLimitBlockedChanged is null || !_rateLimiterCoordinator.IsPublicRateLimitedRoute(requestUri))
        {
            return null;
        }

        string endpointKey = HttpUtility.NormalizeRequestUri(requestUri);
        PublicRestHealthState? state;
        using (_rateLimitHealthGate.EnterScope())
        {
            // Concurrent requests on the same endpoint share one entry and one subscription and
            // only raise the count. For example, three parallel calls give a count of 3.
            if (_publicRestEndpointHealth.TryGetValue(endpointKey, out state))
            {
                state.EndpointUsageCount++;
                return endpointKey;
            }

            state = new PublicRestHealthState { EndpointUsageCount = 1 };
            _publicRestEndpointHealth[endpointKey] = state;
        }

        try
        {
            // The subscription is created after the gate is released. Its notifications are keyed
            // by endpointKey and are ignored once the entry is gone.
            state.HealthSubscription = _rateLimiterCoordinator.SubscribePublicLimit(isBlocked => UpdatePublicRestEndpointHealth(endpointKey, isBlocked));
            return endpointKey;
        }
        catch
        {
            // The half-created entry is rolled back and the aggregate recomputed, then the error
            // propagates to SendPublicAsync.
            using (_rateLimitHealthGate.EnterScope())
            {
                _ = _publicRestEndpointHealth.Remove(endpointKey);
                _isAnyPublicRestEndpointBlocked = _publicRestEndpointHealth.Any(item => item.Value.IsBlocked);
            }
            throw;
        }
    }

    private void EndPublicRestRequest(string? endpointKey)
    {
        if (endpointKey is null)
        {
            return;
        }

        IDisposable? subscription = null;
        using (_rateLimitHealthGate.EnterScope())
        {
            if (!_publicRestEndpointHealth.TryGetValue(endpointKey, out PublicRestHealthState? state))
            {
                return;
            }

            state.EndpointUsageCount--;
            // A blocked entry outlives its last request, so the aggregate stays true until the
            // coordinator reports it unblocked. For example, with counts 2→1→0 while blocked, the
            // entry remains.
            if (state.EndpointUsageCount == 0 && !state.IsBlocked)
            {
                subscription = state.HealthSubscription;
                _ = _publicRestEndpointHealth.Remove(endpointKey);
                _isAnyPublicRestEndpointBlocked = _publicRestEndpointHealth.Any(item => item.Value.IsBlocked);
            }
        }

        // Disposed outside the gate, like every other subscription disposal here.
        subscription?.Dispose();
    }

    private void ThrowIfAnyPublicRestEndpointBlocked()
    {
        // Without a callback no entries are ever tracked, so there is nothing to check.
        if (_rateLimitBlockedChanged is null)
        {
            return;
        }

        bool isAnyPublicRestEndpointBlocked;
        using (_rateLimitHealthGate.EnterScope())
        {
            if (!_isAnyPublicRestEndpointBlocked)
            {
                return;
            }

            // The flag is read under the gate, and the exception is thrown after leaving it.
            isAnyPublicRestEndpointBlocked = _isAnyPublicRestEndpointBlocked;
        }

        if (isAnyPublicRestEndpointBlocked)
        {
            throw CreateRateLimitException();
        }
    }

    private void UpdatePublicRestEndpointHealth(string endpointKey, bool isBlocked)
    {
        bool changed;
        bool isAnyBlocked;
        IDisposable? subscription = null;

        using (_rateLimitHealthGate.EnterScope())
        {
            if (!_publicRestEndpointHealth.TryGetValue(endpointKey, out PublicRestHealthState? state))
            {
                return;
            }

            // Repeated notifications of the same state are ignored, so they cause no recomputation
            // and no callback.
            if (state.IsBlocked == isBlocked)
            {
                return;
            }

            state.IsBlocked = isBlocked;
            // The counterpart of EndPublicRestRequest: an entry kept alive only because it was
            // blocked is removed once it unblocks with no requests in flight.
            if (!isBlocked && state.EndpointUsageCount == 0)
            {
                subscription = state.HealthSubscription;
                _ = _publicRestEndpointHealth.Remove(endpointKey);
            }

            bool isAnyPublicRestEndpointBlocked = _publicRestEndpointHealth.Any(item => item.Value.IsBlocked);
            changed = _isAnyPublicRestEndpointBlocked != isAnyPublicRestEndpointBlocked;
            _isAnyPublicRestEndpointBlocked = isAnyPublicRestEndpointBlocked;
            isAnyBlocked = isAnyPublicRestEndpointBlocked;
        }

        subscription?.Dispose();

        // The callback fires only on aggregate transitions. For example, if two endpoints are
        // blocked and one unblocks, the flag stays true and nothing is invoked.
        if (changed)
        {
            _rateLimitBlockedChanged?.Invoke(isAnyBlocked);
        }
    }

    private void ClearPublicRestHealthSubscriptions()
    {
        List<IDisposable>? subscriptions = null;
        Action<bool>? healthChanged = null;

        using (_rateLimitHealthGate.EnterScope())
        {
            // Subscriptions are collected under the gate and disposed after it, so disposal never
            // runs while the lock is held.
            if (_publicRestEndpointHealth.Count > 0)
            {
                subscriptions = _publicRestEndpointHealth.Values
                    .Select(item => item.HealthSubscription)
                    .Where(item => item is not null)
                    .Cast<IDisposable>()
                    .ToList();
            }

            _publicRestEndpointHealth.Clear();
            // If anything was blocked, the reset to false is reported once to the callback.
            if (_isAnyPublicRestEndpointBlocked)
            {
                _isAnyPublicRestEndpointBlocked = false;
                healthChanged = _rateLimitBlockedChanged;
            }
        }

        if (subscriptions is not null)
        {
            foreach (IDisposable subscription in subscriptions)
            {
                subscription.Dispose();
            }
        }

        healthChanged?.Invoke(false);
    }

    /// <summary>
    /// Per-endpoint tracking record. IsBlocked and EndpointUsageCount are changed only under
    /// _rateLimitHealthGate.
    /// </summary>
    private sealed class PublicRestHealthState
    {
        public IDisposable? HealthSubscription { get; set; }

        public bool IsBlocked { get; set; }

        public int EndpointUsageCount { get; set; }
    }
}
