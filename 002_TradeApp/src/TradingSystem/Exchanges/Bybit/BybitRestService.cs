/*
 * Sends public and signed HTTP requests to Bybit's REST API and turns each reply into either a
 * deserialized DTO or a DefaultRestException. Both public entry points follow the same order:
 * build the query string, register the endpoint for rate-limit notifications, fail fast if that
 * endpoint is already known to be blocked, acquire a slot from the shared
 * BybitRateLimiterCoordinator, and then call SendAsync while holding that slot. Per-endpoint block
 * flags are kept under one lock and merged into a single blocked/unblocked signal for the optional
 * callback. Dispose releases those subscriptions and then the HttpClient the instance was given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Interfaces;
using TradeApp.TradingSystem.Exchanges.RateLimiting;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bybit;

/// <summary>
/// Represents a signed or unsigned REST service (depending on <see cref="BybitRestService" /> secret value) to Bybit's REST API
/// </summary>
internal sealed class BybitRestService : IRestService, IDisposable
{
    /// <summary>
    /// The recvWindow that reaches the signature and headers comes only from SendSignedAsync's
    /// parameter, not from this constant.
    /// </summary>
    internal const int DefaultRecvWindow = 45_000;
    internal const int DefaultFastCancellationTimeoutS = 15;
    internal const int DefaultSlowCancellationTimeoutS = 120;

    /// <param name="Signature">The signature of the request</param>
    /// <param name="Timestamp">Exact millisecond epoch that was signed</param>
    /// <param name="RecvWindow">Time window the server will accept</param>
    /// <param name="Referer">The referer provided by the signature service</param>
    private readonly record struct SignedHeaders(string Signature, long Timestamp, int RecvWindow, string Referer);

    /// <summary>
    /// Stays empty when the unsigned constructor is used, so SendAsync sends no API-key header and
    /// the limiter's acquire and subscribe calls are keyed by the empty string.
    /// </summary>
    private readonly string _apiKey = string.Empty;
    private readonly ISignatureService? _signatureService;

    private readonly string _baseUrl;
    private readonly HttpClient _httpClient;
    private readonly BybitRateLimiterCoordinator _rateLimiterCoordinator;
    /// <summary>
    /// Guards _rateLimitStatesByUri and _isRateLimitBlocked, which coordinator callbacks may update
    /// while requests are running.
    /// </summary>
    private readonly Lock _rateLimitStateLock = new();
    /// <summary>
    /// Keyed by the normalized request URI, so one entry and one subscription are shared by every
    /// request that normalizes to the same endpoint.
    /// </summary>
    private readonly Dictionary<string, RateLimitSubscriptionState> _rateLimitStatesByUri = new(StringComparer.Ordinal);
    /// <summary>
    /// When null, no subscriptions are made and ThrowIfKnownRateLimited never throws; requests then
    /// rely only on AcquireRateLimitAsync.
    /// </summary>
    private readonly Action<bool>? _rateLimitBlockedChanged;
    /// <summary>
    /// Aggregate of all entries' IsBlocked flags; it is true when at least one endpoint is blocked.
    /// </summary>
    private bool _isRateLimitBlocked;
    private bool _isDisposed;
    private readonly bool _useProxy;
    private bool _isArgentina;

    /// <summary>
    /// Initializes a new instance of unsigned or signed Bybit REST service
    /// </summary>
    public BybitRestService(
        HttpClient httpClient,
        string baseUrl,
        bool useProxy,
        Action<bool>? rateLimitBlockedChanged = null)
    {
        _httpClient = httpClient;
        _baseUrl = baseUrl;
        _rateLimiterCoordinator = BybitRateLimiterCoordinator.Shared;
        _rateLimitBlockedChanged = rateLimitBlockedChanged;
        UseProxy = useProxy;
    }

    /// <summary>
    /// Initializes a new instance of signed Bybit REST service
    /// </summary>
    public BybitRestService(
        HttpClient httpClient,
        string baseUrl,
        string apiKey,
        ISignatureService? signatureService,
        bool useProxy,
        Action<bool>? rateLimitBlockedChanged = null)
        : this(httpClient, baseUrl, useProxy, rateLimitBlockedChanged)
    {
        _apiKey = apiKey;
        _signatureService = signatureService;
    }

    public bool IsDisposed
    {
        get => _isDisposed;
        private set => _isDisposed = value;
    }

    /// <summary>
    /// Flags whether this rest service uses CEF's http handler as a proxy instead of using a local one
    /// </summary>
    internal bool UseProxy
    {
        get => _useProxy;
        init => _useProxy = value;
    }

    /// <summary>
    /// Read on every SendAsync call, so changing it affects later requests without rebuilding the
    /// service.
    /// </summary>
    internal bool IsArgentina
    {
        get => _isArgentina;
        set => _isArgentina = value;
    }

    /// <summary>
    /// Sends an unsigned request to Bybit's REST API endpoint
    /// </summary>
    public async Task<T> SendPublicAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        CancellationToken token,
        Dictionary<string, object?>? query = null,
        object? content = null)
    {
        // build URI
        if (query is not null)
        {
            // The query is built only when a dictionary is given; if it yields no text, no "?" is
            // appended.
            var queryBuilder = HttpUtility.BuildQueryString(query, false, true);
            if (queryBuilder.Length > 0)
            {
                requestUri += "?" + queryBuilder;
            }
        }

        // Subscribing comes before the block check so the endpoint already has a state entry once
        // the coordinator starts reporting its status.
        SubscribeToRateLimitState(requestUri);
        ThrowIfKnownRateLimited(requestUri);

        // The context is disposed after SendAsync returns or throws, so the acquired slot is
        // released on every path.
        var rateLimitContext = await AcquireRateLimitAsync(requestUri, token).ConfigureAwait(false);
        using (rateLimitContext)
        {
            return await SendAsync<T>(requestUri, httpMethod, rateLimitContext, token, content: content).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends a signed request to Bybit's REST API endpoint
    /// </summary>
    public async Task<T> SendSignedAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        SyncDateTime timestampProvider,
        int recvWindow,
        CancellationToken token,
        Dictionary<string, object?>? query = null,
        object? content = null)
    {
        // Checked before any rate-limit work, so a service without a signature service never
        // subscribes or takes a slot for signed calls.
        if (_signatureService is null)
        {
            throw new AppException(AppNotification.RestSignatureNotProvided, _baseUrl);
        }

        // A null query gives an empty string, so a GET without parameters signs an empty payload.
        var queryString = query is null ? string.Empty : HttpUtility.BuildQueryString(query, false, true).ToString();
        object payload;
        if (httpMethod == HttpMethod.Post)
        {
            // For POST, only the body text is signed; a query string, if present, is still
            // appended to the URI.
            payload = content ?? string.Empty;
        }
        else
        {
            // Only GET and POST reach signing; every other method throws before the URI is
            // changed.
            if (httpMethod != HttpMethod.Get)
            {
                throw new NotSupportedException($"Bybit exchange doesn't support '{httpMethod}' REST method");
            }

            payload = queryString;
        }

        if (queryString.Length > 0)
        {
            requestUri += "?" + queryString;
        }

        SubscribeToRateLimitState(requestUri);
        ThrowIfKnownRateLimited(requestUri);

        var rateLimitContext = await AcquireRateLimitAsync(requestUri, token).ConfigureAwait(false);
        using (rateLimitContext)
        {
            // sign
            var timestamp = timestampProvider.GetTimestamp();
            // Signed text is timestamp, API key, recvWindow and payload joined without separators;
            // for example, timestamp 1000, key "k", recvWindow 5000 and query "a=1" give
            // "1000k5000a=1". The timestamp is read after the limiter slot is acquired, so time
            // spent waiting does not age it.
            var toSign = timestamp.ToString(CultureInfo.InvariantCulture) + _apiKey + recvWindow.ToString(CultureInfo.InvariantCulture) + payload.ToString();
            var signature = _signatureService.Sign(toSign);
            return await SendAsync<T>(requestUri, httpMethod, rateLimitContext, token, new SignedHeaders(signature, timestamp, recvWindow, _signatureService.Referer), content).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        IsDisposed = true;
        DisposeRateLimitState();
        _httpClient.Dispose();
    }

    /// <summary>
    /// Sends a REST request to Bybit's REST API endpoint
    /// </summary>
    /// <param name="requestUri">The HTTP request URI</param>
    /// <param name="httpMethod">The HTTP method</param>
    /// <param name="token">A cancellation token</param>
    /// <param name="content">The body of the request</param>
    /// <param name="signature">The signature data to include with the request, if required</param>
    /// <typeparam name="T">The response type of the request</typeparam>
    /// <returns>A response content</returns>
    /// <exception cref="DefaultRestException">Thrown when request is unsuccessful or there is a deserialization error</exception>
    private async Task<T> SendAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        RateLimitRequestContext<EndpointSlidingWindowLimiter> rateLimitContext,
        CancellationToken token,
        SignedHeaders? signature = null,
        object? content = null)
    {
        // The relative URI, including any query string, is appended directly to _baseUrl with no
        // separator.
        using var request = new HttpRequestMessage(httpMethod, _baseUrl + requestUri);

        // headers
        var contentText = content?.ToString();
        if (contentText is not null)
        {
            // A null body sends no content; otherwise its ToString() text is sent as UTF-8 JSON,
            // which is the same text SendSignedAsync signed for POST.
            request.Content = new StringContent(contentText, Encoding.UTF8, "application/json");
        }

        request.Headers.Add("User-Agent", ProgramCore.UserAgent);
        if (!string.IsNullOrWhiteSpace(_apiKey))
        {
            // Sent on unsigned requests too whenever a key is set.
            request.Headers.Add("X-BAPI-API-KEY", _apiKey);
        }

        if (signature is not null)
        {
            request.Headers.Add("X-BAPI-SIGN", signature.Value.Signature);
            request.Headers.Add("X-BAPI-SIGN-TYPE", "2");
            request.Headers.Add("X-BAPI-TIMESTAMP", signature.Value.Timestamp.ToString(CultureInfo.InvariantCulture));
            request.Headers.Add("X-BAPI-RECV-WINDOW", signature.Value.RecvWindow.ToString(CultureInfo.InvariantCulture));
            request.Headers.Add("Referer", signature.Value.Referer);
        }

        // Added in addition to any signing headers, independent of whether the request is signed.
        if (IsArgentina)
        {
            request.Headers.Add("x-site-id", "ARG_BTL");
        }

        // request
        using var response = await _httpClient.SendAsync(request, token).ConfigureAwait(false);
        // Header limit data is passed to the coordinator before the body is read, for successful
        // and failed replies alike.
        _rateLimiterCoordinator.UpdateFromHeaders(rateLimitContext, response.Headers);
        using var responseStream = response.Content;
        var responseContent = await responseStream.ReadAsByteArrayAsync(token).ConfigureAwait(false);

        // basic response
        if (response.IsSuccessStatusCode && typeof(T) == typeof(string))
        {
            // A 2xx reply requested as string returns the raw body without any ReturnCode check,
            // so an error reported inside the body is not detected here.
            return (T)(object)Encoding.UTF8.GetString(responseContent);
        }

        // Bybit response
        T dto;
        try
        {
            dto = JsonSerializer.Generic.Utf8.Deserialize<T>(responseContent);

            // valid response - valid response content - no content (ret_code != 0 || success = false)
            if (response.IsSuccessStatusCode && dto is IBybitBaseRestResponse { ReturnCode: 0 })
            {
                return dto;
            }
        }
        catch (Exception e)
        when (response.IsSuccessStatusCode && e is InvalidOperationException or JsonParserException or InvalidCastException)
        {
            // A 2xx body that cannot be mapped to T becomes a mapping error that carries the
            // status, headers and raw body.
            throw new DefaultRestException("Failed to map response from " + requestUri, e)
            {
                StatusCode = (int)response.StatusCode,
                Headers = response.Headers.ToDictionary(
                    static k => k.Key,
                    static v => v.Value,
                    StringComparer.Ordinal),
                Data =
                {
                    { "ResponseContent", Encoding.UTF8.GetString(responseContent) }
                }
            };
        }
        catch (Exception e)
        when (e is InvalidOperationException or JsonParserException or InvalidCastException)
        {
            // A failed response whose body is not a Bybit response is reported below.
            dto = default!;
        }

        // Bybit unsuccessful exception
        var dto2 = dto as IBybitBaseRestResponse;
        // ProcessResponse is reached only on failure paths, after the body is decoded, so the
        // coordinator sees the status, headers, text and any ReturnCode of each rejected request.
        var fullResponseContent = Encoding.UTF8.GetString(responseContent);

        _rateLimiterCoordinator.ProcessResponse(
            rateLimitContext,
            response.StatusCode,
            response.Headers,
            fullResponseContent,
            dto2?.ReturnCode);

        var exception = new DefaultRestException(fullResponseContent);
        if (dto2 is not null)
        {
            try
            {
                // If building the API exception throws JsonParserException, the body is checked
                // for 403 page markers after removing spaces and is reported as
                // TooManyRequestsWebAppException when one is found.
                exception.ApiException = new DefaultApiException(dto2.ReturnMessage, dto2.ReturnCode);
            }
            catch (JsonParserException e)
            {
                var normalized = fullResponseContent.Replace(" ", string.Empty, StringComparison.Ordinal);
                exception = normalized.Contains("<head><title>403Forbidden</title></head>", StringComparison.OrdinalIgnoreCase)
                            || normalized.Contains("<H1>403ERROR</H1>", StringComparison.OrdinalIgnoreCase)
                    ? DefaultRestException.TooManyRequestsWebAppException
                    : new DefaultRestException(fullResponseContent, e);
            }
        }
        else
        {
            // an access restriction of the source IP using AWS's Web Application Firewall
            // https://aws.amazon.com/de/waf/
            var isRestrictedLocation = fullResponseContent.Contains("cloudfront", StringComparison.OrdinalIgnoreCase);
            // A body mentioning CloudFront is mapped to the first restricted-location code; any
            // other unparseable failure gets code -1.
            exception.ApiException = isRestrictedLocation
                    ? new DefaultApiException(
                        "CloudFront exception",
                        BybitExceptionConverter.RestrictedLocationCodes[0])
                    : new DefaultApiException(
                        "Unsuccessful response with no content",
                        -1);
        }

        // Status and headers are set last so they are present whichever exception instance was
        // chosen above.
        exception.StatusCode = (int)response.StatusCode;
        exception.Headers = response.Headers.ToDictionary(
            static k => k.Key,
            static v => v.Value,
            StringComparer.Ordinal);
        throw exception;
    }

    private async Task<RateLimitRequestContext<EndpointSlidingWindowLimiter>> AcquireRateLimitAsync(string requestUri, CancellationToken token)
    {
        return await _rateLimiterCoordinator.AcquireAsync(_apiKey, requestUri, token).ConfigureAwait(false);
    }

    private void SubscribeToRateLimitState(string requestUri)
    {
        if (_rateLimitBlockedChanged is null)
        {
            return;
        }

        // Only the state key is normalized; the coordinator receives the raw URI.
        var normalizedRequestUri = HttpUtility.NormalizeRequestUri(requestUri);
        RateLimitSubscriptionState subscriptionState;

        using (_rateLimitStateLock.EnterScope())
        {
            // A second caller for the same endpoint returns here even while the first is still
            // inside Subscribe, so Subscription can briefly be null.
            if (_rateLimitStatesByUri.ContainsKey(normalizedRequestUri))
            {
                return;
            }

            subscriptionState = new RateLimitSubscriptionState();
            // The entry is stored before Subscribe is called, so a block notification arriving
            // during or after that call finds its state.
            _rateLimitStatesByUri[normalizedRequestUri] = subscriptionState;
        }

        try
        {
            subscriptionState.Subscription = _rateLimiterCoordinator.Subscribe(
                _apiKey,
                requestUri,
                isBlocked => UpdateRateLimitBlockState(normalizedRequestUri, isBlocked));
        }
        catch
        {
            using (_rateLimitStateLock.EnterScope())
            {
                // When subscribing fails, the entry is removed and the aggregate is recomputed
                // without invoking the callback, and the error is rethrown.
                _rateLimitStatesByUri.Remove(normalizedRequestUri);
                _isRateLimitBlocked = _rateLimitStatesByUri.Any(static item => item.Value.IsBlocked);
            }

            throw;
        }
    }

    private void ThrowIfKnownRateLimited(string requestUri)
    {
        if (_rateLimitBlockedChanged is null)
        {
            return;
        }

        var normalizedRequestUri = HttpUtility.NormalizeRequestUri(requestUri);
        using (_rateLimitStateLock.EnterScope())
        {
            if (!_rateLimitStatesByUri.TryGetValue(normalizedRequestUri, out var state) || !state.IsBlocked)
            {
                return;
            }
        }

        // Fails before a limiter slot is taken, using the same exception as a 403 page.
        throw DefaultRestException.TooManyRequestsWebAppException;
    }

    private void UpdateRateLimitBlockState(string normalizedRequestUri, bool isBlocked)
    {
        bool value;
        bool changed;
        using (_rateLimitStateLock.EnterScope())
        {
            // Notifications for unknown endpoints, such as those arriving after Dispose cleared
            // the map, and repeats of the current state are ignored.
            if (!_rateLimitStatesByUri.TryGetValue(normalizedRequestUri, out var state)
                || state.IsBlocked == isBlocked)
            {
                return;
            }

            state.IsBlocked = isBlocked;
            // The callback fires only when the aggregate flips. Example with endpoints A and B: A
            // blocked gives true and fires; B blocked fires nothing; A unblocked still gives true;
            // B unblocked gives false and fires.
            value = _rateLimitStatesByUri.Any(static item => item.Value.IsBlocked);
            changed = _isRateLimitBlocked != value;
            _isRateLimitBlocked = value;
        }

        if (changed)
        {
            // Invoked outside the lock so callback code does not run while the lock is held.
            _rateLimitBlockedChanged?.Invoke(value);
        }
    }

    private void DisposeRateLimitState()
    {
        Action<bool>? callback = null;
        List<IDisposable>? subscriptions = null;
        using (_rateLimitStateLock.EnterScope())
        {
            if (_rateLimitStatesByUri.Count > 0)
            {
                // Subscriptions are copied under the lock and disposed after it is released;
                // entries whose Subscribe has not finished are skipped.
                subscriptions = _rateLimitStatesByUri.Values
                    .Select(static item => item.Subscription)
                    .Where(static item => item is not null)
                    .Cast<IDisposable>()
                    .ToList();
            }

            _rateLimitStatesByUri.Clear();
            if (_isRateLimitBlocked)
            {
                _isRateLimitBlocked = false;
                callback = _rateLimitBlockedChanged;
            }
        }

        subscriptions?.ForEach(static item => item.Dispose());

        // Reports false only if the aggregate was blocked, so listeners are not left in a blocked
        // state.
        callback?.Invoke(false);
    }

    /// <summary>
    /// Mutable holder shared between the map and the subscription callback; both fields are read
    /// and written under _rateLimitStateLock, except Subscription's first assignment.
    /// </summary>
    private sealed class RateLimitSubscriptionState
    {
        public IDisposable? Subscription;
        public bool IsBlocked;
    }
}
