/*
 * Collects the Aster hosts, REST paths, socket stream fragments and UTF-8 byte markers used across
 * the exchange code. Each host string is built through Endpoint, so it passes through
 * ExchangeEndpoint.Wrap together with EndpointOverride. The REST paths are relative and get joined
 * to a host elsewhere, for instance by AsterBaseRestService.SendAsync. The byte arrays are built
 * once, when the type is initialized, so comparisons against raw message bytes need no per-message
 * encoding.
 */
using System;
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.Aster;

internal static class AsterConsts
{
    /// <summary>
    /// TRADEAPP_ASTER_ENDPOINT (a base URL such as http://127.0.0.1:5099) points every REST and
    /// websocket host below (and the agent approval's) at that one server, as BinanceConsts does for Binance.
    /// </summary>
    private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_ASTER_ENDPOINT");

    // REST URLs
    internal static readonly string DefaultFuturesRESTUrl = Endpoint("https://fapi.asterdex.com");
    /// <summary>
    /// AsterBaseRestService.Type picks this host for the default SymbolType and the futures host
    /// for any other value.
    /// </summary>
    internal static readonly string DefaultSpotRESTUrl = Endpoint("https://sapi.asterdex.com");
    internal const string GetFuturesOpenInterestUri = "/fapi/v1/openInterest";

    // Socket URLs
    internal static readonly string DefaultFuturesSocketUrl = Endpoint("wss://fstream.asterdex.com");
    /// <summary>
    /// Socket hosts pass through the same override as the REST hosts, so a single endpoint setting
    /// moves both.
    /// </summary>
    internal static readonly string DefaultSpotSocketUrl = Endpoint("wss://sstream.asterdex.com");

    /// <summary>
    /// These are paths, not full URLs, even where a name ends in Url: SendAsync prefixes them with
    /// BaseUrl, so each one begins with a slash.
    /// </summary>
    internal const string GetFuturesServerTimeUrl = "/fapi/v3/time";
    internal const string GetSpotServerTimeUrl = "/api/v3/time";
    internal const string GetFutuersSymbolInfoUrl = "/fapi/v3/exchangeInfo";
    internal const string GetSpotSymbolInfoUrl = "/api/v3/exchangeInfo";
    internal const string GetFuturesOrderbookSnapshot = "/fapi/v3/depth";
    internal const string GetSpotOrderbookSnapshot = "/api/v3/depth";
    internal const string GetFuturesKlines = "/fapi/v3/klines";
    internal const string GetSpotKlines = "/api/v3/klines";
    internal const string GetFuturesAggTrades = "/fapi/v3/aggTrades";
    internal const string GetSpotAggTrades = "/api/v3/aggTrades";
    internal const string GetAdlQuantileUri = "/fapi/v3/adlQuantile";

    /// <summary>
    /// Stream-name fragments; the four used by the byte arrays further down also exist in UTF-8
    /// form there.
    /// </summary>
    internal const string TickerUrl = "@ticker";
    internal const string TradeUrl = "@aggTrade";
    internal const string OrderBookUrl = "@depth@100ms";
    internal const string FundingRateUrl = "@markPrice";
    internal const string AggMarkPriceUrl = "!markPrice@arr@1s";
    internal const string AggTickersUrl = "!ticker@arr";

    internal const string SubscribeRequest = "SUBSCRIBE";
    internal const string UnSubscribeRequest = "UNSUBSCRIBE";
    /// <summary>
    /// Futures and spot each have their own listen-key path, matching the separate hosts above.
    /// </summary>
    internal const string FuturesListenKeyUri = "/fapi/v3/listenKey";
    internal const string GetFuturesAccountUrl = "/fapi/v3/account";
    internal const string GetFuturesOpenOrdersUrl = "/fapi/v3/openOrders";
    internal const string GetFuturesOpenAlgoOrdersUrl = "/fapi/v3/openAlgoOrders";
    internal const string GetFuturesUserTradesUrl = "/fapi/v3/userTrades";
    internal const string ProcessFuturesOpenOrdersUrl = "/fapi/v3/allOpenOrders";
    internal const string ProcessFuturesOpenAlgoOrdersUrl = "/fapi/v3/algoOpenOrders";
    internal const string ProcessFuturesOrderUrl = "/fapi/v3/order";
    internal const string ProcessFuturesAlgoOrderUrl = "/fapi/v3/algoOrder";
    internal const string PingFuturesUri = "/fapi/v3/ping";
    internal const string BatchFuturesOrdersUri = "/fapi/v3/batchOrders";
    internal const string SetLeverageUri = "/fapi/v3/leverage";
    internal const string GetLeverageBracketsUri = "/fapi/v3/leverageBracket";

