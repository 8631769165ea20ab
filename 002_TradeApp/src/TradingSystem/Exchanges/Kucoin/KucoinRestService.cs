/*
 * Sends HTTP requests to the Kucoin REST API and turns the responses into typed results or
 * exceptions. Public calls only append a query string. Signed calls build a signature string from
 * timestamp, method, path and body, and attach key, passphrase and partner headers. Both kinds of
 * call go through SendRequestAsync, which deserializes the body with SpanJson and throws a
 * DefaultRestException carrying the status code and headers when the status is unsuccessful or the
 * body cannot be mapped. A service built with the short constructor has no signature service, so
 * its signed calls fail.
 */
using SpanJson;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin;

/// <summary>
/// The primary constructor only sets transport fields; with it alone the key, passphrase and
/// signature service stay empty or null, which limits the instance to public requests.
/// </summary>
internal sealed class KucoinRestService(HttpClient httpClient, string baseUrl, bool useProxy) : IRestService
{
    internal const int DefaultRecvWindow = 45000;
    internal const int DefaultFastCancellationTimeoutS = 15;
    internal const int DefaultSlowCancellationTimeoutS = 120;

    private readonly string _apiKey = string.Empty;
    private readonly string _passPhrase = string.Empty;
    private readonly KucoinSignatureService? _signatureService;

    private readonly KucoinSignatureService _partnerSigner;

    private readonly HttpClient _httpClient = httpClient;
    private readonly string _baseUrl = baseUrl;
    private readonly SymbolType _symbolType;
    private bool _isDisposed = false;
    private readonly bool _useProxy = useProxy;

    public bool IsDisposed
    {
        get => _isDisposed;
        private set => _isDisposed = value;
    }

    internal bool UseProxy { get => _useProxy; init => _useProxy = value; }

    /// <summary>
    /// The signature service both signs requests and pre-signs the passphrase, and the partner
    /// signer's secret is picked by symbol type, so spot and futures instances sign partner headers
    /// differently.
    /// </summary>
    public KucoinRestService(HttpClient httpClient, string apiKey, string passPhrase, string baseUrl, SymbolType symbolType, KucoinSignatureService signatureService, bool useProxy) : this(httpClient, baseUrl, useProxy)
    {
        _apiKey = apiKey;
        _signatureService = signatureService;
        // The passphrase is signed once here and sent as-is in every signed request's
        // KC-API-PASSPHRASE header, which goes with KC-API-KEY-VERSION 3.
        _passPhrase = _signatureService.Sign(passPhrase);
        
        _symbolType = symbolType;
        _partnerSigner = new KucoinSignatureService(symbolType == SymbolType.Spot ? "<KUCOIN_PARTNER_SECRET_SPOT>" : "<KUCOIN_PARTNER_SECRET_FUTURES>");
    }
        
