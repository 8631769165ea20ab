/*
 * Sends REST requests to the Mexc API over an injected HttpClient and turns the responses into
 * typed results or exceptions. Public calls append an optional query string. Signed calls add
 * recvWindow and timestamp, sign the normalized query with the signature service and append the
 * signature. Both paths then go through SendRequest, which adds the headers, attaches JSON content
 * and maps the body. Signed calls need the constructor that supplies an API key and a signature
 * service. Dispose marks the service as disposed and disposes the client it was given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using StringComparer = System.StringComparer;

namespace TradeApp.TradingSystem.Exchanges.Mexc
{
    internal sealed class MexcRestService : IRestService
    {
        internal const int DefaultRecvWindow = 45000;
        internal const int DefaultFastCancellationTimeoutS = 15;
        internal const int DefaultSlowCancellationTimeoutS = 120;
        
        private readonly HttpClient httpClient;
        private readonly string baseUrl;
        /// <summary>
        /// Stays empty for instances built with the public-only constructor, which also leaves the
        /// signature service unset.
        /// </summary>
        private readonly string apiKey = string.Empty;
        private readonly ISignatureService signatureService;

        public MexcRestService(HttpClient httpClient, string baseUrl, bool useProxy)
        {
            this.httpClient = httpClient;
            this.baseUrl = baseUrl;
            UseProxy = useProxy;
        }

        /// <summary>
        /// Chains to the public constructor, then adds the credentials that signed requests and
        /// their headers rely on.
        /// </summary>
        public MexcRestService(HttpClient httpClient, string baseUrl, string apiKey, ISignatureService signatureService,
            bool useProxy)
            : this(httpClient, baseUrl, useProxy)
        {
            this.apiKey = apiKey;
            this.signatureService = signatureService;
        }

        public bool IsDisposed { get; private set; }
        internal bool UseProxy { get; init; }

        public async Task<T> SendPublicAsync<T>(
            string requestUri,
            HttpMethod httpMethod,
            CancellationToken token,
            [AllowNull] Dictionary<string, object> query = null,
            [AllowNull] object content = null)
        {
            // A null query, or one that builds to an empty string, leaves the URI unchanged, so no
            // bare '?' is appended.
            if (query != null)
            {
                // Built without shouldEscapeString, which the signed path sets.
                var queryBuilder = HttpUtility.BuildQueryString(query, false);
                if (queryBuilder.Length > 0)
                {
                    requestUri += $"?{queryBuilder}";
                }
            }

            return await SendRequest<T>(requestUri, httpMethod, token, content: content).ConfigureAwait(false);
        }

        public async Task<T> SendSignedAsync<T>(
            string requestUri,
            HttpMethod httpMethod,
            SyncDateTime timestampProvider,
            int recvWindow,
            CancellationToken token,
            [AllowNull] Dictionary<string, object> query = null,
            [AllowNull] object content = null)
        {
            var timestamp = timestampProvider.GetTimestamp();
            // A zero timestamp skips both parameters, so the query is signed without them.
            if (timestamp != 0)
            {
                // The caller's dictionary is extended in place, and Add throws ArgumentException
                // if it already holds recvWindow or timestamp, so callers must not pass these keys
                // themselves.
                query ??= new Dictionary<string, object>(StringComparer.Ordinal);
                query.Add("recvWindow", recvWindow);
                query.Add("timestamp", timestamp);
            }

            var sb = new StringBuilder();
            if (query != null)
            {
                sb = HttpUtility.BuildQueryString(query, false, shouldEscapeString: true);
            }

            // The listed escapes are rewritten with uppercase hex before signing, and this same
            // string is appended to the URI, so the signed text and the sent query match character
            // for character; for example a lowercase %2c becomes %2C in both.
            var queryString = sb.ToString();
            // Encoding fix for signature calculation
            queryString = queryString
                .Replace("%5b", "%5B", StringComparison.Ordinal)
                .Replace("%7b", "%7B", StringComparison.Ordinal)
                .Replace("%3a", "%3A", StringComparison.Ordinal)
                .Replace("%2c", "%2C", StringComparison.Ordinal)
                .Replace("%7d", "%7D", StringComparison.Ordinal)
                .Replace("%5d", "%5D", StringComparison.Ordinal);

            var signature = signatureService.Sign(queryString);
            // The signature is appended last, after the signed query, so it is not part of the
            // payload it covers.
            requestUri += $"?{queryString}&signature={Uri.EscapeDataString(signature)}";                      
           
            // Passing the signature is what makes SendRequest add the API key and source headers.
            return await SendRequest<T>(requestUri, httpMethod, token, signature: signature, content: content)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Also disposes the injected HttpClient, so a client shared with other code becomes
        /// unusable there too.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            httpClient.Dispose();
        }

        private async Task<T> SendRequest<T>(
            string requestUri, 
            HttpMethod httpMethod, 
            CancellationToken token, 
            [AllowNull] string signature = null,
            [AllowNull] object content = null)
        {
            // baseUrl and requestUri are joined by plain concatenation, so requestUri must start
            // with whatever separator baseUrl lacks.
            using var httpRequest = new HttpRequestMessage(httpMethod, baseUrl + requestUri);
            if (content != null)
            {
                // Content is sent as its ToString() text with a JSON media type, so callers pass
                // an already serialized JSON string or an object whose ToString yields JSON.
                httpRequest.Content = new StringContent(content.ToString(), Encoding.UTF8, "application/json");
            }
            httpRequest.Headers.Add("User-Agent", ProgramCore.UserAgent);
            
            // Only signed requests carry credentials; public calls pass no signature.
            if (signature != null)
            {
                httpRequest.Headers.Add("X-MEXC-APIKEY", apiKey);
                httpRequest.Headers.Add("source", signatureService.Referer);
            }

            using var httpResponse = await httpClient.SendAsync(httpRequest, token).ConfigureAwait(false);
            using var httpContent = httpResponse.Content;
            
            // The whole body is buffered once so it can be deserialized twice and copied into
            // exceptions.
            var bytes = await httpContent.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            MexcRestResponse apiResponse = null;
            // string results bypass JSON mapping and the status check, returning the raw body even
            // for error statuses.
            if (typeof(T) == typeof(string))
            {
                return (T) (object) Encoding.UTF8.GetString(bytes);                   
            }
            
            try
            {
                // The body is first mapped to T even on an error status, so a body that cannot map
                // to T surfaces as a mapping exception rather than as the API error.
                var result = JsonSerializer.Generic.Utf8.Deserialize<T>(bytes);
                if (httpResponse.IsSuccessStatusCode)
                {
                    return result;
                }
                // On a failed status with a body that mapped to T, the body is read again as
                // MexcRestResponse to get the error code and message.
                apiResponse = JsonSerializer.Generic.Utf8.Deserialize<MexcRestResponse>(bytes);
            }
            catch (Exception ex) when (ex is InvalidOperationException or JsonParserException or InvalidCastException)
            {
                // Only the three listed exception types are wrapped; the status code, response
                // headers and raw body (under ResponseContent in Data) go along for diagnosis.
                throw new DefaultRestException($"Failed to map response from {requestUri}", ex)
                {
                    StatusCode = (int) httpResponse.StatusCode,
                    Headers = httpResponse.Headers.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
                    Data = {{"ResponseContent", Encoding.UTF8.GetString(bytes)}}
                };
            }
            
            var responseText = Encoding.UTF8.GetString(bytes);
            var restException = new DefaultRestException(responseText);
            // A null apiResponse, such as from a literal null body, gets a placeholder API error
            // with code -1.
            if (apiResponse == null)
            {
                restException.ApiException = new DefaultApiException("Unsuccessful response with no content", -1);
            }
            else
            {
                try
                {
                    restException.ApiException = new DefaultApiException(apiResponse.ErrorMessage ?? string.Empty, apiResponse.ErrorCode);
                }
                catch (JsonParserException ex)
                {
                    // If building the API error throws a parser exception, the rest exception is
                    // replaced by one wrapping it, without an ApiException.
                    restException = new DefaultRestException(responseText, ex);
                }
            }
            restException.StatusCode = (int) httpResponse.StatusCode;
            // Only response headers are copied; content headers are not included.
            restException.Headers = httpResponse.Headers.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

            throw restException;
        }
    }
}
