using System.Buffers;
using System.Net.Http.Json;
using System.Text;
using EnumsNET;
using SpanJson;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.TradingSystem.Exchanges.RateLimiting;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Binance;

/// <summary>
/// Represents the Binance REST API service for interacting with the Binance trading platform.
/// </summary>
internal sealed partial class BinanceRestService : IRestService, IDisposable
{
    /// <summary>
    /// Represents the default receive window value used in Binance REST API requests.
    /// </summary>
    /// <remarks>
    /// Represents the time period (in milliseconds) for validating the requests sent to the Binance API.
    /// </remarks>
    internal const int DefaultRecvWindow = 45000;
    /// <summary>
    /// Represents the default timeout in seconds for fast order cancellations.
    /// </summary>
    internal const int DefaultFastCancellationTimeoutS = 15;
    /// <summary>
    /// Represents the default timeout in seconds for slow order cancellations.
    /// </summary>
    internal const int DefaultSlowCancellationTimeoutS = 120;
    /// <summary>
    /// Represents the default base URL for Binance Futures API requests.
    /// </summary>
    /// <remarks>
    /// For Spot API requests, <see cref="DefaultBaseSpotUrl"/> is used instead.
    /// </remarks>
    internal static readonly string DefaultBaseFuturesUrl = BinanceConsts.DefaultFuturesBaseUrl;
    /// <summary>
    /// Represents the default base URL for Binance Spot API requests.
    /// </summary>
    /// <remarks>
    /// For Futures API requests, <see cref="DefaultBaseFuturesUrl"/> is used instead.
    /// </remarks>
    internal static readonly string DefaultBaseSpotUrl = BinanceConsts.DefaultSpotBaseUrl;
    /// <summary>
    /// Gets a value indicating whether the API service should use a proxy for sending requests.
    /// </summary>
    internal bool UseProxy { get; init; }

    /// <summary>
    /// Gets or sets the current trading mode of the system.
    /// </summary>
    /// <remarks>
    /// This property determines whether the system is operating in Futures or Spot mode.
    /// When the value changes the base URL is chosen accordingly.
    /// </remarks>
    internal SymbolType Type
    {
        get => _type;
        set
        {
            // Setting the same mode again returns early once a base URL is set, so the base URL is
            // rewritten only on a real change between Spot and Futures.
            if (_type == value && _baseUrl.Length > 0) return;
            _type = value;
            // Every mode other than Spot, including Unified, selects the Futures base URL.
            _baseUrl = _type == SymbolType.Spot ? DefaultBaseSpotUrl : DefaultBaseFuturesUrl;
        }
    }

    #region Public member

