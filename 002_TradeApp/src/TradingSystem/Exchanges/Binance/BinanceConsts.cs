/*
 * Collects Binance REST paths, websocket addresses, stream-name suffixes, batch limits and error
 * codes, plus UTF-8 byte forms of JSON keys and event names for matching raw websocket payloads.
 * Every full host address goes through Endpoint, so one environment variable can redirect spot and
 * futures traffic to a single server. The REST paths carry no host.
 */
using System.Globalization;
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.Binance;

internal static class BinanceConsts
{
    /// <summary>
    /// TRADEAPP_BINANCE_ENDPOINT (a base URL such as http://127.0.0.1:5090) points the spot and
    /// futures REST and websocket addresses at that one server in place of the exchange's hosts.
    /// </summary>
    private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_BINANCE_ENDPOINT");
    internal const int SocketConfirmationTimeout = 20;
    /// <summary>
    /// ADL quantiles refresh on the exchange every 30 s; the scheduler rebuilds at that pace and
    /// looks for a requested rebuild every second in between.
    /// </summary>
    internal const int AdlRebuildIntervalMs = 30000;
    /// <summary>
    /// At 30000 ms per rebuild and 1000 ms per idle check, up to 30 checks for a requested rebuild
    /// happen between scheduled ones.
    /// </summary>
    internal const int SchedulerIdleMs = 1000;
    /// <summary>
    /// A 15 s request limit means a request that times out still ends well inside one 30 s rebuild
    /// interval.
    /// </summary>
    internal const int AdlRequestTimeoutSeconds = 15;
    /// <summary>
    /// This field sits below EndpointOverride because static field initializers run in text order;
    /// a field calling Endpoint placed above it would run before the override had been read.
    /// </summary>
    internal static readonly string SocketSpotUrl = Endpoint("wss://ws-api.binance.com:443/ws-api/v3");
    /// <summary>
    /// The stream, event and error keys end with the opening quote of their value, so a match
    /// leaves the position at the first character of the value. EventIdKey has no quote because the
    /// id is compared as bare digits.
    /// </summary>
    internal static readonly byte[] StreamKey = "\"stream\":\""u8.ToArray();
    internal static readonly byte[] EventKey = "\"e\":\""u8.ToArray();
    internal static readonly byte[] EventIdKey = "\"id\":"u8.ToArray();
    internal static readonly byte[] ErrorKey = "\"error\":\""u8.ToArray();
    internal const string TickerUrl = "@ticker";
    internal const string TradeUrl = "@aggTrade";
    /// <summary>
    /// These fields read consts declared further down; consts are compile-time values, so unlike
    /// the static readonly fields their position does not matter.
    /// </summary>
    internal static readonly byte[] OrderBookUrlBytes = Encoding.UTF8.GetBytes(OrderBookUrl);
    internal static readonly byte[] TradeUrlBytes = Encoding.UTF8.GetBytes(TradeUrl);
    internal static readonly byte[] ExperimentalOrderBookUrlBytes = Encoding.UTF8.GetBytes(ExperimentalFuturesOrderBookUrl);
    internal static readonly byte[] ExperimentalTradeUrlBytes = Encoding.UTF8.GetBytes(ExperimentalFuturesTradeUrl);
    internal static readonly byte[] TickerUrlBytes = Encoding.UTF8.GetBytes(TickerUrl);
    internal static readonly byte[] BookTickerUrlBytes = Encoding.UTF8.GetBytes(BookTickerUrl);
    internal static readonly byte[] FundingRateUrlBytes = Encoding.UTF8.GetBytes(FundingRateUrl);
    internal static readonly byte[] AccountUpdateEventBytes = Encoding.UTF8.GetBytes("ACCOUNT_UPDATE");
    internal static readonly byte[] AccountConfigUpdateEventBytes = Encoding.UTF8.GetBytes("ACCOUNT_CONFIG_UPDATE");
    internal static readonly byte[] OrderTradeUpdateEventBytes = Encoding.UTF8.GetBytes("ORDER_TRADE_UPDATE");
    internal static readonly byte[] AlgoUpdateEventBytes = Encoding.UTF8.GetBytes("ALGO_UPDATE");
    /// <summary>
    /// Both spellings of the expired-key event are kept because the byte comparison is
    /// case-sensitive.
    /// </summary>
    internal static readonly byte[] ListenKeyExpiredEventBytes = Encoding.UTF8.GetBytes("listenKeyExpired");
    internal static readonly byte[] LISTENKEYEXPIREDEventBytes = Encoding.UTF8.GetBytes("LISTENKEYEXPIRED");
    internal static readonly byte[] ConditionalOrderTriggerEventBytes = Encoding.UTF8.GetBytes("CONDITIONAL_ORDER_TRIGGER_REJECT");
    /// <summary>
    /// Becomes the single ASCII digit "2", and the next line "4". The invariant culture keeps the
    /// text the same under any current culture, so it can be compared with the bytes that follow
    /// EventIdKey.
    /// </summary>
    internal static readonly byte[] EventIdPingBytes = Encoding.UTF8.GetBytes(2.ToString(CultureInfo.InvariantCulture));
    internal static readonly byte[] EventIdSubscribeBytes = Encoding.UTF8.GetBytes(4.ToString(CultureInfo.InvariantCulture));
    internal static readonly byte[] OutboundAccountPositionEventBytes = Encoding.UTF8.GetBytes("outboundAccountPosition");
    internal static readonly byte[] ExecutionReportEventBytes = Encoding.UTF8.GetBytes("executionReport");
    internal static readonly byte[] BalanceUpdateEventBytes = Encoding.UTF8.GetBytes("balanceUpdate");
    /// <summary>
    /// Deliberately cut off after "nul", so it matches the start of a reply whose result is null
    /// whatever bytes come after.
    /// </summary>
    internal static readonly byte[] SubscriptionMessage = "{\"result\":nul"u8.ToArray();
    internal const string OrderBookUrl = "@depth@100ms";
    internal const string BookTickerUrl = "@bookTicker";
    /// <summary>
    /// Begins with "!" and is a complete stream name, unlike the other suffixes, which follow a
    /// symbol.
    /// </summary>
    internal const string AggTickersUrl = "!ticker@arr";
    internal const string FundingRateUrl = "@markPrice";
    internal const string ExperimentalFuturesTradeUrl = "@trade";
    /// <summary>
    /// Differs from OrderBookUrl only in the update interval in the depth stream name: 0ms here,
    /// 100ms there.
    /// </summary>
    internal const string ExperimentalFuturesOrderBookUrl = "@depth@0ms";

