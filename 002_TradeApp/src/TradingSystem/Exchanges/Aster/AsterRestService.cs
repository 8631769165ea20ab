using SpanJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

namespace TradeApp.TradingSystem.Exchanges.Aster;

/// <summary>
/// Implements helper functions for AsterRestClient class.
/// </summary>
internal class AsterRestService : IRestService, IDisposable
{
    /// <summary>
    /// Default receive window passed by callers of signed requests, in milliseconds; it stays under
    /// the 60000 limit noted on SendSignedAsync.
    /// </summary>
    internal const int DefaultRecvWindow = 45000;

    /// <summary>
    /// Cancellation timeouts in seconds: 15 for quick calls, 120 for slow ones.
    /// </summary>
    internal const int DefaultFastCancellationTimeoutS = 15; 
    internal const int DefaultSlowCancellationTimeoutS = 120; 

    /// <summary>
    /// Nothing in this class assigns the signature service, so it stays null and SendSignedAsync
    /// always throws.
    /// </summary>
    private readonly ISignatureService m_signatureService;
    private readonly HttpClient m_httpClient;
    private string m_restHost;

    private bool m_isDisposed;

    /// <summary>
    /// Object constructor.
    /// </summary>
    /// <param name="httpClient">Client that sends and receives requests and responses.</param>
    /// <param name="baseUrl">The host name of the service.</param>
    /// <param name="useProxy">Indicates whether or not to use the proxy.</param>
    public AsterRestService(HttpClient httpClient, string baseUrl, bool useProxy)
    {
        // The client is owned from here on: Dispose disposes it, so a client shared with other
        // services must not be passed in.
        this.m_httpClient = httpClient;
        // The host is joined to each request path by plain concatenation, so exactly one of the
        // two should supply the separating slash.
        this.m_restHost = baseUrl;
        this.UseProxy = useProxy;
    }

    /// <summary>
    /// Indicates whether service is disposed or not.
    /// </summary>
    public bool IsDisposed
    {
        get => this.m_isDisposed;
        private set => this.m_isDisposed = value;
    }

    /// <summary>
    /// Indicates whether or not to use the proxy.
    /// </summary>
    internal bool UseProxy { get; init; }

    /// <summary>
    /// Sends a new public press to the specified REST host.
    /// </summary>
    /// <typeparam name="T">The type of the data expected to be returned.</typeparam>
    /// <param name="requestUri">The URI the request is sent to.</param>
    /// <param name="httpMethod">The HTTP method used by the <see cref="HttpRequestMessage"/> object.</param>
    /// <param name="query">Query parameters of the request.</param>
    /// <param name="content">Data in the body of request.</param>
    /// <returns>The object returned my REST API.</returns>
    public async Task<T> SendPublicAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        CancellationToken token,
        Dictionary<string, object?>? query = null,
        object? content = null)
    {
        // A null query and a query that builds to an empty string both leave the URI untouched, so
        // no bare "?" is appended.
        if (query is not null)
        {
            StringBuilder queryString = global::Braroro.Utils.HttpUtility.BuildQueryString(query, false, true);

            if (queryString.Length > 0)
            {
                // This assumes requestUri has no query of its own; one already present would get a
                // second "?".
                requestUri += $"?{queryString}";
            }
        }

        return await SendRequestAsync<T>(requestUri, httpMethod, token, content);
    }

    /// <summary>
    /// Sends a new signed press to the specified REST host.
    /// </summary>
    /// <typeparam name="T">The type of the data expected to be returned.</typeparam>
    /// <param name="requestUri">The URI the request is sent to.</param>
    /// <param name="httpMethod">The HTTP method used by the <see cref="HttpRequestMessage"/> object.</param>
    /// <param name="timestampProvider">Synchronized timestamps with the exchange server.</param>
    /// <param name="recvWindow">The value cannot be greater than 60000.</param>
    /// <param name="query">Query parameters of the request.</param>
    /// <param name="content">Data in the body of request.</param>
    /// <returns>The object returned by Rest API.</returns>
    public async Task<T> SendSignedAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        SyncDateTime timestampProvider,
        int recvWindow,
        CancellationToken token,
        Dictionary<string, object?>? query = null,
        object? content = null)
    {
        // Even with a signature service set, this method only throws, so callers must not rely on
        // signed requests here.
        if (m_signatureService is null)
        {
            throw new AppException(AppNotification.RestSignatureNotProvided, m_restHost);
        }

        throw new NotSupportedException("Signed requests are not supported by this service.");
    }

    /// <summary>
    /// Releases all resources used.
    /// </summary>
    public void Dispose()
    {
        this.IsDisposed = true;
        // The service is flagged disposed before the client is, so IsDisposed is already true if
        // disposing the client throws.
        this.m_httpClient.Dispose();
    }
    /// <summary>
    /// Sends a new http press.
    /// </summary>
    /// <typeparam name="T">The type of the data expected to be returned.</typeparam>
    /// <param name="requestUri">The URI the request is sent to.</param>
    /// <param name="httpMethod">The HTTP method used by the <see cref="HttpRequestMessage"/> object.</param>
    /// <param name="content">Data in the body of request.</param>
    /// <returns>The object returned my REST API.</returns>
    private async Task<T> SendRequestAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        CancellationToken token,
        object? content = null)
    {
        // The request message is disposed when the method returns, including on every throw path
        // below.
        using var message = new HttpRequestMessage(httpMethod, m_restHost + requestUri);

        // The body is taken from ToString, so content must already be JSON text; other objects are
        // sent as their ToString output.
        string? jsonContent = content?.ToString();

        if (jsonContent != null)
        {
            message.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
        }

        // The response is never disposed itself, only its content; non-success codes do not throw
        // here and are turned into DefaultRestException below.
        HttpResponseMessage httpResponse = await m_httpClient.SendAsync(message, token);
        using HttpContent httpResponseContent = httpResponse.Content;
        // The whole body is read before the status is checked, so error responses keep their text
        // for the exception.
        byte[] responseContent = await httpResponseContent.ReadAsByteArrayAsync(token);

        // API request was successful
        if (httpResponse.IsSuccessStatusCode)
        {
            // Only mapping failures are wrapped here; any other exception from deserialization
            // passes through unchanged.
            try
            {
                // If response data is string we get response content as an object without Deserialize since 
                // string values must be enclosed within double quotation marks for deserialization.
                return typeof(T) == typeof(string)
                    ? (T)(object)Encoding.UTF8.GetString(responseContent)
                    : JsonSerializer.Generic.Utf8.Deserialize<T>(responseContent);
            }
            catch (Exception ex) when (ex is InvalidOperationException or JsonParserException or InvalidCastException)
            {
                // The raw body is attached under "ResponseContent" so a mapping failure can be
                // diagnosed from the payload.
                throw new DefaultRestException($"Failed to map response from {requestUri}", ex)
                {
                    StatusCode = (int)httpResponse.StatusCode,
                    Headers = httpResponse.Headers.ToDictionary(a => a.Key, a => a.Value),
                    Data = { ["ResponseContent"] = Encoding.UTF8.GetString(responseContent) }
                };
            }
        }

        // Handle error, exception, warnings etc
        var exception = new DefaultRestException(Encoding.UTF8.GetString(responseContent));
        // --> HTTP Status Codes
        var responseStatusCode = (int)httpResponse.StatusCode;

        // The error message is the raw response body, which may be empty or not JSON.
        exception.StatusCode = responseStatusCode;
        exception.Headers = httpResponse.Headers.ToDictionary(a => a.Key, a => a.Value);

        throw exception;
    }

}