    internal const string PingSpotUri = "/api/v3/ping";
    internal const string GetSpotAccountUrl = "/api/v3/account";
    internal const string GetSpotOpenOrdersUrl = "/api/v3/openOrders";
    internal const string GetSpotUserTradesUrl = "/api/v3/userTrades";
    internal const string GetSpotAccountStatusUrl = "/sapi/v1/account/status";
    internal const string ProcessSpotOrderUrl = "/api/v3/order";
    internal const string CancelReplaceSpotOrderUrl = "/api/v3/order/cancelReplace";
    internal const string ProcessSpotOpenOrdersUrl = "/api/v3/openOrders";
    internal const string SpotListenKeyUri = "/api/v3/listenKey";
    internal const string CancelSpotOpenOrdersUrl = "/api/v3/allOpenOrders";

    internal const string PingMethod = "GET_PROPERTY";

    /// <summary>
    /// Each key marker ends with the opening quote of its value, so the match position plus the
    /// marker length points at the first byte of the value, e.g. the event name after EventKey.
    /// </summary>
    internal static readonly byte[] StreamKey = "\"stream\":\""u8.ToArray();
    internal static readonly byte[] EventKey = "\"e\":\""u8.ToArray();
    /// <summary>
    /// Holds only a prefix ending at 'nul', so it matches the start of a reply whose result is null
    /// without comparing the rest.
    /// </summary>
    internal static readonly byte[] SubscriptionMessage = "{\"result\":nul"u8.ToArray();

    /// <summary>
    /// These are derived from the string constants above, so editing OrderBookUrl or the others
    /// updates the byte form as well and the two cannot drift apart.
    /// </summary>
    internal static readonly byte[] OrderBookUrlBytes = Encoding.UTF8.GetBytes(OrderBookUrl);
    internal static readonly byte[] TradeUrlBytes = Encoding.UTF8.GetBytes(TradeUrl);
    internal static readonly byte[] TickerUrlBytes = Encoding.UTF8.GetBytes(TickerUrl);
    internal static readonly byte[] FundingRateUrlBytes = Encoding.UTF8.GetBytes(FundingRateUrl);

    /// <summary>
    /// Event names stored as UTF-8 bytes so they can be compared with incoming bytes directly.
    /// </summary>
    internal static readonly byte[] AccountUpdateEventBytes = Encoding.UTF8.GetBytes("ACCOUNT_UPDATE");
    internal static readonly byte[] AccountConfigUpdateEventBytes = Encoding.UTF8.GetBytes("ACCOUNT_CONFIG_UPDATE");
    internal static readonly byte[] OrderTradeUpdateEventBytes = Encoding.UTF8.GetBytes("ORDER_TRADE_UPDATE");
    internal static readonly byte[] AlgoUpdateEventBytes = Encoding.UTF8.GetBytes("ALGO_UPDATE");
    /// <summary>
    /// Byte comparison is case-sensitive, so the expired event is kept in two casings to match
    /// either spelling.
    /// </summary>
    internal static readonly byte[] ListenKeyExpiredEventBytes = Encoding.UTF8.GetBytes("listenKeyExpired");
    internal static readonly byte[] LISTENKEYEXPIREDEventBytes = Encoding.UTF8.GetBytes("LISTENKEYEXPIRED");
    internal static readonly byte[] ConditionalOrderTriggerEventBytes = Encoding.UTF8.GetBytes("CONDITIONAL_ORDER_TRIGGER_REJECT");
    internal static readonly byte[] OutboundAccountPositionEventBytes = Encoding.UTF8.GetBytes("outboundAccountPosition");
    internal static readonly byte[] ExecutionReportEventBytes = Encoding.UTF8.GetBytes("executionReport");
    internal static readonly byte[] BalanceUpdateEventBytes = Encoding.UTF8.GetBytes("balanceUpdate");

    internal static readonly int[] ReduceCodes = [-4164, -4139, -4063];

    internal static readonly string[] PingParams = ["combined"];

    /// <summary>
    /// Static field initializers run in declaration order, so EndpointOverride is already set when
    /// the host fields above call this; declaring it below them would pass null instead.
    /// </summary>
    internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);
}
