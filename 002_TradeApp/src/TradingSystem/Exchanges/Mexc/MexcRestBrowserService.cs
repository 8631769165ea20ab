using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using StringComparer = System.StringComparer;

namespace TradeApp.TradingSystem.Exchanges.Mexc
{
    /// <summary>
    /// Sends requests of the exchange's web session (browser-only symbols): a JSON body signed with
    /// the browser user token; the session cookies ride on the HttpClient handed in. An unsuccessful
    /// reply becomes a DefaultRestException with the exchange's code and message.
    /// </summary>
    internal sealed class MexcRestBrowserService : IDisposable
    {
        private readonly HttpClient httpClient;
        private readonly string baseUrl;
        private readonly MexcBrowserSignatureService signatureService;

        public MexcRestBrowserService(HttpClient httpClient, string baseUrl, MexcBrowserSignatureService signatureService, bool useProxy)
        {
            this.httpClient = httpClient;
            this.baseUrl = baseUrl;
            this.signatureService = signatureService;
            UseProxy = useProxy;
        }

        public bool IsDisposed { get; private set; }
        internal bool UseProxy { get; init; }

        public async Task<T> SendSignedAsync<T>(string requestUri, HttpMethod httpMethod, SyncDateTime timestampProvider, int recvWindow,
            CancellationToken token, Dictionary<string, object>? values = null)
        {
            // The same nonce goes into the header and into the signature, so both must come from
            // this one read.
            var nonce = timestampProvider.GetTimestamp();
            // With no values the body is empty, no content is attached, and the signature covers
            // the empty string.
            var body = values is null ? string.Empty : Newtonsoft.Json.JsonConvert.SerializeObject(values);

            using var httpRequest = new HttpRequestMessage(httpMethod, baseUrl + requestUri);
            if (body.Length > 0)
            {
                httpRequest.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            httpRequest.Headers.Add("User-Agent", ProgramCore.UserAgent);
            // Invariant culture keeps the nonce as plain digits whatever the machine's locale.
            httpRequest.Headers.Add("x-mxc-nonce", nonce.ToString(System.Globalization.CultureInfo.InvariantCulture));
            httpRequest.Headers.Add("x-mxc-sign", signatureService.Sign(nonce, body));

            using var httpResponse = await httpClient.SendAsync(httpRequest, token).ConfigureAwait(false);
            var bytes = await httpResponse.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            if (httpResponse.IsSuccessStatusCode)
            {
                // A success status is deserialised straight to T, without checking any error code
                // inside the body.
                return JsonSerializer.Generic.Utf8.Deserialize<T>(bytes);
            }

            // The raw reply text becomes the exception message even when it is not JSON.
            var content = Encoding.UTF8.GetString(bytes);
            MexcRestResponse? apiResponse = null;
            // A body that does not parse leaves apiResponse null, so the exception gets code -1.
            try
            {
                apiResponse = JsonSerializer.Generic.Utf8.Deserialize<MexcRestResponse>(bytes);
            }
            catch (JsonParserException)
            {
            }

            throw new DefaultRestException(content)
            {
                StatusCode = (int)httpResponse.StatusCode,
                Headers = httpResponse.Headers.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
                ApiException = apiResponse is null
                    ? new DefaultApiException("Unsuccessful response with no content", -1)
                    : new DefaultApiException(apiResponse.ErrorMessage ?? string.Empty, apiResponse.ErrorCode)
            };
        }

        /// <summary>
        /// This disposes the HttpClient that was handed in, together with its session cookies.
        /// Sending afterwards is not possible.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            httpClient.Dispose();
        }
    }
}
