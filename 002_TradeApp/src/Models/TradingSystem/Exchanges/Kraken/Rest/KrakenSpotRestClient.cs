/*
 * Calls Kraken's spot REST API and converts its JSON replies into the app's symbols, balances,
 * klines, tickers, ticks and trades. A typical method builds a request, waits on a rate limiter
 * and sends through the matching SendWith wrapper, then reads the body as a typed response.
 * Private requests are built by RequestBuilder with a Unix-time nonce and the stored credential. A
 * send error is returned unchanged, a body that reads as null throws, and a non-empty Error list
 * becomes an Error with code -1. Methods return a tuple holding either the value or the error.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using Braroro.Enums;
using TradeApp.TradingSystem.Interfaces.Data;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.TradingSystem;
using KrakenEnumConverters = TradeApp.Models.TradingSystem.Exchanges.Kraken.KrakenEnumConverters;
using Symbol = TradeApp.Models.TradingSystem.Symbol;
using TradeApp.Models.Notification;
using Braroro.Shared.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Rest;

internal sealed class KrakenSpotRestClient : RestClientPrivateBase
{
    private readonly SymbolNameTranslator _symbolNameTranslator;

    public KrakenSpotRestClient(ExchangeCredential credential, SymbolNameTranslator symbolNameTranslator) 
        : base(credential, KrakenApi.SpotRestApi, ExchangeType.Kraken,new KrakenRestRateLimit())
    {
        _symbolNameTranslator = symbolNameTranslator;
    }

    public async Task<(List<Symbol>?, Error?)> GetSymbolsAsync(CancellationToken token = default)
    {
        // Sent directly, with no limiter wait and no query text, unlike the other methods in this
        // class.
        var response = await ExecutePublicHttpRequestAsync(KrakenApi.SpotGetSymbols, HttpMethod.Get, null, token: token).ConfigureAwait(false);

        var symbolsResponse = await response.Content.ReadFromJsonAsync<KrakenResponse<KrakenSpotSymbolsList>>(cancellationToken: token).ConfigureAwait(false) ??
                              throw new ArgumentException("Symbols response is empty.");

        // For example, errors "X" and "Y" become Error(-1, "X | Y"). With no errors, Result is
        // assumed non-null.
        if (symbolsResponse.Error.Count > 0)
            return (null, new Error(-1, string.Join(" | ", symbolsResponse.Error)));

        // Each dictionary entry becomes one Symbol. The key is kept as RawName, which later
        // requests send as the pair; Altname becomes name, and WsName is passed positionally after
        // it. Base and Quote serve both as the asset names and as the real precision arguments.
        var symbols = symbolsResponse.Result!.Select(pair =>
        {
            var symbol = pair.Value;
            TradeStatus isTradingEnabled = KrakenEnumConverters.ConvertToTradeStatus(symbol.Status);
            var orderTypes = symbol.OrderTypes.ConvertOrderTypes();

            return new Symbol(type: SymbolType.Spot,
                exchangeType: ExchangeType.Kraken,
                rawName: pair.Key,
                name: symbol.Altname!,
                symbol.WsName!,
                firstAsset: symbol.Base!,
                quoteAsset: symbol.Quote!,
                firstAssetPrecision: symbol.LotDecimals,
                quantityPrecision: symbol.SizePrecision,
                pricePrecision: symbol.PricePrecision,
                costPrecision: symbol.CostPrecision,
                costMin: symbol.CostMin,
                qtyMin: symbol.OrderMin,
                status: isTradingEnabled,
                orderTypes: orderTypes,
                realFirstAssetPrecision: symbol.Base!,
                realQuoteAssetPrecision: symbol.Quote!,
                tradingEnabled: isTradingEnabled,
                defaultLeverage: -1, //no leverage in spot trading
                rawOrderTypes: symbol.OrderTypes,
                rawPosFlags: [],
                rawCostDecimals: symbol.CostDecimals
            )
            {
                MaxLeverage = -1, //no leverage in spot trading
                MaxLimitQty = Constance.NOT_AVAILABLE_DECIMAL,
                MaxMarketQty = Constance.NOT_AVAILABLE_DECIMAL,
                MaxLimitAmount = Constance.NOT_AVAILABLE_DECIMAL,
                MaxMarketAmount = Constance.NOT_AVAILABLE_DECIMAL
            };
        }).ToList();

        return (symbols, null);
    }


    public async Task<(Balance[]?, Error?)> GetUserBalancesAsync(CancellationToken token = default)
    {
        // One timestamp is passed to the builder as unixTime and also added as the nonce
        // parameter.
        var timestamp = HelpFunctions.GetUnixTime();

        var requestBuilder = new RequestBuilder(KrakenApi.SpotGetUserBalances,
                HttpMethod.Post, credential: Credential, unixTime: timestamp)
            .AddQueryParameterFormatted("nonce", timestamp);

        // The request is passed to SendWithLimiterAsync as a lambda, so the wrapper controls when
        // it runs and returns either the response or an error.
        await WaitWithSharedLimiterAsync();

        (HttpResponseMessage response, Error? error) sendResult = await SendWithLimiterAsync(
            () => ExecutePrivateHttpRequestAsync(requestBuilder.RequestUri, HttpMethod.Post, requestBuilder.HttpContent, headers: requestBuilder.Headers, token: token));
        
        if (sendResult.error != null)
            return (null, sendResult.error);
        var response = sendResult.response;

        var balanceResponse = await response.Content.ReadFromJsonAsync<KrakenResponse<Dictionary<string, decimal>>>(cancellationToken: token).ConfigureAwait(false) ??
                              throw new ArgumentException("Balances response is empty.");

        if (balanceResponse.Error.Count > 0)
            return (null, new Error(-1, string.Join(" | ", balanceResponse.Error)));

        // Only currencies present in the reply get an entry, with the whole amount as Available;
        // GetTradeBalancesAsync instead fills in zero entries.
        return (balanceResponse.Result!.Select(p => new Balance
        {
            Currency = p.Key,
            Available = p.Value,
            Frozen = 0, //there is no info about frozen balance in this response
            ExchangeType = ExchangeType.Kraken,
            TradingType = TradingType.Unified
        }).ToArray(), null);
    }

    public async Task<(Kline[]?, Error?)> GetKlineHistoryAsync(Symbol symbol, KlineIntervalType interval,
        DateTime startTime, CancellationToken token = default)
    {
        var marketSymbolName = symbol.RawName;

        // Throws ArgumentOutOfRangeException before any request for an interval with no Kraken
        // mapping. The since value is the Unix time of startTime.
        var timeFrame = KrakenEnumConverters.ConvertToKrakenKlineIntervalType(interval);
        long unixTime = HelpFunctions.GetUnixTime(startTime);

        // Takes one unit from the kline bucket, then sends through the kline limiter.
        await WaitWithKlineBucketAsync(1);

        var (response, error) = await SendWithKlineLimiterAsync(
            () => ExecutePublicHttpRequestAsync(KrakenApi.SpotGetKlines, HttpMethod.Get,
                "?pair=" + marketSymbolName + "&interval=" + (int)timeFrame + "&since=" + unixTime, token: token));

        if (error != null)
            return (null, error);

        var klineResponse = await response.Content.ReadFromJsonAsync<SpotKlineResponse>(cancellationToken: token).ConfigureAwait(false) ??
                              throw new ArgumentException("Kline response is empty.");

        if (klineResponse.Error.Count > 0)
            return (null, new Error(-1, string.Join(" | ", klineResponse.Error)));

        // Each bar is read by position. Index 0 is the Unix time, indexes 1 to 4 go to the four
        // price arguments of Kline through GetLongPrice, and index 6 is the quantity. Index 5 and
        // any later fields are not read.
        var list = klineResponse.Kline!.Value.Bars.Select(k => new Kline(symbol,
            symbol.GetLongPrice(k[1]),
            symbol.GetLongPrice(k[2]),
            symbol.GetLongPrice(k[3]),
            symbol.GetLongPrice(k[4]),
            symbol.GetLongQuantity(k[6]),
            interval,
            HelpFunctions.UnixTimeToDateTime(k[0]))).ToArray();

        return (list, null);
    }

    public async Task<(Ticker?, Error?)> GetTickerAsync(Symbol symbol, CancellationToken token = default)
    {
        var marketSymbolName = symbol.RawName;
        // The symbol's RawName is appended directly to SpotTickerSingle.
        var href = KrakenApi.SpotTickerSingle + marketSymbolName;

        await WaitWithPublicTickerAsync(1);

        var (resp, error) = await SendWithPublicTickerAsync(
            () => ExecutePublicHttpRequestAsync(href, HttpMethod.Get, null, token: token));

        if (error != null)
            return (null, error);

        var tickerResponse = await resp.Content.ReadFromJsonAsync<KrakenResponse<Dictionary<string, KrakenSpotTicker>>>(cancellationToken: token).ConfigureAwait(false) ??
                             throw new ArgumentException("Ticker response is empty.");

        if (tickerResponse.Error.Count > 0)
            return (null, new Error(-1, string.Join(" | ", tickerResponse.Error)));

        // Indexing the dictionary by RawName throws KeyNotFoundException if the reply is keyed by
        // a different name.
        var ticker = tickerResponse.Result![marketSymbolName];

        // Worked values: Closed[0] 105, Opened 100 and Volume[1] 10 give a change of (105 / 100 -
        // 1) * 100 = 5 percent and a turnover of 10 * 105 = 1050 before DecimalToQuantity. An
        // Opened of 0 yields null instead of dividing by zero. The last close serves as both
        // lastPrice and markPrice, and bid and ask are the first element of their arrays.
        var result = new Ticker(
            symbol: symbol,
            lastPrice: symbol.GetLongPrice(ticker.Closed[0]),
            volume24h: symbol.DecimalToQuantity(ticker.Volume[1]),
            turnover24h: symbol.DecimalToQuantity(ticker.Volume[1] * ticker.Closed[0]),
            priceChangePercentage24h: ticker.Opened is 0
                ? null
                : (ticker.Closed[0] / ticker.Opened - 1.0m) * 100m,
            bestBidPrice: symbol.DecimalToPrice(ticker.Bid[0]),
            bestAskPrice: symbol.DecimalToPrice(ticker.Ask[0]),
            updateType: UpdateType.Snapshot,
            markPrice: symbol.GetLongPrice(ticker.Closed[0]),
            indexPrice: null,
            null,
            openInterest: null
        );

        return (result, null);
    }

    public async Task<(Tick[]?, Error?)> GetRecentTradesAsync(Symbol symbol, CancellationToken token = default)
    {
        var endpoint = KrakenApi.SpotGetTrades;
        var marketSymbolName = symbol.RawName;

        await WaitWithPublicFetchTradesAsync(1);

        var (response, error) = await SendWithPublicFetchTradesAsync(
            () => ExecutePublicHttpRequestAsync(endpoint + "?pair=" + marketSymbolName, HttpMethod.Get, null, token: token));

        if (error != null)
            return (null, error);

        var tradesResponse = await response.Content.ReadFromJsonAsync<KrakenResponse<Dictionary<string, JsonElement>>>(cancellationToken: token).ConfigureAwait(false) ??
                             throw new ArgumentException("Trades response is empty.");

        if (tradesResponse.Error.Count > 0)
            return (null, new Error(-1, string.Join(" | ", tradesResponse.Error)));

        // Each trade row is flattened to an array of strings through JsonElement.ToString, so
        // numeric and text fields are read the same way.
        var trades = tradesResponse.Result![marketSymbolName].EnumerateArray()
            .Select(row => row.EnumerateArray().Select(field => field.ToString()).ToArray()).ToArray();

        // decimal.Parse uses the current culture, so each "." is first replaced by
        // SymbolUtility.NumberDecimalSeparator. Field 2 is a Unix time in seconds, parsed as
        // decimal. Any side other than "b" maps to Sell.
        var result = trades.Select(t => new Tick(symbol,
            symbol.DecimalToPrice(decimal.Parse(t[0].Replace(".", SymbolUtility.NumberDecimalSeparator))),
            symbol.DecimalToQuantity(decimal.Parse(t[1].Replace(".", SymbolUtility.NumberDecimalSeparator))),
            HelpFunctions.UnixTimeToDateTime(decimal.Parse(t[2].Replace(".", SymbolUtility.NumberDecimalSeparator)), TimeUnit.Second),
            t[3] == "b" ? OrderSide.Buy : OrderSide.Sell //b = buy, s = sell
        )).ToArray();

        return (result, null);
    }

    public async Task<(Trade?, Error?)> PlaceOrderAsync(IPrivateOrderRequest model, CancellationToken token = default)
    {
        var marketSymbolName = model.Symbol.RawName;

        var timestamp = HelpFunctions.GetUnixTime();

        // The volume is the app's long quantity converted back to decimal and passed through
        // Truncate with QuantityPrecision. Side and order type are translated by ToKrakenSide and
        // ToKrakenOrderType.
        var requestBuilder = new RequestBuilder(KrakenApi.SpotPlaceOrder,
                HttpMethod.Post, credential: Credential, unixTime: timestamp)
            .AddQueryParameterFormatted("nonce", timestamp)
            .AddQueryParameter("pair", marketSymbolName)
            .AddQueryParameter("type", model.Side.ToKrakenSide())
            .AddQueryParameter("ordertype", model.OrderType.ToKrakenOrderType())
            .AddQueryParameter("volume",
                model.Symbol.QuantityToDecimal(model.Quantity).Truncate(model.Symbol.QuantityPrecision))
            .AddQueryParameter("validate", "false"); //если true тогда ордер не будет создан, а только провалидирован

        // Only limit orders carry a price. For other order types, model.Price is not sent but is
        // still copied into the returned Trade.
        if (model.OrderType is OrderType.Limit)
            requestBuilder.AddQueryParameter("price",
                model.Symbol.PriceToDecimal(model.Price).Truncate(model.Symbol.PricePrecision));

        // Added only when requested; otherwise the parameter is absent.
        if (model.ReduceOnly)
            requestBuilder.AddQueryParameter("reduce_only", "true");

        // Unlike the other private calls, this one passes QueryParameters, IsOrderEntrypoint and a
        // cachedDNS value to the send path.
        await WaitWithSharedLimiterAsync();
        
        (HttpResponseMessage response, Error? error) sendResult = await SendWithLimiterAsync(
                () => ExecutePrivateHttpRequestAsync(requestBuilder.QueryParameters, requestBuilder.RequestUri, HttpMethod.Post, payload: requestBuilder.HttpContent,
                    headers: requestBuilder.Headers, token: token),model.IsOrderEntrypoint, cachedDNS: HelpFunctions.NotResolveIP );
        
        if (sendResult.error != null)
            return (null, sendResult.error);
        var response = sendResult.response;

        var orderResponse = await response.Content.ReadFromJsonAsync<SpotPlaceOrderResponse>(cancellationToken: token).ConfigureAwait(false) ??
                            throw new("Place order response is empty.");

        if (orderResponse.Error.Count > 0)
            return (null, new Error(-1, string.Join(" | ", orderResponse.Error)));

        // The returned Trade echoes the request's price, quantity and side with a default date;
        // only OrderId comes from the reply. It is the first ID, converted by
        // ToGuidFromOrderBySignature, and CancelOrderAsync reverses this with ToOrderBySignature.
        // First() throws if the ID list is empty.
        var order = new Trade(
            symbol: model.Symbol,
            price: model.Price,
            quantity: model.Quantity,
            dateTime: default,
            side: model.Side)
        {
            OrderId = orderResponse.Result!.OrderIds.First().ToGuidFromOrderBySignature()
        };

        return (order, null);
    }

    public async Task<(bool, Error?)> CancelOpenOrdersAsync(Symbol symbol, CancellationToken token = default)
    {
        var marketSymbolName = symbol.RawName;

        var timestamp = HelpFunctions.GetUnixTime();

        // Uses the same endpoint as CancelOrderAsync, but sends the pair under "symbol" instead of
        // a "txid".
        var requestBuilder = new RequestBuilder(KrakenApi.SpotCancelOrders,
                HttpMethod.Post, credential: Credential, unixTime: timestamp)
            .AddQueryParameterFormatted("nonce", timestamp)
            .AddQueryParameter("symbol", marketSymbolName);

        await WaitWithSharedLimiterAsync();
        
        (HttpResponseMessage response, Error? error) sendResult = await SendWithLimiterAsync(
            () => ExecutePrivateHttpRequestAsync(requestBuilder.RequestUri, HttpMethod.Post, requestBuilder.HttpContent, headers: requestBuilder.Headers, token: token));
        
        if (sendResult.error != null)
            return (false, sendResult.error);

        var response = sendResult.response;
        var cancelOrdersResponse = await response.Content.ReadFromJsonAsync<KrakenResponse<CancelOrderResponse>>(cancellationToken: token).ConfigureAwait(false) ??
                                   throw new("Cancel orders response is empty.");

        if (cancelOrdersResponse.Error.Count > 0)
            return (false, new Error(-1, string.Join(" | ", cancelOrdersResponse.Error)));

        // Success means only that the send worked and the reply carried no errors; the parsed
        // CancelOrderResponse is not inspected further.
        return (true, null);
    }

    public async Task<(bool, Error?)> CancelOrderAsync(Trade trade, CancellationToken token = default)
    {
        var endpoint = KrakenApi.SpotCancelOrders;

        // Turns the Guid back into the exchange's ID text, reversing the conversion made in
        // PlaceOrderAsync.
        var requestParameters = new Dictionary<string, string>
        {
            { "txid", trade.OrderId.ToOrderBySignature() }
        };

        var timestamp = HelpFunctions.GetUnixTime();

        var requestBuilder = new RequestBuilder(endpoint,
                HttpMethod.Post, credential: Credential, unixTime: timestamp)
            .AddQueryParameterFormatted("nonce", timestamp)
            .AddQueryParameters(requestParameters);

        await WaitWithSharedLimiterAsync();
        
        (HttpResponseMessage response, Error? error) sendResult = await SendWithLimiterAsync(
             () => ExecutePrivateHttpRequestAsync(requestBuilder.RequestUri, HttpMethod.Post, requestBuilder.HttpContent, headers: requestBuilder.Headers, token: token));
        
        if (sendResult.error != null)
            return (false, sendResult.error);

        var response = sendResult.response;
        var cancelOrdersResponse = await response.Content.ReadFromJsonAsync<KrakenResponse<CancelOrderResponse>>(cancellationToken: token).ConfigureAwait(false) ??
                                   throw new("Cancel order response is empty.");

        if (cancelOrdersResponse.Error.Count > 0)
            return (false, new Error(-1, string.Join(" | ", cancelOrdersResponse.Error)));

        return (true, null);
    }

    public async Task<(Balance[]?, Error?)> GetTradeBalancesAsync(CancellationToken token = default)
    {
        var timestamp = HelpFunctions.GetUnixTime();

        // Same request as GetUserBalancesAsync; only the shaping of the result differs.
        var requestBuilder = new RequestBuilder(KrakenApi.SpotGetUserBalances,
                HttpMethod.Post, credential: Credential, unixTime: timestamp)
            .AddQueryParameterFormatted("nonce", timestamp);
        
        await WaitWithSharedLimiterAsync();
        
        (HttpResponseMessage response, Error? error) sendResult = await SendWithLimiterAsync(
             () => ExecutePrivateHttpRequestAsync(requestBuilder.RequestUri, HttpMethod.Post, requestBuilder.HttpContent, headers: requestBuilder.Headers, token: token));
        
        if (sendResult.error != null)
            return (null, sendResult.error);

        var response = sendResult.response;
        var balanceResponse = await response.Content.ReadFromJsonAsync<KrakenResponse<Dictionary<string, decimal>>>(cancellationToken: token).ConfigureAwait(false) ??
                              throw new ArgumentException("Balances response is empty.");

        if (balanceResponse.Error.Count > 0)
            return (null, new Error(-1, string.Join(" | ", balanceResponse.Error)));

        //kraken returns only asset with balance
        //so we need to get all assets and set balance to 0 for those that are not in the response
        var assets = SymbolStorage.Spot.Select(s => s.Value.FirstAsset)
            .Distinct()
            .Select(asset => new Balance()
            {
                Currency = asset,
                Available = balanceResponse.Result?.GetValueOrDefault(asset, 0) ?? 0,
                Frozen = 0, //there is no info about frozen balance in this response
                ExchangeType = ExchangeType.Kraken,
                TradingType = TradingType.Unified
            })
            .ToArray();

        // Assets come only from the first assets of SymbolStorage.Spot, de-duplicated, so a
        // currency that is never a first asset gets no entry. A stored asset missing from the
        // reply gets Available 0, and so does every asset when Result is null.
        return (assets, null);
    }
}
