/*
 * Sends HTTP requests to an exchange REST API through a caller-supplied HttpClient, either
 * unsigned or signed with credential headers, and turns the response bytes into typed results with
 * SpanJson. SendPublicAsync and SendSignedAsync append the query string to the path, and the
 * signed path also builds a signature from the timestamp, the upper-case method, that path and any
 * POST body. Both then go through SendAsync, which reads the whole body and hands it to
 * MapResponse. SendPublicPooledAsync does GETs by streaming the body into a pooled buffer instead.
 * MapResponse returns the deserialized value for success codes and otherwise throws
 * DefaultRestException carrying the status, the headers and any API error code.
 */
using System.Buffers;
using System.Globalization;
using System.Net.Mime;
using System.Text;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.OKX;

internal sealed class OKXRestService : IRestService, IDisposable
{
    internal const int DefaultRecvWindow = 45_000;
    internal const int DefaultFastCancellationTimeoutS = 15;
    internal const int DefaultSlowCancellationTimeoutS = 120;

    public OKXRestService(HttpClient httpClient, string baseUrl, bool useProxy)
    {
        _httpClient = httpClient;
        _baseUrl = baseUrl;
        UseProxy = useProxy;
    }

    /// <summary>
    /// Sets up signed use; the first constructor leaves _credential and _signatureService null, so
    /// SendSignedAsync then throws AppException before anything is sent.
    /// </summary>
    public OKXRestService(HttpClient httpClient, string baseUrl, ExchangeCredential credential, ISignatureService signatureService, bool useProxy) : this(httpClient, baseUrl, useProxy)
    {
        _credential = credential;
        _signatureService = signatureService;
    }

    public bool IsDisposed { get; private set; }

    internal bool UseProxy { get; init; }

