/*
 * Sends REST requests to the Aster host picked by Type and turns each response into a typed result
 * or a thrown DefaultRestException. Public calls append an optional query string and go through
 * SendAsync. Signed calls are abstract, so subclasses implement them, and subclasses must also
 * assign HttpCllient before any request. SendAsync reads the whole body first and maps it on
 * success. On failure it attaches the status code, headers and, for 4xx replies, a parsed
 * AsterAPIException. Dispose sets IsDisposed and disposes the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using HttpMethod = System.Net.Http.HttpMethod;

namespace TradeApp.TradingSystem.Exchanges.Aster;

internal abstract class AsterBaseRestService : IRestService, IDisposable
{
    internal const int DefaultRecvWindow = 45000;
    internal const int DefaultFastCancellationTimeoutS = 15;
    internal const int DefaultSlowCancellationTimeoutS = 120;

    private SymbolType sapType = SymbolType.Unified;
    private bool isDisposed;

    /// <summary>
    /// Becomes true only through Dispose.
    /// </summary>
    public bool IsDisposed
    {
        get => isDisposed;
        private set => isDisposed = value;
    }

    internal bool UseProxy { get; init; }

    internal SymbolType Type
    {
        get => sapType;
        set
        {
            // Assigning the value already held returns early and leaves BaseUrl untouched; since
            // the field starts as Unified, BaseUrl stays empty until a different type is assigned.
            if (sapType == value)
            {
                return;
            }

            sapType = value;
            // The default enum value selects the spot host, and every other value selects the
            // futures host.
            BaseUrl = sapType == default(SymbolType)
                ? AsterConsts.DefaultSpotRESTUrl
                : AsterConsts.DefaultFuturesRESTUrl;
        }
    }

    protected string BaseUrl { get; private set; } = string.Empty;
    protected HttpClient? HttpCllient { get; set; }

    public virtual async Task<T?> SendPublicAsync<T>(string requestUri, HttpMethod httpMethod,
        CancellationToken token, Dictionary<string, object?>? query = null, object? content = null)
    {
        if (query is not null)
        {
            StringBuilder? queryBuilder = HttpUtility.BuildQueryString(query, false, true);
            // An empty builder adds nothing, so the URI never ends in a bare '?'.
            if (queryBuilder.Length > 0)
            {
                requestUri += '?' + queryBuilder.ToString();
            }
        }

        return await SendAsync<T>(requestUri, httpMethod, token, content).ConfigureAwait(false);
    }

    public abstract Task<T?> SendSignedAsync<T>(string requestUri, HttpMethod httpMethod,
        SyncDateTime timestampProvider, int recvWindow, CancellationToken token,
        Dictionary<string, object?>? query = null, object? content = null);

    public void Dispose()
    {
        IsDisposed = true;
        HttpCllient?.Dispose();
    }

    protected async Task<T?> SendAsync<T>(string requestUri, HttpMethod httpMethod,
        CancellationToken token, object? content = null)
    {
        // requestUri is concatenated straight onto BaseUrl, so it must carry its own leading
        // slash, as the paths in AsterConsts do.
        using var request = new HttpRequestMessage(httpMethod, BaseUrl + requestUri);

        // The body is whatever content.ToString() returns, sent as UTF-8 JSON; null content, or a
        // null ToString result, sends no body.
        if (content?.ToString() is { } serializedContent)
        {
            request.Content = new StringContent(serializedContent, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response = await HttpCllient!
            .SendAsync(request, token)
            .ConfigureAwait(false);

        using HttpContent httpContent = response.Content;
        // The body is read before the status is checked so the same bytes serve both the success
        // mapping and the error text.
        byte[] bytes = await httpContent.ReadAsByteArrayAsync(token).ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
        {
            try
            {
                // Asking for string returns the raw UTF-8 text unparsed; any other T is
                // deserialized from the bytes with SpanJson.
                return typeof(T) == typeof(string)
                    ? (T)(object)Encoding.UTF8.GetString(bytes)
                    : JsonSerializer.Generic.Utf8.Deserialize<T>(bytes)!;
            }
            catch (Exception ex) when (ex is InvalidOperationException or JsonParserException or InvalidCastException)
            {
                // A mapping failure keeps the status, the headers and the raw body (under Data) so
                // the payload that failed can be inspected.
                throw new DefaultRestException($"Failed to map response from {requestUri}", ex)
                {
                    StatusCode = (int)response.StatusCode,
#pragma warning disable CA1507 // Use nameof to express symbol names
                    Headers = response.Headers.ToDictionary(x => x.Key, x => x.Value,
                        StringComparer.Ordinal),
#pragma warning restore CA1507 // Use nameof to express symbol names
                    Data = { { "ResponseContent", Encoding.UTF8.GetString(bytes) } }
                };
            }
        }

        string rawError = Encoding.UTF8.GetString(bytes);
        var processedEx = new DefaultRestException(rawError);

        int statusCode = (int)response.StatusCode;
        // Only 4xx replies are parsed for an API error; any other failure status, such as 500,
        // carries just the raw text.
        if (statusCode is >= 400 and < 500)
        {
            if (string.IsNullOrWhiteSpace(rawError))
            {
                // An empty 4xx body gets a placeholder API error with code -1.
                processedEx.ApiException = new AsterAPIException("Unsuccessful response with no content", -1);
            }
            else
            {
                try
                {
                    processedEx.ApiException = JsonSerializer.Generic.Utf8.Deserialize<AsterAPIException>(bytes);
                }
                catch (JsonParserException jpe)
                {
                    // Spaces are stripped so HTML 403 pages match regardless of spacing, e.g.
                    // '<H1>403 ERROR</H1>' becomes '<H1>403ERROR</H1>'. A match maps to
                    // TooManyRequestsWebAppException; any other body is kept as text with the
                    // parse error as the inner exception.
                    string normalized = rawError.Replace(" ", string.Empty, StringComparison.Ordinal);
                    processedEx = normalized.Contains("<head><title>403Forbidden</title></head>",
                        StringComparison.OrdinalIgnoreCase)
                        || normalized.Contains("<H1>403ERROR</H1>",
                            StringComparison.OrdinalIgnoreCase)
                        ? DefaultRestException.TooManyRequestsWebAppException
                        : new DefaultRestException(rawError, jpe);
                }
            }
        }

        // Status and headers are set on whichever exception was chosen above, right before it is
        // thrown.
        processedEx.StatusCode = statusCode;
        processedEx.Headers = response.Headers.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        throw processedEx;
    }
}