    /// <summary>
    /// Constructs a new instance of the <see cref="BinanceRestService"/> class without API key and signature service.
    /// </summary>
    /// <param name="httpClient">The HTTP client used to send requests.</param>
    /// <param name="symbolType">The type of symbol this REST service will handle (e.g., Futures or Spot).</param>
    /// <param name="useProxy">Determines whether to use a proxy for sending requests.</param>
    public BinanceRestService(HttpClient httpClient, SymbolType symbolType, bool useProxy)
    {
        _httpClient = httpClient;
        // All instances share one coordinator, so spot and futures services created separately
        // still draw from the same rate-limit budget.
        _rateLimitCoordinator = BinanceRateLimiterCoordinator.Shared;
        // Assigning through the property rather than the field is what sets the base URL, even
        // when Unified, the field's initial value, is passed.
        Type = symbolType;
        UseProxy = useProxy;
    }
    /// <summary>
    /// Constructs a new instance of the <see cref="BinanceRestService"/> class.
    /// </summary>
    /// <param name="httpClient">The HTTP client used to send requests.</param>
    /// <param name="apiKey">The API key for accessing Binance services.</param>
    /// <param name="symbolType">The type of symbol this REST service will handle (e.g., Futures or Spot).</param>
    /// <param name="signatureService">The signature service used to sign requests securely.</param>
    /// <param name="useProxy">Determines whether to use a proxy for sending requests.</param>
    public BinanceRestService(HttpClient httpClient, string apiKey, SymbolType symbolType,
        ISignatureService signatureService, bool useProxy) : this(httpClient, symbolType, useProxy)
    {
        // The public-only constructor leaves the key empty and the signature service null, so
        // signed calls on such an instance throw before any request is built.
        _apiKey = apiKey;
        _signatureService = signatureService;
    }
    /// <summary>
    /// Gets or sets a value indicating whether the <see cref="BinanceRestService"/> has been disposed.
    /// </summary>
    public bool IsDisposed { get; private set; }
    /// <summary>
    /// Sends a public HTTP request asynchronously to the specified Binance REST API endpoint.
    /// </summary>
    /// <typeparam name="T">The expected type of the response body to be returned.</typeparam>
    /// <param name="requestUri">The API endpoint relative to the base URL.</param>
    /// <param name="httpMethod">The HTTP method to use (GET, POST, etc.).</param>
    /// <param name="token">The cancellation token to cancel the request.</param>
    /// <param name="query">Optional query parameters to include in the request URL.</param>
    /// <param name="content">Optional request body content (used for POST/PUT).</param>
    /// <returns>A task returning the deserialized response of type <typeparamref name="T"/>.</returns>
    public async Task<T> SendPublicAsync<T>(string requestUri,
        HttpMethod httpMethod, CancellationToken token, Dictionary<string, object>? query = null, object? content = null)
    {
        RateLimitRequestContext<EndpointSlidingWindowLimiter> rateLimitContext;

        // The rate-limit slot is acquired only after the query string is appended, so the
        // coordinator sees the full request URI, not just the path.
        if (query is null)
            rateLimitContext = await AcquireRateLimitAsync(requestUri, httpMethod, token).ConfigureAwait(false);
        else
        {
            // Build query string
            StringBuilder sb = HttpUtility.BuildQueryString(query!, false, true);
            // An empty dictionary adds no "?" so the URI stays bare.
            if (sb.Length > 0) requestUri += "?" + sb;
            rateLimitContext = await AcquireRateLimitAsync(requestUri, httpMethod, token).ConfigureAwait(false);
        }

        // The context is disposed when the request finishes or throws, releasing the slot even on
        // failure.
        using (rateLimitContext)
            return await SendRequestAsync<T>(requestUri, httpMethod, rateLimitContext, token, content).ConfigureAwait(false);
    }
    /// <summary>
    /// Sends a signed HTTP request to a private Binance REST API endpoint asynchronously.
    /// </summary>
    /// <typeparam name="T">The expected type of the response body to be returned.</typeparam>
    /// <param name="requestUri">The API endpoint relative to the base URL.</param>
    /// <param name="httpMethod">The HTTP method to use (GET, POST, etc.).</param>
    /// <param name="timestampProvider">The timestamp provider to get current time from the server.</param>
    /// <param name="recvWindow">Request validity in milliseconds</param>
    /// <param name="token">The cancellation token to cancel the request.</param>
    /// <param name="query">Optional query parameters to include in the request URL.</param>
    /// <param name="content">Optional request body content (used for POST/PUT).</param>
    /// <returns>A task returning the deserialized response of type <typeparamref name="T"/>.</returns>
    /// <exception cref="AppException">The service wasn't provided with the required signature to interact with the exchange.</exception>
    public async Task<T> SendSignedAsync<T>(string requestUri,
        HttpMethod httpMethod, SyncDateTime timestampProvider, int recvWindow, CancellationToken token, Dictionary<string, object>? query = null, object? content = null)
    {
        // The check runs before the timestamp is read or the query is touched, so a missing signer
        // never mutates the caller's dictionary.
        if (_signatureService == null) throw new
            AppException(AppNotification.RestSignatureNotProvided, _baseUrl);
        long timestamp = timestampProvider.GetTimestamp();
        // A zero timestamp is taken as unavailable, and the request is then signed without
        // timestamp or recvWindow.
        if (timestamp != 0L)
        {
            // The caller's dictionary gains the two keys; Add throws if the caller already put
            // either one in, and reusing a dictionary across calls would throw on the second call.
            query ??= new(StringComparer.Ordinal);
            query.Add("timestamp", timestamp);
            query.Add("recvWindow", recvWindow);
        }

        StringBuilder sb = new();
        // Parameters keep the caller's insertion order, so the signed text matches the sent query.
        if (query is not null) sb = HttpUtility.BuildQueryString(query!, false, true);

        // The signature covers exactly the query string built so far, so the signature parameter
        // must come last and must not be part of the signed text.
        string signature = _signatureService.Sign(sb.ToString());
        // With no parameters, the signature is over an empty string and becomes the only query
        // parameter.
        if (sb.Length > 0) sb.Append('&');
        // The hex signature needs no escaping in practice, but escaping keeps the URI valid for
        // any signer output.
        sb.Append("signature=").Append(Uri.EscapeDataString(signature));
        requestUri += "?" + sb;

        // The limiter is keyed by the API key and the complete signed URI, so signing happens
        // before waiting; a long wait eats into the recvWindow, because the timestamp was already
        // fixed.
        RateLimitRequestContext<EndpointSlidingWindowLimiter> rateLimitContext = await AcquireRateLimitAsync(requestUri, httpMethod, token).ConfigureAwait(false);
        using (rateLimitContext)
            return await SendRequestAsync<T>(requestUri, httpMethod, rateLimitContext, token, content).ConfigureAwait(false);
    }

    /// <summary>
    /// Releases all resources used by the BinanceRestService.
    /// </summary>
    public void Dispose()
    {
        // The flag is set before the client is disposed, and the injected HttpClient is disposed
        // here even though it came from outside.
        IsDisposed = true;
        _httpClient.Dispose();
    }