    /// <summary>
    /// The query is only appended when it yields text, so an empty dictionary adds no trailing "?";
    /// a null timestamp and signature leave out all KC-API headers.
    /// </summary>
    public async Task<T?> SendPublicAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token, Dictionary<string, object>? query = null, object? content = null)
    {
        if (query != null)
        {
            var queryString = HttpUtility.BuildQueryString(query, false, true);
            if (queryString.Length > 0)
            {
                requestUri += "?" + queryString;
            }
        }
        
        return await SendRequestAsync<T>(_baseUrl, requestUri, httpMethod, timestamp : null, token, content : content).ConfigureAwait(false);
    }

    public async Task<T?> SendSignedAsync<T>(string requestUri, HttpMethod httpMethod, SyncDateTime timestampProvider, int recvWindow, CancellationToken token, Dictionary<string, object>? query = null, object? content = null)
    {
        return await SendSignedAsync<T?>(_baseUrl, requestUri, httpMethod, timestampProvider, recvWindow, token, query, content).ConfigureAwait(false);
    }

    /// <summary>
    /// The signed string is timestamp + uppercase method + path with query + body; for timestamp
    /// 123, GET and /api/v1/orders?symbol=X it is "123GET/api/v1/orders?symbol=X".
    /// </summary>
    private async Task<T?> SendSignedAsync<T>(string baseUrl, string requestUri, HttpMethod httpMethod, SyncDateTime timestampProvider, int recvWindow, CancellationToken token, Dictionary<string, object>? query = null, object? content = null)
    {
        if (_signatureService == null)
        {
            throw new AppException(AppNotification.RestSignatureNotProvided, baseUrl);
        }

        var timestamp = timestampProvider.GetTimestamp();

        var timestampString = timestamp.ToString(CultureInfo.InvariantCulture);
        var httpMethodString = httpMethod.ToString().ToUpper(CultureInfo.InvariantCulture);
        var queryString = query == null ? string.Empty : HttpUtility.BuildQueryString(query, false, true).ToString();
            
        // POST and DELETE sign the content, or an empty string when it is null; GET signs an empty
        // body; any other method throws before anything is sent.
        var requestBody = httpMethod switch
        {
            _ when httpMethod == HttpMethod.Post || httpMethod == HttpMethod.Delete => content ?? string.Empty,
            _ when httpMethod == HttpMethod.Get => string.Empty,
            _ => throw new NotSupportedException($$"""Kucoin exchange doesn't support '${{httpMethod}}' REST method""")
        };

        // The query is appended before signing so that the signed path matches the request URI
        // byte for byte.
        if (queryString.Length > 0)
        {
            requestUri += "?" + queryString;
        }

        var signatureContent = timestampString + httpMethodString + requestUri + requestBody?.ToString();
        var signature = _signatureService.Sign(signatureContent);
            
        return await SendRequestAsync<T>(baseUrl, requestUri, httpMethod, timestampString, token, signature, content: content).ConfigureAwait(false);
    }
        
    /// <summary>
    /// This also disposes the HttpClient passed in, so the client cannot be used by other code
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        _httpClient.Dispose();
    }

    /// <summary>
    /// This request always goes to KucoinConsts.DefaultSpotUrl rather than _baseUrl, even on a
    /// futures instance.
    /// </summary>
    public async Task<KucoinRestResponse<KucoinApiKeyInfo>?> SendSignedAsyncPermission(SyncDateTime timestampProvider, int recvWindow, CancellationToken token)
    {
        return await SendSignedAsync<KucoinRestResponse<KucoinApiKeyInfo>>(KucoinConsts.DefaultSpotUrl, "/api/v1/user/api-key", HttpMethod.Get, timestampProvider, recvWindow, token).ConfigureAwait(false);
    }

    private async Task<T?> SendRequestAsync<T>(string baseUrl ,string requestUri, HttpMethod httpMethod, string? timestamp, CancellationToken token, string? signature = null, object? content = null)
    {
        using HttpRequestMessage requestMessage = new(httpMethod, baseUrl + requestUri);

        if (content != null)
        {
            // The content is sent as its ToString() text labelled as UTF-8 JSON, so callers must
            // pass an object whose ToString() is the JSON body.
            requestMessage.Content = new StringContent(content.ToString(), Encoding.UTF8, "application/json");
        }

        requestMessage.Headers.Add("User-Agent", ProgramCore.UserAgent);

        if (signature != null)
        {
            requestMessage.Headers.Add("KC-API-KEY", _apiKey);
            requestMessage.Headers.Add("KC-API-SIGN", signature);
            requestMessage.Headers.Add("KC-API-TIMESTAMP", timestamp);
            requestMessage.Headers.Add("KC-API-PASSPHRASE", _passPhrase);
            requestMessage.Headers.Add("KC-API-KEY-VERSION", "3");

            var partner = _symbolType == SymbolType.Spot ? "<KUCOIN_PARTNER_SPOT>" : "<KUCOIN_PARTNER_FUTURES>";
            
            requestMessage.Headers.Add("KC-API-PARTNER", partner);
            // The partner signature covers timestamp + partner + API key and uses the
            // per-symbol-type partner signer, not the user's signature service.
            requestMessage.Headers.Add("KC-API-PARTNER-SIGN", _partnerSigner.Sign(timestamp + partner + _apiKey));

            var brokerName = _symbolType == SymbolType.Spot
                ? "<KUCOIN_PARTNER_SPOT>"
                : "<KUCOIN_PARTNER_FUTURES>";
            
            requestMessage.Headers.Add("KC-BROKER-NAME", brokerName);
            requestMessage.Headers.Add("KC-API-PARTNER-VERIFY", "True");
        }

        using var response = await _httpClient.SendAsync(requestMessage, token).ConfigureAwait(false);
        using var httpContent = response.Content;
        var responseContent = await httpContent.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        KucoinRestResponse? errorResponse = null;

        // When a string is requested, the raw body is returned before any status check, so error
        // responses come back as text instead of throwing.
        if (typeof(T) == typeof(string))
        {
            return (T)(object)Encoding.UTF8.GetString(responseContent);
        }
            
        try
        {
            // The body is deserialized whatever the status; only a success status returns it,
            // otherwise it is kept for error details.
            var deserializedResponse = JsonSerializer.Generic.Utf8.Deserialize<T>(responseContent);
            if (response.IsSuccessStatusCode)
                return deserializedResponse!;

            // If T does not derive from KucoinRestResponse, this cast gives null and the error
            // path reports no content.
            errorResponse = (object?)deserializedResponse as KucoinRestResponse;
        }
        catch (Exception e) when (e is InvalidOperationException or JsonParserException or InvalidCastException)
        {
            var tryException = new DefaultRestException($"Failed to map response from {requestUri}", e)
            {
                StatusCode = (int)response.StatusCode,
                Headers = response.Headers.ToDictionary(k => k.Key, v => v.Value, StringComparer.Ordinal),
                Data = { ["ResponseContent"] = Encoding.UTF8.GetString(responseContent) }
            };

            // Mapping failures carry the status code, headers and raw body text in
            // Data["ResponseContent"] for diagnosis.
            throw tryException;
        }
        
        var responseString = Encoding.UTF8.GetString(responseContent);
        var exception = new DefaultRestException(responseString);

        // A missing error body produces code -1; otherwise the exchange's message and code are
        // copied, with a null message becoming empty.
        switch (errorResponse)
        {
            case null:
                exception.ApiException = new DefaultApiException("Unsuccessful response with no content", -1);
                break;
            default:
                try
                {
                    var message = errorResponse.Message ?? string.Empty;
                    exception.ApiException = new DefaultApiException(message, errorResponse.Code);
                }
                catch (JsonParserException e)
                {
                    exception = new DefaultRestException(responseString, e);
                }
                break;
        }
       
        // Status and headers are set after the switch, so they are also set on the exception that
        // replaces the original in the catch branch.
        exception.StatusCode = (int)response.StatusCode;
        exception.Headers = response.Headers.ToDictionary(k => k.Key, v => v.Value, StringComparer.Ordinal);

        throw exception;
    }
}
