/*
 * Holds the REST paths, websocket channel names and message keys used by the Kucoin exchange code.
 * Paths are relative and are joined to a base host. Base hosts and user-stream socket hosts go
 * through `Endpoint`, so one configured server can replace their scheme and authority. Many names
 * also have a precomputed UTF-8 byte form, so stream parsers can match raw incoming messages
 * without decoding them to strings.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.Kucoin;

internal static class KucoinConsts
{
    #region Common

    /// <summary>
    /// A relative path like the others; on its own it names no host.
    /// </summary>
    internal const string GetServerTimeUrl = "/api/v1/timestamp";

    /// <summary>
    /// TRADEAPP_KUCOIN_ENDPOINT (a base URL such as http://127.0.0.1:5095) points every REST and
    /// websocket host here at that one server, as BinanceConsts does for Binance; it stands
    /// before the hosts, which static initialisation reads in order.
    /// </summary>
    private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_KUCOIN_ENDPOINT");

    /// <summary>
    /// Computed once during type initialisation, so changing the environment variable afterwards
    /// does not change these hosts.
    /// </summary>
    internal static readonly string DefaultFuturesUrl = Endpoint("https://api-futures.kucoin.com");
    internal static readonly string DefaultSpotUrl = Endpoint("https://api.kucoin.com");

    /// <summary>Keeps the path and swaps scheme and authority for the override's (ws/wss for socket URLs).</summary>
    internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);

    #endregion

    #region REST

    internal const string GetApiPermission = "/api/v1/user/api-key";

    #region Requests

    internal const string GetFuturesAccount = "/api/v1/account-overview";
    internal const string GetSpotAccount = "/api/v1/accounts";

    /// <summary>
    /// The keys ignore case, so "Type" and "type" refer to the same entry. The instance is static,
    /// so it is shared by every caller that uses it.
    /// </summary>
    internal static readonly Dictionary<string, object> LoadAccountQuery = new(StringComparer.OrdinalIgnoreCase)
    {
        { "type", "trade" }
    };

    internal const string GetFuturesPositions = "/api/v1/positions";

    internal const string GetFuturesTrades = "/api/v1/fills";
    internal const string GetSpotTrades = "/api/v1/hf/fills";

    /// <summary>
    /// The same path string as `PlaceFuturesOrderUri`; the two constants are kept as separate
    /// names.
    /// </summary>
    internal const string GetFuturesOrders = "/api/v1/orders";

    internal const string GetSpotSymbolsWithOpenOrders = "/api/v1/hf/orders/active/symbols";
    internal const string GetSpotOrders = "/api/v1/hf/orders/active";

    internal const string GetFuturesStopOrders = "/api/v1/stopOrders";
    internal const string GetSpotStopOrders = "/api/v1/stop-order";
    
    internal const string ListenKeyUri = "/api/v1/bullet-private";
    internal const string PlaceFuturesOrderUri = "/api/v1/orders";
    internal const string PlaceSpotOrderUri = "/api/v1/hf/orders";
    internal const string PlaceSpotStopOrderUri = "/api/v1/stop-order";
    internal const string PlaceFuturesSltpOrderUri = "/api/v1/st-orders";
    
    /// <summary>
    /// The cancel paths end with a slash, unlike the place-order paths, so an order identifier can
    /// follow directly.
    /// </summary>
    internal const string CancelFuturesOrderUri = "/api/v1/orders/";
    internal const string CancelSpotOrderUri = "/api/v1/hf/orders/";
    internal const string CancelSpotStopOrderUri = "/api/v1/stop-order/";

    internal const string CancelAllFuturesOrdersUri = "/api/v3/orders";
    internal const string CancelAllSpotOrdersUri = "/api/v1/hf/orders/cancelAll";
    internal const string CancelAllFuturesStopOrdersUri = "/api/v1/stopOrders";
    internal const string CancelAllSpotStopOrdersUri = "/api/v1/stop-order/cancel";

    internal const string ModifySpotOrderUri = "/api/v1/hf/orders/alter";
    internal const string BatchCancelFuturesOrderUri = "/api/v1/orders/multi-cancel";

    internal const string GetCrossLeverageBracketsUri = "/api/v2/batchGetCrossOrderLimit";
    /// <summary>
    /// Ends with a slash so a contract identifier can follow it.
    /// </summary>
    internal const string GetIsolatedLeverageBracketsUri = "/api/v1/contracts/risk-limit/";

    internal const string SetCrossLeverageUrl = "/api/v2/changeCrossUserLeverage";
    internal const string GetCrossLeverageUri = "/api/v2/getCrossUserLeverage";

    internal const string GetFuturesFeeRateUri = "/api/v1/trade-fees";
    internal const string GetSpotFeeRateUri = "/api/v1/base-fee";

    internal const string SwitchMarginModeUri = "/api/v2/position/batchChangeMarginMode";

    #endregion

    #endregion

    #region Websocket

    /// <summary>
    /// The public counterpart of `ListenKeyUri`; its result is used for market-data sockets and not
    /// for the private user stream.
    /// </summary>
    internal const string PublicTokenUri = "/api/v1/bullet-public";

    internal const string GetSpotSymbolInfoUri = "/api/v2/symbols";

    internal const string GetSpotOrderBookUri = "/api/v1/market/orderbook/level2_100";
    internal const string GetSpotKlinesUri = "/api/v1/market/candles";
    internal const string GetSpotTradesUri = "/api/v1/market/histories";

    internal const string GetFuturesSymbolInfoUri = "/api/v1/contracts/active";
    internal const string GetFuturesOrderBookUri = "/api/v1/level2/snapshot";
    internal const string GetFuturesKlinesUri = "/api/v1/kline/query";
    internal const string GetFuturesTradesUri = "/api/v1/trade/history";

    /// <summary>
    /// Like the REST hosts, these pass through `Endpoint`, so an override keeps the path and takes
    /// a ws or wss scheme.
    /// </summary>
    internal static readonly string DefaultFuturesUserStreamUrl = Endpoint("wss://ws-api-futures.kucoin.com");
    internal static readonly string DefaultSpotUserStreamUrl = Endpoint("wss://ws-api-spot.kucoin.com");

    internal const string FuturesOrdersChannel = "/contractMarket/tradeOrders";
    internal const string SpotOrdersChannel = "/spotMarket/tradeOrdersV2";

    internal const string FuturesBalancesChannel = "/contractAccount/wallet";
    internal const string SpotBalancesChannel = "/account/balance";

    internal const string FuturesPositionsChannel = "/contract/positionAll";

    internal const string FuturesStopOrdersChannel = "/contractMarket/advancedOrders";
    internal const string SpotStopOrdersChannel = "/spotMarket/advancedOrders";
    
    /// <summary>
    /// Has the same text as `SpotOrderBookChannel`; separate names keep futures and spot settings
    /// independent.
    /// </summary>
    internal const string FuturesOrderBookChannel = "level2";
    /// <summary>
    /// Encoded once at type initialisation, so matching incoming frames costs no encoding per
    /// message.
    /// </summary>
    internal static readonly byte[] FuturesOrderBookChannelBytes = Encoding.UTF8.GetBytes(FuturesOrderBookChannel);

    internal const string FuturesTradeChannel = "execution";
    internal const string FuturesTradeSubject = "match";
    internal static readonly byte[] FuturesTradeSubjectBytes = Encoding.UTF8.GetBytes(FuturesTradeSubject);
    internal const string FuturesSymbolSnapshotChannel = "snapshot";
    internal static readonly byte[] FuturesSymbolSnapshotChannelBytes = Encoding.UTF8.GetBytes(FuturesSymbolSnapshotChannel);
    /// <summary>
    /// These "ResponsePrefix" values are compared against the start of an incoming name, not
    /// against the whole name.
    /// </summary>
    internal const string FuturesFundingChannelResponsePrefix = "funding.rate";
    internal static readonly byte[] FuturesFundingChannelResponsePrefixBytes = Encoding.UTF8.GetBytes(FuturesFundingChannelResponsePrefix);
    internal const string FuturesMarkIndexPriceChannelResponsePrefix = "mark.index.price";
    internal static readonly byte[] FuturesMarkIndexPriceChannelResponsePrefixBytes = Encoding.UTF8.GetBytes(FuturesMarkIndexPriceChannelResponsePrefix);
    internal const string FuturesFundingRateChannel = "/contract/instrument";
    
    internal const string SpotOrderBookChannel = "level2";
    internal const string SpotTradeChannel = "match";
    internal const string SpotSymbolSnapshotChannel = "snapshot";
    /// <summary>
    /// On the spot side only the subjects get byte forms, so incoming spot market messages are told
    /// apart by subject, not by channel name.
    /// </summary>
    internal const string SpotOrderBookSubject = "trade.l2update";
    internal static readonly byte[] SpotOrderBookSubjectBytes = Encoding.UTF8.GetBytes(SpotOrderBookSubject);
    internal const string SpotTradeSubject = "trade.l3match";
    internal static readonly byte[] SpotTradeSubjectBytes = Encoding.UTF8.GetBytes(SpotTradeSubject);
    internal const string SpotSymbolSnapshotSubject = "trade.snapshot";
    internal static readonly byte[] SpotSymbolSnapshotSubjectBytes = Encoding.UTF8.GetBytes(SpotSymbolSnapshotSubject);

    #endregion

    #region UserStream

    /// <summary>
    /// The prefix differs between futures ("/contractMarket") and spot ("/market").
    /// </summary>
    internal const string FuturesChannelPrefix = "/contractMarket";
    internal const string SpotChannelPrefix = "/market";

    /// <summary>
    /// These are the literal request type words placed in outgoing socket messages.
    /// </summary>
    internal const string SubscribeRequest = "subscribe";
    internal const string UnSubscribeRequest = "unsubscribe";
    internal const string PingMessage = "ping";

    /// <summary>
    /// The key includes the opening quote of its value. Searching for it in
    /// {"subject":"position.change"} therefore stops right at position.change. A space after the
    /// colon would stop the match.
    /// </summary>
    internal static readonly byte[] SubjectKey = "\"subject\":\""u8.ToArray();
    internal static readonly byte[] SubjectPositionValue = "position.change"u8.ToArray();
    /// <summary>
    /// Together with `TypePongValue`, this spots the reply to a `PingMessage`.
    /// </summary>
    internal static readonly byte[] TypeKey = "\"type\":\""u8.ToArray();
    internal static readonly byte[] TypePongValue = "pong"u8.ToArray();
    internal static readonly byte[] TopicKey = "\"topic\":\""u8.ToArray();

    /// <summary>
    /// These are the byte forms of the user-stream channels, for comparison with the topic value
    /// found after `TopicKey`.
    /// </summary>
    internal static readonly byte[] SpotOrdersChannelBytes = Encoding.UTF8.GetBytes(SpotOrdersChannel);
    internal static readonly byte[] SpotBalancesChannelBytes = Encoding.UTF8.GetBytes(SpotBalancesChannel);
    internal static readonly byte[] SpotStopOrdersChannelBytes = Encoding.UTF8.GetBytes(SpotStopOrdersChannel);

    internal static readonly byte[] FuturesOrdersChannelBytes = Encoding.UTF8.GetBytes(FuturesOrdersChannel);
    internal static readonly byte[] FuturesBalancesChannelBytes = Encoding.UTF8.GetBytes(FuturesBalancesChannel);
    internal static readonly byte[] FuturesPositionsChannelBytes = Encoding.UTF8.GetBytes(FuturesPositionsChannel);
    internal static readonly byte[] FuturesStopOrdersChannelBytes = Encoding.UTF8.GetBytes(FuturesStopOrdersChannel);

    #endregion
}