    public async Task<T> SendPublicAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token, Dictionary<string, object>? query = null, object? content = null)
    {
        if (query != null)
        {
            var queryBuilder = HttpUtility.BuildQueryString(query, false, true);

            if (queryBuilder.Length > 0)
                requestUri += "?" + queryBuilder;
        }

        var response = await SendAsync<T>(requestUri, httpMethod, token, null, content).ConfigureAwait(false);

        return response;
    }

    /// <summary>
    /// The query is appended to requestUri before signing, so the signed path is exactly the path
    /// sent; for a GET the signed text is timestampStr + "GET" + requestUri including "?" and the
    /// query.
    /// </summary>
    public async Task<T> SendSignedAsync<T>(string requestUri, HttpMethod httpMethod, SyncDateTime timestampProvider, int recvWindow, CancellationToken token, Dictionary<string, object>? query = null, object? content = null)
    {
        if (_signatureService == null)
            throw new AppException(AppNotification.RestSignatureNotProvided, _baseUrl);

        var timestamp = timestampProvider.GetTimestampDateTime();
        var queryString = query == null
            ? string.Empty
            : HttpUtility.BuildQueryString(query, false, true).ToString();

        if (queryString.Length > 0)
            requestUri += "?" + queryString;

        // This exact string is signed and also sent as the OK-ACCESS-TIMESTAMP header, so both
        // must stay byte-identical.
        var timestampStr = timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var stringToSign = timestampStr + httpMethod.Method.ToUpper(CultureInfo.InvariantCulture) + requestUri;

        // The body is signed only for POST, and via content.ToString(), the same call SendAsync
        // uses to build the request body, so the signed text matches what is sent.
        if (httpMethod == HttpMethod.Post && content != null)
            stringToSign += content.ToString();

        var signature = _signatureService.Sign(stringToSign!);
        var signatureHeader = new SignatureHeader(signature, timestampStr);
        var response = await SendAsync<T>(requestUri, httpMethod, token, signatureHeader, content).ConfigureAwait(false);

        return response;
    }

    public void Dispose()
    {
        IsDisposed = true;
        _httpClient.Dispose();
    }

    /// <summary>
    /// GET-only variant that reads with ResponseHeadersRead and streams the body into an ArrayPool
    /// buffer of at least 524,288 bytes rather than allocating a byte array per response.
    /// </summary>
    internal async Task<T> SendPublicPooledAsync<T>(string requestUri, CancellationToken token, Dictionary<string, object>? query = null)
    {
        if (query != null)
        {
            var queryBuilder = HttpUtility.BuildQueryString(query, false, true);

            if (queryBuilder.Length > 0)
                requestUri += "?" + queryBuilder;
        }

        using var message = new HttpRequestMessage(HttpMethod.Get, _baseUrl + requestUri);
        message.Headers.Add("User-Agent", ProgramCore.UserAgent);

        using var response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);

        var buffer = ArrayPool<byte>.Shared.Rent(524_288);

        try
        {
            int totalBytesRead = 0;
            var responseStream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);

            await using (responseStream.ConfigureAwait(false))
            {
                while (true)
                {
                    // When the rented array is full, an array at least twice its size is rented,
                    // the filled bytes are copied over and the old one is returned; after 524,288
                    // bytes the next rent is at least 1,048,576. Length is checked because Rent
                    // may hand back a larger array than asked for.
                    if (totalBytesRead == buffer.Length)
                    {
                        var newBuffer = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                        buffer.AsSpan(0, totalBytesRead).CopyTo(newBuffer);

                        ArrayPool<byte>.Shared.Return(buffer);

                        buffer = newBuffer;
                    }

                    // Reads into the unfilled tail; a zero-byte read means end of stream and ends
                    // the loop.
                    int bytesRead = await responseStream.ReadAsync(buffer.AsMemory(totalBytesRead), token).ConfigureAwait(false);

                    if (bytesRead == 0)
                        break;

                    totalBytesRead += bytesRead;
                }
            }

            // Mapping finishes inside the try, so the buffer goes back to the pool only after
            // deserialization is done with the span.
            return MapResponse<T>(requestUri, response, buffer.AsSpan(0, totalBytesRead));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static T MapResponse<T>(string requestUri, HttpResponseMessage response, ReadOnlySpan<byte> responseByteArray)
    {
        OKXRestResponse? restResponse = null;

        try
        {
            // Deserializes even for error statuses, so an error body can be read as
            // OKXRestResponse when T is that type or derives from it.
            var okxResponse = JsonSerializer.Generic.Utf8.Deserialize<T>(ref responseByteArray);

            if (response.IsSuccessStatusCode)
                return okxResponse;

            // Yields null when T is not an OKXRestResponse, which leads to the generic "no
            // content" ApiException with code -1.
            restResponse = okxResponse as OKXRestResponse;
        }
        catch (Exception e) when (e is (InvalidOperationException or JsonParserException or InvalidCastException))
        {
            // Parse and cast failures are wrapped with the status code, the headers and the raw
            // body under Data["ResponseContent"].
            throw new DefaultRestException($"Failed to map response from {requestUri}", e)
            {
                StatusCode = (int)response.StatusCode,
                Headers = response.Headers.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
                Data = { { "ResponseContent", Encoding.UTF8.GetString(responseByteArray) } }
            };
        }

        var content = Encoding.UTF8.GetString(responseByteArray);
        var exception = new DefaultRestException(content);

        if (restResponse == null)
        {
            exception.ApiException = new DefaultApiException("Unsuccessful response with no content", -1);
        }
        else
        {
            // If reading ErrorMessage or ErrorCode throws JsonParserException, the exception is
            // replaced by one holding it as inner, with no ApiException set.
            try
            {
                var errorMsg = restResponse.ErrorMessage ?? string.Empty;
                exception.ApiException = new DefaultApiException(errorMsg, restResponse.ErrorCode);
            }
            catch (JsonParserException ex)
            {
                exception = new DefaultRestException(content, ex);
            }
        }

        // Status and headers are attached to whichever exception is left, so both failure branches
        // carry them.
        exception.StatusCode = (int)response.StatusCode;
        exception.Headers = response.Headers.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);

        throw exception;
    }

    /// <summary>
    /// Content is sent as UTF-8 JSON from content.ToString(); the four credential headers are added
    /// only when a signature is passed, which only SendSignedAsync does.
    /// </summary>
    private async Task<T> SendAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token, SignatureHeader? signature = null, object? content = null)
    {
        using var requestMessage = new HttpRequestMessage(httpMethod, _baseUrl + requestUri);
        if (content != null)
        {
            requestMessage.Content = new StringContent(content.ToString()!, Encoding.UTF8, MediaTypeNames.Application.Json);
        }

        requestMessage.Headers.Add("User-Agent", ProgramCore.UserAgent);
        if (signature is not null)
        {
            requestMessage.Headers.Add("OK-ACCESS-KEY", _credential.APIKey);
            requestMessage.Headers.Add("OK-ACCESS-SIGN", signature.Value.Signature);
            requestMessage.Headers.Add("OK-ACCESS-TIMESTAMP", signature.Value.Timestamp);
            requestMessage.Headers.Add("OK-ACCESS-PASSPHRASE", _credential.PassPhrase);
        }

        var response = await _httpClient.SendAsync(requestMessage, token).ConfigureAwait(false);
        using var content1 = response.Content;

        var responseBody = await content1.ReadAsByteArrayAsync(token).ConfigureAwait(false);

        // When T is string, the raw body text is returned without MapResponse, so non-success
        // responses come back as text instead of throwing.
        if (typeof(T) == typeof(string))
            return (T)(object)Encoding.UTF8.GetString(responseBody);

        return MapResponse<T>(requestUri, response, responseBody);
    }

    /// <summary>
    /// Pairs a signature with the exact timestamp string it was computed over, so the headers match
    /// the signed text.
    /// </summary>
    private readonly struct SignatureHeader
    {
        public SignatureHeader(string signature, string timestamp)
        {
            Signature = signature;
            Timestamp = timestamp;
        }
        internal string Signature { get; init; }
        internal string Timestamp { get; init; }
    }

    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    /// <summary>
    /// Both credential fields stay null with the first constructor.
    /// </summary>
    private readonly ExchangeCredential _credential;
    private readonly ISignatureService _signatureService;
}