    #endregion
    #region Private member

    /// <summary>
    /// Sends the request with the API key header. Every reply is reported to the rate-limit
    /// coordinator; a failed one is thrown as <see cref="DefaultRestException"/> with the exchange's
    /// error code and message when the body carries them.
    /// </summary>
    private async Task<T> SendRequestAsync<T>(string requestUri, HttpMethod httpMethod,
        RateLimitRequestContext<EndpointSlidingWindowLimiter> rateLimitContext, CancellationToken token, object? content = null)
    {
        using HttpRequestMessage request = new(httpMethod, _baseUrl + requestUri);
        if (!string.IsNullOrEmpty(_apiKey))
            request.Headers.Add("X-MBX-APIKEY", _apiKey);
        if (content != null)
            request.Content = new StringContent(JsonSerializer.Generic.Utf16.Serialize(content), Encoding.UTF8, "application/json");

        HttpResponseMessage res = await _httpClient.SendAsync(request, token).ConfigureAwait(false);
        using HttpContent resContent = res.Content;
        byte[] jsonBytes = await resContent.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
        {
            _rateLimitCoordinator.UpdateFromHeaders(rateLimitContext, res.Headers);
            try
            {
                return typeof(T) == typeof(string)
                    ? (T)(object)Encoding.UTF8.GetString(jsonBytes)
                    : JsonSerializer.Generic.Utf8.Deserialize<T>(jsonBytes);
            }
            catch (Exception e) when (e is InvalidOperationException or JsonParserException or InvalidCastException)
            {
                throw new DefaultRestException($"Failed to map response from {requestUri}", e)
                {
                    StatusCode = (int)res.StatusCode,
                    Headers = res.Headers.ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal),
                    Data = { { "ResponseContent", Encoding.UTF8.GetString(jsonBytes) } }
                };
            }
        }

        string body = Encoding.UTF8.GetString(jsonBytes);
        DefaultRestException exception = new(body);
        int? apiExceptionCode = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                exception.ApiException = JsonSerializer.Generic.Utf8.Deserialize<BinanceAPIException>(jsonBytes);
                apiExceptionCode = exception.ApiException?.Code;
            }
            catch (JsonParserException)
            {
                // A body that is not the exchange's error object (an HTML page) stays the message.
            }
        }

        _rateLimitCoordinator.ProcessResponse(rateLimitContext, res.StatusCode, res.Headers, body, apiExceptionCode);
        exception.StatusCode = (int)res.StatusCode;
        exception.Headers = res.Headers.ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal);
        throw exception;
    }

    /// <summary>
    /// Represents the HTTP client used for sending requests to the Binance API.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Represents the API key used for authenticating requests to the Binance API.
    /// </summary>
    /// <remarks>
    /// This string value contains the API key provided by Binance to authenticate requests.
    /// It is used in combination with <see cref="_signatureService"/> for private endpoints.
    /// </remarks>
    private readonly string _apiKey = string.Empty;

    /// <summary>
    /// Represents the service used to sign requests for the Binance API.
    /// </summary>
    private readonly ISignatureService? _signatureService;

    /// <summary>
    /// Represents the shared coordinator that enforces the exchange's request rate limits.
    /// </summary>
    private readonly BinanceRateLimiterCoordinator _rateLimitCoordinator;

    /// <summary>
    /// Represents the base URL for the Binance API.
    /// </summary>
    /// <remarks>
    /// This string contains the root URL used for sending either Spot or Futures trading requests. It is determined
    /// by <see cref="Type"/>.
    /// </remarks>
    private string _baseUrl = string.Empty;
    /// <summary>
    /// Represents a single tracked request window entry with its timestamp and accumulated counter.
    /// </summary>
    private sealed class RunTimeOptions
    {
        /// <summary>
        /// Timestamp of the first tracked request.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Now;
        /// <summary>
        /// Total number of tracked requests within the current time window.
        /// </summary>
        public int Counter { get; set; }
    }

    /// <summary>
    /// Stores recent request entries grouped by endpoint type.
    /// </summary>
    private Dictionary<string, RunTimeOptions> _weights =
        new Dictionary<string, RunTimeOptions>(32, StringComparer.Ordinal);

    /// <summary>
    /// Represents the current trading symbol type associated with this REST service.
    /// </summary>
    private SymbolType _type = SymbolType.Unified;

    /// <summary>
    /// Acquires a rate-limit slot for the given request from the shared coordinator.
    /// </summary>
    private async Task<RateLimitRequestContext<EndpointSlidingWindowLimiter>> AcquireRateLimitAsync(
        string requestUri, HttpMethod httpMethod, CancellationToken token) =>
        await _rateLimitCoordinator.AcquireAsync(_apiKey, requestUri, httpMethod, token).ConfigureAwait(false);

    #endregion
}
