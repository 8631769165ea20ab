/*
 * Sends signed requests for the Aster exchange. One constructor builds an unsigned client. The
 * other also attaches a signature service and puts the User-Agent and API-key headers on the given
 * HttpClient. SendSignedAsync adds timestamp and recvWindow to a copy of the query, signs the
 * query string, appends the signature and passes the full URI to the base SendAsync.
 */
using System.Net.Http.Headers;
using System.Text;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.Exceptions;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Aster;

sealed class AsterApiRestService : AsterBaseRestService
{
    readonly ISignatureService signatureService;
    readonly string apiKey;

    public AsterApiRestService(
        HttpClient httpClient,
        SymbolType symbolType,
        bool useProxy)
    {
        // With this constructor alone signatureService stays null, so SendSignedAsync throws
        // AppException.
        apiKey = string.Empty;
        HttpCllient = httpClient;
        Type = symbolType;
        UseProxy = useProxy;
    }
    
    public AsterApiRestService(
        HttpClient httpClient,
        string apiKey,
        SymbolType symbolType,
        ISignatureService signatureService,
        bool useProxy) : this(httpClient, symbolType, useProxy)
    {
        this.apiKey = apiKey;
        this.signatureService = signatureService;
        // The headers are set on the HttpClient's defaults, so every request through that client
        // carries them, not only requests from this instance.
        httpClient.DefaultRequestHeaders.Add("User-Agent", ProgramCore.UserAgent);

        // A blank or whitespace key adds no key header.
        if (!string.IsNullOrWhiteSpace(this.apiKey))
            httpClient.DefaultRequestHeaders.Add("X-MBX-APIKEY", this.apiKey);
    }
    
    public override async Task<T> SendSignedAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        SyncDateTime timestampProvider,
        int recvWindow,
        CancellationToken token,
        Dictionary<string, object>? query = null,
        object? content = null)
    {
        if (signatureService == null)
            throw new AppException(AppNotification.RestSignatureNotProvided, BaseUrl);

        var timestamp = timestampProvider.GetTimestamp();
        // A zero timestamp leaves the query as given. Otherwise the caller's dictionary is copied
        // before the two keys are added, so it is never changed. Dictionary.Add throws if the
        // query already holds either key.
        if (timestamp != 0)
        {
            query = query == null
                ? new Dictionary<string, object>(StringComparer.Ordinal)
                : new Dictionary<string, object>(query, query.Comparer);
            query.Add("timestamp", timestamp);
            query.Add("recvWindow", recvWindow);
        }

        var queryString = new StringBuilder();
        if (query != null)
            queryString = HttpUtility.BuildQueryString(query, true, true);

        // The signature covers exactly the query string that is sent, without the signature pair
        // itself. With no query and a zero timestamp it signs an empty string, and the URI ends in
        // "?signature=...".
        var signature = signatureService.Sign(queryString.ToString());

        if (queryString.Length > 0)
            queryString.Append('&');

        queryString.Append("signature=").Append(Uri.EscapeDataString(signature));

        requestUri = requestUri + "?" + queryString;

        return await SendAsync<T>(requestUri, httpMethod, token, content).ConfigureAwait(false);
    }
}
