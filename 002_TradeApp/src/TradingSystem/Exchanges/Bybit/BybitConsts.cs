/*
 * Holds the Bybit REST and websocket hosts for each region, the REST paths appended to them, the
 * websocket topic names, and UTF-8 byte forms of those names for matching raw JSON. Every host
 * string passes through Endpoint, which wraps it with the server override read once at type
 * initialization. GetRestUrl and GetUserSocketUrl choose a host from a location zone. The public
 * spot and linear streams have a single host that is used for every zone. Static initializers run
 * in textual order, so EndpointOverride must stay declared above every field that calls Endpoint.
 */
using System.Net.WebSockets;
using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit
{
    internal static class BybitConsts
    {
        /// <summary>
        /// TRADEAPP_BYBIT_ENDPOINT (a base URL such as http://127.0.0.1:5091) points every REST and
        /// websocket host below (all regions) at that one server, as BinanceConsts does for Binance.
        /// </summary>
        private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_BYBIT_ENDPOINT");

        // Bybit differs base url by different public api...
        internal static readonly string GlobalRestUrl = Endpoint("https://api.bybit.com");
        /// <summary>
        /// Regional REST hosts; GetRestUrl is the only place here that picks between them.
        /// </summary>
        internal static readonly string NetherlandsRestUrl = Endpoint("https://api.bybit.nl");
        internal static readonly string AreRestUrl = Endpoint("https://api.bybit.ae");
        internal static readonly string TurkeyRestUrl = Endpoint("https://api.bybit-tr.com");
        internal static readonly string KazakhstanRestUrl = Endpoint("https://api.bybit.kz");
        internal static readonly string GeorgiaRestUrl = Endpoint("https://api.bybitgeorgia.ge");
        internal static readonly string IndonesiaRestUrl = Endpoint("https://api.bybit.id");
        internal static readonly string JapanRestUrl = Endpoint("https://api.manepa.jp");

        // Bybit differs user socket url by different public api...
        internal static readonly string GlobalUserSocketUrl = Endpoint("wss://stream.bybit.com/v5/private");
        /// <summary>
        /// Public market streams have a single host each; neither selector method picks between
        /// them by zone.
        /// </summary>
        internal static readonly string SpotSocketUrl = Endpoint("wss://stream.bybit.com/v5/public/spot");
        internal static readonly string FuturesSocketUrl = Endpoint("wss://stream.bybit.com/v5/public/linear");
        internal static readonly string TurkeyUserSocketUrl = Endpoint("wss://stream.bybit-tr.com/v5/private");
        internal static readonly string KazakhstanUserSocketUrl = Endpoint("wss://stream.bybit.kz/v5/private");
        internal static readonly string GeorgiaUserSocketUrl = Endpoint("wss://stream.bybitgeorgia.ge/v5/private");
        internal static readonly string IndonesiaUserSocketUrl = Endpoint("wss://stream.bybit.id/v5/private");

        // Common
        internal const string TickerUrl = "tickers.";
        /// <summary>
        /// Topic name prefixes, each ending in a dot. OrderBookBaseUrl is also a prefix of the
        /// three depth-specific names, so a prefix match on it alone cannot tell the depths apart.
        /// </summary>
        internal const string TradeUrl = "publicTrade.";
        internal const string OrderBookBaseUrl = "orderbook.";
        internal const string OrderBookFiftyUrl = "orderbook.50.";
        internal const string OrderBookTwoHanderdUrl = "orderbook.200.";
        internal const string OrderBookThousandUrl = "orderbook.1000.";
        /// <summary>
        /// REST paths relative to the base URL returned by GetRestUrl.
        /// </summary>
        internal const string GetServerTimeUri = "/v5/market/time";
        internal const string GetAPIKeyUrl = "/v5/user/query-api";
        internal const string GetAccountUrl = "/v5/account/wallet-balance";
        internal const string GetFeeRate = "/v5/account/fee-rate";
        internal const string GetAccountTypesUrl = "/v5/user/get-member-type";
        internal const string GetOpenOrdersUrl = "/v5/order/realtime";
        internal const string GetExecutionTradesUrl = "/v5/execution/list";
        internal const string GetPositionsUrl = "/v5/position/list";
        internal const string GetAccountStatusUrl = "/v5/account/info";
        internal const string PlaceOrderUrl = "/v5/order/create";
        internal const string PlaceStrategicOrderUrl = "/v5/position/trading-stop";
        internal const string CancelOrderUrl = "/v5/order/cancel";
        internal const string CancelOrdersUrl = "/v5/order/cancel-batch";
        internal const string CancelAllOrdersUrl = "/v5/order/cancel-all";
        internal const string AmendOrdersUri = "/v5/order/amend-batch";
        internal const string AmendOrderUri = "/v5/order/amend";
        internal const string SetLeverageUri = "/v5/position/set-leverage";
        internal const string GetLeverageBracketsUri = "/v5/market/risk-limit";

        /// <summary>
        /// Any zone not listed, including Global or an undefined enum value, falls back to
        /// GlobalRestUrl.
        /// </summary>
        internal static string GetRestUrl(BybitLocationZone locationZone) => locationZone switch
        {
            BybitLocationZone.Netherlands => NetherlandsRestUrl,
            BybitLocationZone.Are => AreRestUrl,
            BybitLocationZone.Turkey => TurkeyRestUrl,
            BybitLocationZone.Kazakhstan => KazakhstanRestUrl,
            BybitLocationZone.Georgia => GeorgiaRestUrl,
            BybitLocationZone.Indonesia => IndonesiaRestUrl,
            BybitLocationZone.Japan => JapanRestUrl,
            _ => GlobalRestUrl
        };

        /// <summary>
        /// Only four zones have their own private stream host. Netherlands, Are and Japan have
        /// regional REST hosts but still get GlobalUserSocketUrl here.
        /// </summary>
        internal static string GetUserSocketUrl(BybitLocationZone locationZone) => locationZone switch
        {
            BybitLocationZone.Turkey => TurkeyUserSocketUrl,
            BybitLocationZone.Kazakhstan => KazakhstanUserSocketUrl,
            BybitLocationZone.Georgia => GeorgiaUserSocketUrl,
            BybitLocationZone.Indonesia => IndonesiaUserSocketUrl,
            _ => GlobalUserSocketUrl
        };

        /// <summary>
        /// Private stream topic names, matched as whole values rather than prefixes.
        /// </summary>
        internal const string PositionTopic = "position";
        internal const string ExecutionTopic = "execution";
        internal const string OrderTopic = "order";
        internal const string WalletTopic = "wallet";

        /// <summary>
        /// TopicKey includes the opening quote of the value, so the bytes right after a match are
        /// the topic's own characters. OperationKey works the same way for the op field.
        /// </summary>
        internal static readonly byte[] TopicKey = @"""topic"":"""u8.ToArray();
        internal static readonly byte[] OperationKey = @"""op"":"""u8.ToArray();
        internal static readonly byte[] OperationPongValue = "pong"u8.ToArray();
        internal static readonly byte[] OperationAuthValue = "auth"u8.ToArray();
        internal static readonly byte[] OperationSubscribeValue = "subscribe"u8.ToArray();

        /// <summary>
        /// UTF-8 forms are computed once so incoming frames can be compared as bytes without
        /// decoding them to strings.
        /// </summary>
        internal static readonly byte[] TickerUrlBytes = Encoding.UTF8.GetBytes(TickerUrl);
        internal static readonly byte[] TradeUrlBytes = Encoding.UTF8.GetBytes(TradeUrl);
        internal static readonly byte[] OrderBookBaseUrlBytes = Encoding.UTF8.GetBytes(OrderBookBaseUrl);
        internal static readonly byte[] OrderBookFiftyUrlBytes = Encoding.UTF8.GetBytes(OrderBookFiftyUrl);
        internal static readonly byte[] OrderBookTwoHanderdUrlBytes = Encoding.UTF8.GetBytes(OrderBookTwoHanderdUrl);
        internal static readonly byte[] OrderBookThousandUrlBytes = Encoding.UTF8.GetBytes(OrderBookThousandUrl);

        internal static readonly byte[] PositionTopicBytes = Encoding.UTF8.GetBytes(PositionTopic);
        internal static readonly byte[] ExecutionTopicBytes = Encoding.UTF8.GetBytes(ExecutionTopic);
        internal static readonly byte[] OrderTopicBytes = Encoding.UTF8.GetBytes(OrderTopic);
        internal static readonly byte[] WalletTopicBytes = Encoding.UTF8.GetBytes(WalletTopic);

        internal static readonly string[] PermissionsMessageParameters = ["total", "readOnly"];

        /// <summary>
        /// Return codes grouped so that a single membership check covers all of them.
        /// </summary>
        internal static readonly int[] InvalidApiKeyCodes = [10003, 10007, 10004, 33004];

        /// <summary>
        /// Called from the static field initializers above, so it reads EndpointOverride as already
        /// set when that field is declared earlier.
        /// </summary>
        internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);
    }
}
