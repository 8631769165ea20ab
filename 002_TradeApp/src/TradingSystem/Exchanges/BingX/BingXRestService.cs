/*
 * Sends HTTP requests to a base URL and turns the replies into typed results or exceptions. The
 * public and signed entry points both append the query dictionary as a query string and hand the
 * request to one private sender. That sender adds an optional JSON body and a User-Agent header,
 * reads the whole reply as bytes, and then returns it as text, deserializes it, or throws a
 * DefaultRestException carrying the status code, the headers and any API code and message. The
 * service owns the injected HttpClient, so disposing the service disposes the client.
 */
using SpanJson;
using Braroro.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Avalonia.Threading;

namespace TradeApp.TradingSystem.Exchanges.BingX;

internal sealed class BingXRestService : IRestService
{
    internal const int DefaultRecvWindow = 45000;

    internal const int DefaultFastCancellationTimeoutS = 15;

    internal const int DefaultSlowCancellationTimeoutS = 120;

    /// <summary>
    /// Owned by this service and disposed in Dispose, so it must not be shared with code that
    /// outlives the service.
    /// </summary>
    private readonly HttpClient httpClient;
    private readonly string baseUrl;
    private bool isDisposed;
    private readonly bool useProxy;

    public BingXRestService(HttpClient httpClient, string baseUrl, bool useProxy)
    {
        this.httpClient = httpClient;
        // The request path is appended to this by plain concatenation, so exactly one of the two
        // should supply the separating slash.
        this.baseUrl = baseUrl;
        UseProxy = useProxy;
    }

    public bool IsDisposed
    {
        get => isDisposed;
        private set => isDisposed = value;
    }

    internal bool UseProxy
    {
        get => useProxy;
        init => useProxy = value;
    }

    public async Task<T> SendPublicAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        CancellationToken token,
        Dictionary<string, object>? query = null,
        object? content = null)
    {
        // A null query skips building. When the built string is empty, the length check keeps a
        // bare '?' off the URI. The path must not already contain a query, because '?' is appended
        // unconditionally.
        if (query != null)
        {
            var queryBuilder = HttpUtility.BuildQueryString(query, false, true);
            if (queryBuilder.Length > 0)
            {
                requestUri += $"?{queryBuilder}";
            }
        }

        return await SendAsync<T>(requestUri, httpMethod, token, content: content).ConfigureAwait(false);
    }

    public async Task<T> SendSignedAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        SyncDateTime timestampProvider,
        int recvWindow,
        CancellationToken token,
        Dictionary<string, object>? query = null,
        object? content = null)
    {
        if (query != null)
        {
            var queryBuilder = HttpUtility.BuildQueryString(query, false, true);
            if (queryBuilder.Length > 0)
            {
                requestUri += $"?{queryBuilder}";
            }
        }

        return await SendAsync<T>(requestUri, httpMethod, token, content: content).ConfigureAwait(false);
    }

    /// <summary>
    /// The flag is set before the client is disposed, and nothing here resets it.
    /// </summary>
    public void Dispose()
    {
        IsDisposed = true;
        httpClient.Dispose();
    }

    private async Task<T> SendAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token, string? signature = null, object? content = null)
    {
        Dispatcher.UIThread.CheckAccess();
        using var request = new HttpRequestMessage(httpMethod, baseUrl + requestUri);

        if (content != null)
        {
            // The body is whatever ToString returns, so callers must pass an object whose text is
            // already JSON, such as a pre-serialized string.
            request.Content = new StringContent(content.ToString()!, Encoding.UTF8, "application/json");
        }

        request.Headers.Add("User-Agent", ProgramCore.UserAgent);

        var response = await httpClient.SendAsync(request, token).ConfigureAwait(false);
        using var responseContent = response.Content;
        // The body is buffered once as bytes because it may be decoded several times: as the
        // string result, for deserialization, and as error text.
        var rawData = await responseContent.ReadAsByteArrayAsync(token).ConfigureAwait(false);

        BingXRestResponse? restData = null;
        // This runs before any status check, so when T is string a failed reply comes back as text
        // without throwing.
        if (typeof(T) == typeof(string))
        {
            return (T)(object)Encoding.UTF8.GetString(rawData);
        }

        try
        {
            // The body is parsed as T even on a failure status, so error payloads must also fit T.
            var data = JsonSerializer.Generic.Utf8.Deserialize<T>(rawData);
            if (response.IsSuccessStatusCode)
            {
                return data;
            }

            // Code and message can be extracted only when T is or derives from BingXRestResponse;
            // otherwise restData stays null.
            restData = data as BingXRestResponse;
        }
        catch (Exception e) when (e is InvalidOperationException or JsonParserException or InvalidCastException)
        {
            // A mapping failure is reported regardless of status, with the raw body stored under
            // Data["ResponseContent"].
            throw new DefaultRestException($"Failed to map response from {requestUri}", e)
            {
                StatusCode = (int)response.StatusCode,
                Headers = response.Headers.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
                Data = { { "ResponseContent", Encoding.UTF8.GetString(rawData) } }
            };
        }

        var unknownError = Encoding.UTF8.GetString(rawData);
        var exception = new DefaultRestException(unknownError);

        // With no typed error body, the API error gets a placeholder code of -1.
        if (restData == null)
        {
            exception.ApiException = new DefaultApiException(
                "Unsuccessful response with no content",
                -1);
        }
        else
        {
            try
            {
                // A null message becomes empty rather than null.
                var errorMessage = restData.Message ?? string.Empty;
                exception.ApiException = new DefaultApiException(errorMessage, restData.Code);
            }
            catch (JsonParserException e)
            {
                // This replaces the exception and drops its ApiException; the status code and
                // headers below are still set on the replacement.
                exception = new(unknownError, e);
            }
        }

        exception.StatusCode = (int)response.StatusCode;
        exception.Headers = response.Headers.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        throw exception;
    }
}
