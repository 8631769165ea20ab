/*
 * Sends REST requests to Gate.io over an injected HttpClient, either public or signed with an API
 * key. Both public entry points append the query to the relative path and pass it to
 * SendRequestAsync, which prefixes the base URL, adds headers and turns the body into T or a
 * DefaultRestException. Signed calls need the signing constructor and sign method, path, query and
 * body hash with a seconds timestamp.
 */
using SpanJson;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo;

internal sealed class GateIoRestService : IRestService, IDisposable
{
    /// <summary>
    /// The constructor copies these into the client's default headers, so every request through
    /// that client carries them, public or signed.
    /// </summary>
    public static readonly IDictionary<string, string> RequsetHeaders = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "X-Gate-Size-Decimal", "1" }
    };

    internal const int DefaultRecvWindow = 45_000; // miliseconds
    internal const int DefaultFastCancellationTimeoutS = 15; // seconds
    internal const int DefaultSlowCancellationTimeoutS = 120; // seconds

    /// <summary>
    /// Stays empty for the public-only constructor; its requests never send the KEY header because
    /// they carry no signature.
    /// </summary>
    private readonly string _apiKey = string.Empty;
    private readonly ISignatureService? _signatureService;
    private readonly string _baseUrl;
    private readonly HttpClient _httpClient;
    private bool _isDisposed;

    public GateIoRestService(HttpClient httpClient, string baseUrl, bool useProxy)
    {
        _httpClient = httpClient;

        _baseUrl = baseUrl;
        UseProxy = useProxy;

        AddDefaultRequestHeaders();
    }

    public GateIoRestService(
        HttpClient httpClient,
        string baseUrl,
        string apiKey,
        ISignatureService signatureService,
        bool useProxy) : this(httpClient, baseUrl, useProxy)
    {
        _apiKey = apiKey;
        _signatureService = signatureService;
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
        Dictionary<string, object>? query = null,
        object? content = null)
    {
        // A null query leaves the URI as is, and an empty built query adds no '?' either.
        if (query is not null)
        {
            var args = HttpUtility.BuildQueryString(query, false);

            if (args.Length > 0)
                requestUri = requestUri + "?" + args;
        }

        return await SendRequestAsync<T>(requestUri, httpMethod, token, content: content).ConfigureAwait(false);
    }

    public async Task<T> SendSignedAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        SyncDateTime syncDateTime,
        int recvWindow,
        CancellationToken token,
        Dictionary<string, object>? query = null,
        object? content = null)
    {
        if (_signatureService is null)
            throw new AppException(AppNotification.RestSignatureNotProvided, _baseUrl);

        var queryString = string.Empty;
        var hashQueryString = string.Empty;

        // Two forms of the query: the sent one uses default escaping, the signed one uses
        // shouldEscapeString false; both stay empty without a query.
        if (query is not null)
        {
            queryString = HttpUtility.BuildQueryString(query, false).ToString();
            hashQueryString = HttpUtility.BuildQueryString(query, false, shouldEscapeString: false).ToString();
        }

        // Integer division to seconds, e.g. 12_345 ms becomes 12; the same value goes into the
        // Timestamp header.
        var timestampS = syncDateTime.GetTimestamp() / 1000; // seconds
        // A missing body still hashes, as the SHA-512 of the empty string; the body text comes
        // from the same serializer SendRequestAsync uses for the request content.
        var payload = GateIoSignatureService.SignPayload(content is null ? string.Empty : JsonSerializer.Generic.Utf16.Serialize(content));
        // Newline-joined: upper-case method, path without base URL, unescaped query with any '?'
        // removed, body hash, seconds timestamp.
        var signaturePayload =
            $"{httpMethod.ToString().ToUpper(CultureInfo.InvariantCulture)}\n{requestUri}\n{hashQueryString.Replace("?", string.Empty, StringComparison.Ordinal)}\n{payload}\n{timestampS}";
        var signature = _signatureService.Sign(signaturePayload);
        var signatureInfo = new SignatureInfo(signature, timestampS, _signatureService.Referer);

        // The escaped query is appended only after signing, so the signed path line never includes
        // it.
        if (queryString.Length > 0)
            requestUri = requestUri + "?" + queryString;

        return await SendRequestAsync<T>(requestUri, httpMethod, token, content: content, signature: signatureInfo).ConfigureAwait(false);
    }

    /// <summary>
    /// The injected HttpClient is disposed as well, so this service owns it once constructed.
    /// </summary>
    public void Dispose()
    {
        IsDisposed = true;
        _httpClient.Dispose();
    }

    private async Task<T> SendRequestAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        CancellationToken token,
        SignatureInfo? signature = null,
        object? content = null)
    {
        // Base URL and path are joined by plain concatenation, so the separating slash has to come
        // from one of them.
        using (var request = new HttpRequestMessage(httpMethod, _baseUrl + requestUri))
        {
            if (content is not null)
                request.Content = new StringContent(JsonSerializer.Generic.Utf16.Serialize(content), Encoding.UTF8, "application/json");

            request.Headers.Add("User-Agent", ProgramCore.UserAgent);

            // Only signed calls get the key, seconds timestamp, signature and referer channel
            // headers.
            if (signature is not null)
            {
                request.Headers.Add("KEY", _apiKey);
                request.Headers.Add("Timestamp", signature.Value.Timestamp.ToString(CultureInfo.InvariantCulture));
                request.Headers.Add("SIGN", signature.Value.Signature);
                request.Headers.Add("X-Gate-Channel-Id", signature.Value.Referer);
            }

            var response = await _httpClient.SendAsync(request, token).ConfigureAwait(false);

            using (var content2 = response.Content)
            {
                // The whole body is read before the status check so both the success and error
                // paths can use it.
                byte[] body = await content2.ReadAsByteArrayAsync(token).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Asking for string returns the raw UTF-8 text without JSON parsing.
                        if (typeof(T) == typeof(string))
                            return (T)(object)Encoding.UTF8.GetString(body);
                        else
                            return JsonSerializer.Generic.Utf8.Deserialize<T>(body);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or JsonParserException or InvalidCastException)
                    {
                        // A mapping failure keeps the status, the headers and the raw body under
                        // Data["ResponseContent"], with the parser error as inner exception.
                        var restEx = new DefaultRestException($"Failed to map response from {requestUri}", ex)
                        {
                            StatusCode = (int)response.StatusCode,
                            Headers = response.Headers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.Ordinal),
                            Data = { { "ResponseContent", Encoding.UTF8.GetString(body) } }
                        };

                        throw restEx;
                    }
                }

                var errorMessage = Encoding.UTF8.GetString(body);
                var ex1 = new DefaultRestException(errorMessage);

                int statusCode = (int)response.StatusCode;

                // Only 4xx bodies are parsed as GateIoApiException; other failures, e.g. a 503,
                // carry just the body text as message.
                if (statusCode is >= 400 and < 500)
                {
                    // An empty or whitespace 4xx body, e.g. a bare 404, gets a synthetic
                    // NO_CONTENT error.
                    if (string.IsNullOrWhiteSpace(errorMessage))
                        ex1.ApiException = new GateIoApiException("Unsuccessful response with no content", "NO_CONTENT");
                    else
                    {
                        try
                        {
                            ex1.ApiException = JsonSerializer.Generic.Utf8.Deserialize<GateIoApiException>(body);
                        }
                        catch (JsonParserException ex)
                        {
                            // An unparsable 4xx body replaces the exception with one that keeps
                            // the parser error and has no ApiException.
                            ex1 = new DefaultRestException(errorMessage, ex);
                        }
                    }
                }

                ex1.StatusCode = statusCode;
                ex1.Headers = response.Headers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.Ordinal);

                throw ex1;
            }
        }
    }

    private void AddDefaultRequestHeaders()
    {
        foreach (var header in RequsetHeaders)
            _httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
    }

    /// <summary>
    /// Carries the signature, seconds timestamp and referer from SendSignedAsync to the header step
    /// in SendRequestAsync.
    /// </summary>
    private readonly struct SignatureInfo
    {
        public SignatureInfo(string signature, long timestamp, string referer)
        {
            Signature = signature;
            Timestamp = timestamp;
            Referer = referer;
        }

        internal string Signature { get; init; }

        internal long Timestamp { get; init; }

        internal string Referer { get; init; }
    }
}
