/*
 * Sends HTTP requests to a Kraken Spot base URL and turns the replies into typed results or
 * exceptions. Both public entry points append an optional query string to the relative URI and
 * hand it to SendRequestAsync. SendRequestAsync joins the URI to baseUrl, adds a JSON body and a
 * User-Agent header, and deserializes the UTF-8 bytes with SpanJson. Non-success replies are
 * thrown as DefaultRestException carrying the status code, the headers and the first Kraken error
 * text.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Kraken;

internal sealed class KrakenRestService(HttpClient httpClient, string baseUrl, bool useProxy) : IRestService
{
    internal const int DefaultRecvWindow = 45000;
    internal const int DefaultFastCancellationTimeoutS = 15;
    internal const int DefaultSlowCancellationTimeoutS = 120;

    private readonly HttpClient _httpClient = httpClient;
    private readonly string baseUrl = baseUrl;

    public bool IsDisposed { get; private set; }

    internal bool UseProxy { get; init; } = useProxy;

    public async Task<T> SendPublicAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token,
        Dictionary<string, object> query = null, object content = null)
    {
        // The '?' is added only when the built string is non-empty, so a null or empty dictionary
        // leaves requestUri as given.
        if (query != null)
        {
            var queryString = global::Braroro.Utils.HttpUtility.BuildQueryString(query, false, true);
            if (queryString.Length > 0)
                requestUri += "?" + queryString;
        }

        return await SendRequestAsync<T>(requestUri, httpMethod, token, null, content).ConfigureAwait(false);
    }

    public async Task<T> SendSignedAsync<T>(string requestUri, HttpMethod httpMethod, SyncDateTime timestampProvider,
        int recvWindow, CancellationToken token, Dictionary<string, object> query = null, object content = null)
    {
        if (query != null)
        {
            var queryString = global::Braroro.Utils.HttpUtility.BuildQueryString(query, false, true);
            if (queryString.Length > 0)
                requestUri += "?" + queryString;
        }

        return await SendRequestAsync<T>(requestUri, httpMethod, token, null, content).ConfigureAwait(false);
    }

    private async Task<T> SendRequestAsync<T>(string requestUri,
        HttpMethod httpMethod, CancellationToken token, string signature = null, object content = null)
    {
        Dispatcher.UIThread.CheckAccess();
        // The base URL and the relative URI are joined by plain concatenation, so any separator
        // between them must already be in one of them.
        using var requestMessage = new HttpRequestMessage(httpMethod, baseUrl + requestUri);

        // The body is the ToString of content, sent as UTF-8 JSON, so callers pass an already
        // serialized JSON string.
        if (content != null)
            requestMessage.Content = new StringContent(content.ToString(), System.Text.Encoding.UTF8,
                "application/json");

        requestMessage.Headers.Add("User-Agent", ProgramCore.UserAgent);

        using var response = await _httpClient.SendAsync(requestMessage, token).ConfigureAwait(false);
        using var httpContent = response.Content;
        // The body is read once as bytes so it can be both deserialized and, on failure, kept as
        // text in the thrown exception.
        var byteContent = await httpContent.ReadAsByteArrayAsync(token).ConfigureAwait(false);

        KrakenSpotRestResponse? errorInfo = null;
        // When T is string, the raw body is returned before any status check, so a non-success
        // reply reaches the caller as text rather than as an exception.
        if (typeof(T) == typeof(string))
            return (T)(object)System.Text.Encoding.UTF8.GetString(byteContent);

        try
        {
            var result = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(byteContent);

            if (response.IsSuccessStatusCode)
                return result;

            // errorInfo stays null when T is not KrakenSpotRestResponse or a subtype, which leads
            // to the generic 'no content' API error below.
            errorInfo = result as KrakenSpotRestResponse;
        }
        catch (Exception e) when (e is InvalidOperationException or JsonParserException or InvalidCastException)
        {
            throw new DefaultRestException("Failed to map response from " + requestUri, e)
            {
                StatusCode = (int)response.StatusCode,
                Headers = response.Headers.ToDictionary(
                    static x => x.Key,
                    static x => x.Value,
                    StringComparer.Ordinal),
                Data = { { "ResponseContent", System.Text.Encoding.UTF8.GetString(byteContent) } }
            };
        }

        var responseContent = System.Text.Encoding.UTF8.GetString(byteContent);
        var exception = new DefaultRestException(responseContent);
        if (errorInfo == null)
        {
            exception.ApiException = new DefaultApiException("Unsuccessful response with no content", -1);
        }
        else
        {
            try
            {
                // Only the first entry of the Kraken error list is kept, and an empty list gives
                // an empty message; every API error here uses code -1.
                var first = errorInfo.Error.FirstOrDefault() ?? string.Empty;
                exception.ApiException = new DefaultApiException(first, -1);
            }
            catch (JsonParserException e)
            {
                // If reading the errors throws a parse error, the exception is rebuilt around it
                // and carries no ApiException.
                exception = new DefaultRestException(responseContent, e);
            }
        }

        // Status and headers are set after both branches so that they also land on a rebuilt
        // exception.
        exception.StatusCode = (int)response.StatusCode;
        exception.Headers = response.Headers.ToDictionary(
            static x => x.Key,
            static x => x.Value,
            StringComparer.Ordinal);

        throw exception;
    }

    public void Dispose()
    {
        IsDisposed = true;

        // The HttpClient given to the constructor is disposed here, so it must not be shared with
        // code that outlives this service.
        _httpClient.Dispose();
    }
}
