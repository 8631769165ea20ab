/*
 * Sends HTTP requests to a Coinbase REST base URL and turns each response into a typed result or
 * an exception. Both public entry points append an optional query string to the path and hand off
 * to one private sender. That sender prefixes the base URL, adds a JSON body and a User-Agent
 * header, and reads the whole response as bytes. A string result gets the raw UTF-8 text; other
 * types are deserialized with SpanJson, returned on a success status, and otherwise raised as a
 * DefaultRestException with the status code, headers and any error message and code. Disposing
 * marks the service and disposes the HttpClient.
 */
namespace TradeApp.TradingSystem.Exchanges.Coinbase;

using System.Net.Http;
using System.Text;
using Avalonia.Threading;
using Core;
using Models.TradingSystem.Exchanges.Coinbase.REST;
using Models.TradingSystem;
using global::Braroro.Utils;
using Interfaces;
using SpanJson;

internal sealed class CoinbaseRestService : IRestService, IDisposable
{
    internal const int DefaultRecvWindow = 45000;
    internal const int DefaultFastCancellationTimeoutS = 15;
    internal const int DefaultSlowCancellationTimeoutS = 120;

    /// <summary>
    /// Disposed by Dispose, so the client passed in cannot be used elsewhere once this service is
    /// disposed.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;

    public CoinbaseRestService(HttpClient httpClient, string baseUrl, bool useProxy)
    {
        _httpClient = httpClient;
        _baseUrl = baseUrl;
        UseProxy = useProxy;
    }

    public bool IsDisposed { get; private set; }

    internal bool UseProxy { get; init; }

    public async Task<T> SendPublicAsync<T>(string requestUri, HttpMethod httpMethod, CancellationToken token,
                                            Dictionary<string, object> query = null,
                                            object content = null)
    {
        if (query != null)
        {
            // An empty query string adds nothing, so a query with no usable entries leaves the URI
            // without a trailing '?'.
            var queryString = HttpUtility.BuildQueryString(query, false, true);
            if (queryString.Length > 0)
            {
                requestUri += "?" + queryString;
            }
        }

        return await SendPureAsync<T>(requestUri, httpMethod, token, content: content).ConfigureAwait(false);
    }

    public async Task<T> SendSignedAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        SyncDateTime timestampProvider,
        int recvWindow,
        CancellationToken token,
        Dictionary<string, object> query = null,
        object content = null)
    {
        if (query != null)
        {
            var queryString = HttpUtility.BuildQueryString(query, false, true);
            if (queryString.Length > 0)
            {
                requestUri += "?" + queryString;
            }
        }

        return await SendPureAsync<T>(requestUri, httpMethod, token, content: content).ConfigureAwait(false);
    }

    private async Task<T> SendPureAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        CancellationToken token,
        string signature = null,
        object content = null)
    {
        Dispatcher.UIThread.CheckAccess();

        // The base URL and path are joined by plain concatenation, so exactly one of them must
        // supply the separating slash.
        var request = new HttpRequestMessage(httpMethod, _baseUrl + requestUri);
        try
        {
            if (content != null)
            {
                // The body is whatever ToString returns, so callers pass an object whose text is
                // the JSON, such as a prebuilt string.
                request.Content = new StringContent(content.ToString(), Encoding.UTF8, "application/json");
            }

            request.Headers.Add("User-Agent", ProgramCore.UserAgent);

            if (signature != null)
            {
                throw new NotSupportedException();
            }

            var response = await _httpClient.SendAsync(request, token).ConfigureAwait(false);
            using var responseContent = response.Content;
            var bytes = await responseContent.ReadAsByteArrayAsync(token).ConfigureAwait(false);

            CoinbaseRestResponse model = null;
            // Checked before deserializing, so string requests never hit JSON parsing and return
            // the body even on an error status.
            if (typeof(T) == typeof(string))
            {
                // returned as raw string
                return (T)(object)Encoding.UTF8.GetString(bytes);
            }

            try
            {
                // Deserialization comes before the status check, so an error body that does not
                // fit T raises the mapping exception below rather than an API exception.
                var result = JsonSerializer.Generic.Utf8.Deserialize<T>(bytes);
                if (response.IsSuccessStatusCode)
                {
                    return result;
                }

                // On an error status the error fields survive only when T derives from
                // CoinbaseRestResponse; for any other T, model stays null.
                model = result as CoinbaseRestResponse;
            }
            catch (Exception ex) when (ex is InvalidOperationException or JsonParserException or InvalidCastException)
            {
                // The raw body goes into Data so an unparsable response can still be inspected.
                throw new DefaultRestException("Failed to map response from " + requestUri, ex)
                {
                    StatusCode = (int)response.StatusCode,
                    Headers = response.Headers.ToDictionary(static kvp => kvp.Key, static kvp => kvp.Value, StringComparer.Ordinal),
                    Data =
                    {
                        { "ResponseContent", Encoding.UTF8.GetString(bytes) }
                    }
                };
            }

            var contentString = Encoding.UTF8.GetString(bytes);
            var ex2 = new DefaultRestException(contentString);
            if (model == null)
            {
                // Code -1 marks an error status whose body did not yield a CoinbaseRestResponse.
                ex2.ApiException = new DefaultApiException("Unsuccessful response with no content", -1);
            }
            else
            {
                try
                {
                    // A missing message becomes empty, so the API exception always gets non-null
                    // text.
                    var message = model.Message ?? string.Empty;
                    ex2.ApiException = new DefaultApiException(message, model.Code);
                }
                catch (JsonParserException ex)
                {
                    // The replacement carries no API exception, but the status code and headers
                    // are still set below.
                    ex2 = new DefaultRestException(contentString, ex);
                }
            }

            ex2.StatusCode = (int)response.StatusCode;
            ex2.Headers = response.Headers.ToDictionary(static kvp => kvp.Key, static kvp => kvp.Value, StringComparer.Ordinal);
            throw ex2;
        }
        finally
        {
            // Runs on every path, including the early string return and each throw.
            request?.Dispose();
        }
    }

    /// <summary>
    /// IsDisposed lets callers check before sending, because a disposed HttpClient cannot send.
    /// </summary>
    public void Dispose()
    {
        IsDisposed = true;
        _httpClient.Dispose();
    }
}
