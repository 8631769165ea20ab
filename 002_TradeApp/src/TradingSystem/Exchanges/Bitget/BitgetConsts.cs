/*
 * Holds the Bitget REST paths, WebSocket addresses, channel names and batch limits in one place.
 * The REST base URL and both socket URLs go through Endpoint, so the override replaces the host
 * for all three. The relative REST paths are plain constants that are not wrapped. The channel
 * names, JSON keys and values also get UTF-8 byte-array forms, built once at type initialization,
 * for comparison at byte level.
 */
using System.Text;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Exchanges.Bitget
{
    internal static class BitgetConsts
    {
        /// <summary>
        /// TRADEAPP_BITGET_ENDPOINT (a base URL such as http://127.0.0.1:5093) points the REST host and
        /// both sockets below at that one server, as BinanceConsts does for Binance.
        /// </summary>
        private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_BITGET_ENDPOINT");

        /// <summary>
        /// Static field initializers run in textual order, so EndpointOverride must stay declared
        /// above this field and the two socket URLs. If it were moved below them, Endpoint would
        /// receive null instead of the resolved override. The override is resolved once, so these
        /// readonly values don't follow later changes to the setting.
        /// </summary>
        internal static readonly string DefaultBaseRESTUrl = Endpoint("https://api.bitget.com");
        /// <summary>
        /// These relative paths are constants that don't pass through Endpoint, so the override
        /// changes only the host they are combined with.
        /// </summary>
        internal const string GetFuturesOpenPositionsUrl = "/api/v2/mix/position/all-position";
        internal const string GetFuturesAccountUrl = "/api/v2/mix/account/accounts";
        internal const string GetFuturesSingleAccountUrl = "/api/v2/mix/account/account";
        internal const string GetFuturesOpenOrdersUrl = "/api/v2/mix/order/orders-pending";
        internal const string GetFuturesOpenTriggerOrdersUrl = "/api/v2/mix/order/orders-plan-pending";
        internal const string ModifyFuturesOrderUrl = "/api/v2/mix/order/modify-order";
        internal const string ModifyFuturesTriggerOrderUrl = "/api/v2/mix/order/modify-plan-order";
        internal const string GetFuturesUserTradesUrl = "/api/v2/mix/order/fills";
        internal const string SetLeverageUrl = "/api/v2/mix/account/set-leverage";
        internal const string GetLeverageBracketsUri = "/api/v2/mix/market/query-position-lever";
        internal const string PlaceFuturesOrderUrl = "/api/v2/mix/order/place-order";
        internal const string CancelFuturesOrderUrl = "/api/v2/mix/order/cancel-order";
        /// <summary>
        /// CancelFuturesOrdersUrl and CancelAllFuturesOrdersUrl hold the same path, so editing one
        /// leaves the other unchanged.
        /// </summary>
        internal const string CancelFuturesOrdersUrl = "/api/v2/mix/order/batch-cancel-orders";
        internal const string CancelAllFuturesOrdersUrl = "/api/v2/mix/order/batch-cancel-orders";
        internal const string PlaceFuturesTriggerOrderUrl = "/api/v2/mix/order/place-plan-order";
        /// <summary>
        /// CancelAllFuturesTriggerOrdersUrl and CancelFuturesSltpOrderUrl use this same path too;
        /// the three are separate constants with identical values.
        /// </summary>
        internal const string CancelFuturesTriggerOrderUrl = "/api/v2/mix/order/cancel-plan-order";
        internal const string CancelAllFuturesTriggerOrdersUrl = "/api/v2/mix/order/cancel-plan-order";
        internal const string PlaceFuturesSltpOrderUrl = "/api/v2/mix/order/place-tpsl-order";
        internal const string CancelFuturesSltpOrderUrl = "/api/v2/mix/order/cancel-plan-order";

        internal const string GetSpotAccountUrl = "/api/v2/spot/account/assets";
        internal const string GetSpotOpenOrdersUrl = "/api/v2/spot/trade/unfilled-orders";
        internal const string GetSpotOpenTriggerOrdersUrl = "/api/v2/spot/trade/current-plan-order";
        internal const string ModifySpotOrdersUrl = "/api/v2/spot/trade/batch-cancel-replace-order";
        internal const string GetSpotUserTradesUrl = "/api/v2/spot/trade/fills";
        internal const string PlaceSpotOrderUrl = "/api/v2/spot/trade/place-order";
        internal const string CancelSpotOrderUrl = "/api/v2/spot/trade/cancel-order";
        internal const string CancelSpotOrdersUrl = "/api/v2/spot/trade/batch-cancel-order";
        internal const string CancelAllSpotOrdersUrl = "/api/v2/spot/trade/cancel-symbol-order";
        internal const string PlaceSpotTriggerOrderUrl = "/api/v2/spot/trade/place-plan-order";
        internal const string CancelSpotTriggerOrderUrl = "/api/v2/spot/trade/cancel-plan-order";
        internal const string CancelAllSpotTriggerOrdersUrl = "/api/v2/spot/trade/batch-cancel-plan-order";
        /// <summary>
        /// Same path as PlaceSpotOrderUrl, and CancelSpotSltpOrderUrl matches CancelSpotOrderUrl.
        /// </summary>
        internal const string PlaceSpotSltpOrderUrl = "/api/v2/spot/trade/place-order";
        internal const string CancelSpotSltpOrderUrl = "/api/v2/spot/trade/cancel-order";

        internal const string GetPositionAdlRankUrl = "/api/v2/mix/position/adlRank";

        internal static readonly string SocketPublicUrl = Endpoint("wss://ws.bitget.com/v2/ws/public");
        internal static readonly string SocketPrivateUrl = Endpoint("wss://ws.bitget.com/v2/ws/private");

        internal const string GetServerTimeUrl = "/api/v2/public/time";
        internal const string GetAccountInfoUrl = "/api/v2/spot/account/info";


        internal const int SocketConfirmationTimeout = 20;
        /// <summary>
        /// The ping is the bare text "ping", not JSON; PongMessage below is the matching bare
        /// "pong" as bytes.
        /// </summary>
        internal const string PingSocketMessage = "ping";

        /// <summary>
        /// Both batch limits are 50 orders. Nothing in this class enforces them, so the code that
        /// builds batch requests has to keep within them.
        /// </summary>
        internal const int MaxBatchCancellingOrdersCount = 50;
        internal const int MaxBatchModifyOrdersCount = 50;

        /// <summary>
        /// The byte arrays further down are built from these constants, so a rename here changes
        /// the byte form too.
        /// </summary>
        internal const string TickerChannelName = "ticker";
        internal const string TradeChannelName = "trade";
        internal const string OrderBookChannelName = "books";

        internal const string UserTradeChannelName = "fill";
        internal const string OrdersChannelName = "orders";
        internal const string AlgoOrdersChannelName = "orders-algo";
        internal const string AccountChannelName = "account";
        internal const string PositionsChannelName = "positions";


        /// <summary>
        /// SubscribeActionBytes below is a separate literal and isn't derived from
        /// SubscribeRequest, so changing this string leaves that array unchanged.
        /// </summary>
        internal const string SubscribeRequest = "subscribe";
        internal const string UnSubscribeRequest = "unsubscribe";


        /// <summary>
        /// Each key holds the leading quote, the name, the colon and the value's opening quote. The
        /// bytes right after a match therefore start at the value's first character: in
        /// "channel":"books", the match is followed by books.
        /// </summary>
        internal static readonly byte[] ChannelKey = Encoding.UTF8.GetBytes("\"channel\":\"");
        internal static readonly byte[] TickerChannelNameBytes = Encoding.UTF8.GetBytes(TickerChannelName);
        internal static readonly byte[] TradeChannelNameBytes = Encoding.UTF8.GetBytes(TradeChannelName);
        internal static readonly byte[] OrderBookChannelNameBytes = Encoding.UTF8.GetBytes(OrderBookChannelName);

        internal static readonly byte[] ActionKey = Encoding.UTF8.GetBytes("\"action\":\"");
        /// <summary>
        /// These are values that can follow ActionKey. PongMessage sits here but is a whole bare
        /// reply with no key.
        /// </summary>
        internal static readonly byte[] SubscribeActionBytes = Encoding.UTF8.GetBytes("subscribe");
        internal static readonly byte[] SnapshotActionBytes = Encoding.UTF8.GetBytes("snapshot");
        internal static readonly byte[] PongMessage = Encoding.UTF8.GetBytes("pong");

        internal static readonly byte[] EventKey = Encoding.UTF8.GetBytes("\"event\":\"");
        internal static readonly byte[] LoginEventBytes = Encoding.UTF8.GetBytes("login");
        internal static readonly byte[] ErrorEventBytes = Encoding.UTF8.GetBytes("error");

        /// <summary>
        /// Byte equality is case-sensitive, so SPOT and USDT-FUTURES must appear in exactly this
        /// upper-case form to match.
        /// </summary>
        internal static readonly byte[] InstrumentTypeKey = Encoding.UTF8.GetBytes("\"instType\":\"");
        internal static readonly byte[] SpotInstrumentTypeBytes = Encoding.UTF8.GetBytes("SPOT");
        internal static readonly byte[] FuturesInstrumentTypeBytes = Encoding.UTF8.GetBytes("USDT-FUTURES");

        internal static readonly byte[] UserTradeChannelNameBytes = Encoding.UTF8.GetBytes(UserTradeChannelName);
        internal static readonly byte[] OrdersChannelNameBytes = Encoding.UTF8.GetBytes(OrdersChannelName);
        internal static readonly byte[] AlgoOrdersChannelNameBytes = Encoding.UTF8.GetBytes(AlgoOrdersChannelName);
        internal static readonly byte[] AccountChannelNameBytes = Encoding.UTF8.GetBytes(AccountChannelName);
        internal static readonly byte[] PositionsChannelNameBytes = Encoding.UTF8.GetBytes(PositionsChannelName);

        /// <summary>
        /// Builds a new PeriodicSocketSubscriptionArgs on each call, carrying the ping text and the
        /// number 5, so callers never share one instance.
        /// </summary>
        internal static PeriodicSocketSubscriptionArgs GetPeriodicPingArgs() => new PeriodicSocketSubscriptionArgs(PingSocketMessage, 5);

        /// <summary>
        /// Any base URL can get the same override through this method. It reads EndpointOverride at
        /// call time, which for the static fields above happens during type initialization.
        /// </summary>
        internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);
    }
}
