/*
 * Sends HTTP requests to the Bitget REST API and turns the replies into typed results or
 * exceptions. SendPublicAsync only appends the query string, while SendSignedAsync builds a
 * payload from the timestamp, method, URI and body and has ISignatureService sign it. Both paths
 * end in SendRequestAsync, which attaches auth headers only when a signature is given. It reads
 * the reply body, deserializes it on success and maps failures to DefaultRestException. Dispose
 * disposes the HttpClient handed in, so this service owns that client.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.RateLimiting;
using Google.Protobuf;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bitget;

internal sealed class BitgetRestService : IRestService
{
    internal const int DefaultRecvWindow = 45000;
    internal const int DefaultFastCancellationTimeoutS = 15;
    internal const int DefaultSlowCancellationTimeoutS = 120;

    private readonly string apiKey;
    private readonly string passPhrase;
    private readonly ISignatureService? signatureService;
    private readonly string baseUrl;
    private readonly HttpClient httpClient;
    private bool isDisposed;
    private readonly bool useProxy;

    /// <summary>
    /// Public-only constructor: the key and passphrase stay empty and there is no signature
    /// service, so SendSignedAsync throws AppException.
    /// </summary>
    public BitgetRestService(HttpClient httpClient, string baseUrl, bool useProxy)
    {
        apiKey = string.Empty;
        passPhrase = string.Empty;
        this.httpClient = httpClient;
        this.baseUrl = baseUrl;
        UseProxy = useProxy;
    }

    /// <summary>
    /// Chains to the public constructor first, then adds the credentials that signed calls need.
    /// </summary>
    public BitgetRestService(HttpClient httpClient, string baseUrl, string apiKey, string passPhrase, ISignatureService signatureService, bool useProxy) : this(httpClient, baseUrl, useProxy)
    {
        this.apiKey = apiKey;
        this.passPhrase = passPhrase;
        this.signatureService = signatureService;
    }

    public bool IsDisposed { get => isDisposed; private set => isDisposed = value; }
    internal bool UseProxy { get => useProxy; init => useProxy = value; }

    public async Task<T> SendPublicAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        CancellationToken token,
        Dictionary<string, object>? query = null,
        object? content = null)
    {
        if (query is not null)
        {
            StringBuilder queryString = HttpUtility.BuildQueryString(query, false, true);
            // An empty query string leaves the URI unchanged, so no bare "?" is appended.
            if (queryString.Length > 0) requestUri += $"?{queryString}";
        }

        // Null timestamp and signature make SendRequestAsync skip every auth header.
        return await SendRequestAsync<T>(
            requestUri,
            httpMethod,
            null,
            null,
            token,
            content).ConfigureAwait(false);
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
        // Fails before any network call when the service was built without credentials.
        if (signatureService is null)
            throw new AppException(AppNotification.RestSignatureNotProvided, baseUrl);

        long timestamp = syncDateTime.GetTimestamp();
        // Invariant culture keeps the timestamp as plain digits, the same text in the payload and
        // in the header.
        string timestampStr = timestamp.ToString(CultureInfo.InvariantCulture);
        // The same query string goes into both the URL and the signed payload, so the signed URI
        // matches the one sent.
        string queryStr = query is null ? string.Empty : HttpUtility.BuildQueryString(query, false, true).ToString();

        // The body part of the payload is the content's text for POST and empty for GET. Any other
        // method throws before a request is built.
        object data = httpMethod switch
        {
            _ when httpMethod == HttpMethod.Post => content ?? string.Empty,
            _ when httpMethod == HttpMethod.Get => string.Empty,
            _ => throw new NotSupportedException($"Bitget exchange doesn't support '${httpMethod}' REST method")
        };

        // For example, HttpMethod.Post gives "POST".
        string method = httpMethod.ToString().ToUpper(CultureInfo.InvariantCulture);
        if (queryStr.Length > 0) requestUri += $"?{queryStr}";

        // Example: timestamp 1700000000000, GET and "/api/x?a=1" give
        // "1700000000000GET/api/x?a=1". For POST the content is inserted through ToString, the
        // same text SendRequestAsync sends as the body.
        string payload = $"{timestampStr}{method}{requestUri}{data}";
        string signature = signatureService.Sign(payload);
        return await SendRequestAsync<T>(requestUri, httpMethod, timestampStr, signature, token, content).ConfigureAwait(false);
    }

    public void Dispose()
    {
        isDisposed = true;
        httpClient.Dispose();
    }

    private async Task<TResponse> SendRequestAsync<TResponse>(string requestUri, HttpMethod httpMethod, string? timestamp, string? signature, CancellationToken token, object? content = null)
    {
        // Plain concatenation, so requestUri must carry its own leading slash if baseUrl has no
        // trailing one.
        using var request = new HttpRequestMessage(httpMethod, baseUrl + requestUri);

        // The body is whatever the content's ToString returns, so callers pass JSON text or an
        // object that prints as JSON. Null content sends no body.
        string? jsonContent = content?.ToString();

        if (jsonContent is not null)
            request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

        request.Headers.Add("User-Agent", ProgramCore.UserAgent);
        if (signature is not null)
        {
            request.Headers.Add("ACCESS-KEY", apiKey);
            request.Headers.Add("ACCESS-SIGN", signature);
            request.Headers.Add("ACCESS-TIMESTAMP", timestamp);
            request.Headers.Add("ACCESS-PASSPHRASE", passPhrase);
            // The channel code comes from the signature service's Referer, or is empty if there is
            // none.
            request.Headers.Add("X-CHANNEL-API-CODE", signatureService?.Referer ?? string.Empty);
        }

        HttpResponseMessage response = await httpClient.SendAsync(request, token).ConfigureAwait(false);
        using HttpContent responseContent = response.Content;
        // The whole body is read as bytes before the status check, so both the success path and
        // the error path can use it.
        byte[] data = await responseContent.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            try
            {
                // A string target gets the raw UTF-8 text and skips JSON parsing.
                if (typeof(TResponse) == typeof(string)) return (TResponse)(object)Encoding.UTF8.GetString(data);
                // An empty body yields default, for example null for reference types, instead of a
                // parse error.
                return data.Length == 0 ? default! : JsonSerializer.Generic.Utf8.Deserialize<TResponse>(data);
            }
            catch (Exception ex) when (ex is InvalidOperationException or JsonParserException or InvalidCastException)
            {
                // Mapping failures keep the status, the headers and the raw text under
                // Data["ResponseContent"] for diagnosis.
                throw new DefaultRestException($"Failed to map response from {requestUri}", ex)
                {
                    StatusCode = (int)response.StatusCode,
                    Headers = response.Headers.ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal),
                    Data = { { "ResponseContent", Encoding.UTF8.GetString(data) } }
                };
            }
            catch
            {
                // Other failures are rethrown unchanged unless the body was empty, in which case a
                // NO_CONTENT API error is raised instead.
                if (data.Length == 0)
                    throw new DefaultRestException(string.Empty)
                    {
                        ApiException = new BitgetAPIException(
                            "Unsuccessful response with no content",
                            "NO_CONTENT")
                    };
                throw;
            }
        }

        // Non-success replies use the raw reply text as the exception message.
        string responseText = Encoding.UTF8.GetString(data);
        var exception = new DefaultRestException(responseText);
        int statusCode = (int)response.StatusCode;
        // Only 4xx bodies are parsed as a Bitget error. For example, a 404 gets an ApiException,
        // while a 502 keeps only its text, status and headers.
        if (statusCode is >= 400 and
            < 500)
        {
            if (string.IsNullOrWhiteSpace(responseText))
            {
                exception.ApiException = new BitgetAPIException(
                    "Unsuccessful response with no content",
                    "NO_CONTENT");
            }
            else
            {
                try
                {
                    exception.ApiException = JsonSerializer.Generic.Utf8
                        .Deserialize<BitgetAPIException>(data);
                }
                catch (JsonParserException parsingEx)
                {
                    // An unparsable 4xx body replaces the exception with one that wraps the parse
                    // error, and ApiException stays unset.
                    exception = new DefaultRestException(responseText, parsingEx);
                }
            }
        }

        // Status and headers are set on whichever exception remains, including a replacement made
        // by the parse-failure branch.
        exception.StatusCode = statusCode;
        exception.Headers = response.Headers.ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal);
        throw exception;
    }
}