    internal static readonly string SocketFuturesUrl = Endpoint("wss://fstream.binance.com");

    internal const string GetFuturesExchangeInformationUri = "/fapi/v1/exchangeInfo";
    internal const string GetFuturesOrderBookUri = "/fapi/v1/depth";
    internal const string GetFuturesKlinesUri = "/fapi/v1/klines";
    internal const string GetFuturesTradesUri = "/fapi/v1/aggTrades";
    internal const string GetFuturesServerTimeUri = "/fapi/v1/time";
    internal const string GetFuturesOpenInterestUri = "/fapi/v1/openInterest";

    internal const string GetSpotExchangeInformationUri = "/api/v3/exchangeInfo";
    internal const string GetSpotOrderBookUri = "/api/v3/depth";
    internal const string GetSpotKlinesUri = "/api/v3/klines";
    internal const string GetSpotTradesUri = "/api/v3/aggTrades";
    internal const string GetSpotServerTimeUri = "/api/v3/time";
    internal const string GetAdlQuantileUri = "/fapi/v1/adlQuantile";

    internal const string SubscribeRequest = "SUBSCRIBE";

    internal const string UnSubscribeRequest = "UNSUBSCRIBE";

    internal static readonly string FuturesDefaultUserStreamUrl = Endpoint("wss://fstream.binance.com/private/ws/");

    internal const string ListenKeyUri = "/fapi/v1/listenKey";

    internal const string GetFuturesAccountUrl = "/fapi/v2/account";
    internal const string GetFuturesOpenOrdersUrl = "/fapi/v1/openOrders";
    internal const string GetFuturesOpenAlgoOrdersUrl = "/fapi/v1/openAlgoOrders";
    internal const string GetFuturesUserTradesUrl = "/fapi/v1/userTrades";
    internal const string ProcessFuturesOpenOrdersUrl = "/fapi/v1/allOpenOrders";
    internal const string ProcessFuturesOpenAlgoOrdersUrl = "/fapi/v1/algoOpenOrders";
    internal const string ProcessFuturesOrderUrl = "/fapi/v1/order";
    internal const string ProcessFuturesAlgoOrderUrl = "/fapi/v1/algoOrder";
    internal const string PingFuturesUri = "/fapi/v1/ping";
    internal const string BatchFuturesOrdersUri = "/fapi/v1/batchOrders";
    /// <summary>
    /// Upper bounds on the number of orders per batch request: 10 for cancels and 5 for
    /// modifications.
    /// </summary>
    internal const int MaxBatchCancelOrdersCount = 10;
    internal const int MaxBatchModifyOrdersCount = 5;

    internal const string GetAPIKeyRestrictions = "/sapi/v1/account/apiRestrictions";
    internal const string SetLeverageUri = "/fapi/v1/leverage";

    /// <summary>
    /// Each code appears with both signs, so a lookup matches whichever sign the error code arrives
    /// with.
    /// </summary>
    internal readonly static int[] ReduceCodes = [4087, 4105, 4106, 4107, 4140, 4189, 4400, 4401, -4087, -4105, -4106, -4107, -4140, -4189, -4400, -4401];
    internal const string GetLeverageBracketsUri = "/fapi/v1/leverageBracket";
    internal const string RefererFutures = "<FUTURES_REFERER_ID>";
    /// <summary>
    /// Together with PingFuturesMethod, the futures socket is pinged by querying its "combined"
    /// property.
    /// </summary>
    internal static readonly string[] PingParams = ["combined"];
    internal const string PingFuturesMethod = "GET_PROPERTY";

    internal const string PingSpotMethod = "session.subscriptions";
    /// <summary>
    /// The REST base URLs go through Endpoint the same way the websocket addresses do.
    /// </summary>
    internal static readonly string DefaultSpotBaseUrl = Endpoint("https://api.binance.com");
    internal static readonly string DefaultFuturesBaseUrl = Endpoint("https://fapi.binance.com");
    internal const string PingSpotUri = "/api/v3/ping";
    internal const string GetSpotAccountUrl = "/api/v3/account";
    internal const string GetSpotOpenOrdersUrl = "/api/v3/openOrders";
    internal const string GetSpotUserTradesUrl = "/api/v3/myTrades";
    internal const string GetSpotAccountStatusUrl = "/sapi/v1/account/status";
    internal const string ProcessSpotOrderUrl = "/api/v3/order";
    internal const string CancelReplaceSpotOrderUrl = "/api/v3/order/cancelReplace";
    internal const string ProcessSpotOpenOrdersUrl = "/api/v3/openOrders";
    internal const string RefererSpot = "<SPOT_REFERER_ID>";

    /// <summary>
    /// The address as it stands, or, with TRADEAPP_BINANCE_ENDPOINT set, the same path on that
    /// server (ws:// for a websocket on an http server).
    /// </summary>
    internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);
}
