/*
 * Holds the OKX REST paths, paging and timing numbers, websocket channel and request names, and
 * the byte patterns used when scanning raw socket messages. Hosts come in a global set and an EEA
 * set. Every host passes through Endpoint, and so through EndpointOverride, while the class
 * initialises. The Get*Url methods then pick one host per zone, so callers never choose between
 * the two sets directly.
 */
using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX
{
    internal static class OKXConsts
    {
        /// <summary>
        /// TRADEAPP_OKX_ENDPOINT (a base URL such as http://127.0.0.1:5092) points every REST and
        /// websocket host below (both zones) at that one server, as BinanceConsts does for Binance.
        /// </summary>
        private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_OKX_ENDPOINT");

        /// <summary>
        /// Paths carry no host, so the same string serves the global and EEA zones alike.
        /// </summary>
        internal const string GetAccountUrl = "/api/v5/account/balance";

        internal const string GetPositionsUrl = "/api/v5/account/positions";
        
        internal const string GetOpenOrdersUrl = "/api/v5/trade/orders-pending";

        internal const string GetOpenAlgoOrdersUrl = "/api/v5/trade/orders-algo-pending";

        internal const string GetAccountConfigurationUrl = "/api/v5/account/config";

        internal const string PlaceOrderUrl = "/api/v5/trade/order";

        internal const string PlaceAlgoOrderUrl = "/api/v5/trade/order-algo";

        internal const string ClosePositionUrl = "/api/v5/trade/close-position";
        
        internal const string CancelOrderUrl = "/api/v5/trade/cancel-order";

        internal const string CancelAlgoOrderUrl = "/api/v5/trade/cancel-algos";

        internal const string CancelOrdersUrl = "/api/v5/trade/cancel-batch-orders";

        internal const string AmendOrdersUri = "/api/v5/trade/amend-batch-orders";

        internal const string GetUserTradesUrl = "/api/v5/trade/fills-history";

        internal const string SetLeverageUrl = "/api/v5/account/set-leverage";

        internal const string GetLeveragesUrl = "/api/v5/account/leverage-info";

        internal const string GetFeeRateUrl = "/api/v5/account/trade-fee";

        internal const string ExchangeInformationUri = "/api/v5/public/instruments";

        internal const string KlinesLatestUri = "/api/v5/market/candles";

        internal const string KlinesHistoryUri = "/api/v5/market/history-candles";

        internal const string TradesUri = "/api/v5/market/trades";

        internal const string GetServerTimeUri = "/api/v5/public/time";

        internal const string OrderBookFullUri = "/api/v5/market/books-full";

        internal const int KlinesLatestDelay = 50;

        internal const int KlinesHistoryDelay = 100;

        internal const int CoutKlinesLatest = 1400;

        internal const int KlinesLatestLimit = 300;

        internal const int KlinesHistoryLimit = 100;

        /// <summary>
        /// One second, expressed in milliseconds as the name states.
        /// </summary>
        internal const int RestOrderbookPollingIntervalMs = 1000;

        // Global
        internal static readonly string GlobalRestUrl = Endpoint("https://www.okx.com");
        /// <summary>
        /// Static initializers run in textual order, so EndpointOverride, declared above, is
        /// already assigned when Endpoint runs for GlobalRestUrl and these socket hosts. Moving it
        /// below them would hand Endpoint a null override.
        /// </summary>
        internal static readonly string GlobalPublicSocketUrl = Endpoint("wss://ws.okx.com:443/ws/v5/public");
        internal static readonly string GlobalUserSocketUrl = Endpoint("wss://ws.okx.com:443/ws/v5/private");
        internal static readonly string GlobalBusinessSocketUrl = Endpoint("wss://ws.okx.com:443/ws/v5/business");

        // Eu 
        internal static readonly string EuRestUrl = Endpoint("https://eea.okx.com");
        /// <summary>
        /// Same public, private and business socket paths as the global set, on the EEA hosts. Only
        /// the EEA branch of the Get*Url methods reaches these fields.
        /// </summary>
        internal static readonly string EuPublicSocketUrl = Endpoint("wss://wseea.okx.com:443/ws/v5/public");
        internal static readonly string EaUserSocketUrl = Endpoint("wss://wseea.okx.com:443/ws/v5/private");
        internal static readonly string EaBusinessSocketUrl = Endpoint("wss://wseea.okx.com:443/ws/v5/business");

        // Channels
        internal const string TickerChannel = "tickers";

        /// <summary>
        /// The channel names are kept as strings and, further down, as UTF-8 bytes built from these
        /// same constants, so the two forms cannot drift apart.
        /// </summary>
        internal const string TradeChannel = "trades";

        internal const string OrderBookChannel = "books";

        internal const string FundingRateChannel = "funding-rate";

        internal const string MarkPriceChannel = "mark-price";

        internal const string AccountChannel = "account";

        internal const string PositionsChannel = "positions";

        internal const string OrdersChannel = "orders";

        internal const string AlgoOrdersChannel = "orders-algo";
        
        // Requests
        internal const string SubscribeRequest = "subscribe";

        /// <summary>
        /// Paired with SubscribeRequest as the two values a subscription message can carry.
        /// </summary>
        internal const string UnSubscribeRequest = "unsubscribe";

        // Message constants
        internal static readonly byte[] PongMessage = Encoding.UTF8.GetBytes("pong");

        /// <summary>
        /// The key pattern ends with the opening quote of its value, so the bytes right after a
        /// match are the channel name itself, ready to compare against one of the *ChannelBytes
        /// arrays.
        /// </summary>
        internal static readonly byte[] ChannelKey = "\"channel\":\""u8.ToArray();

        internal static readonly byte[] TickerChannelBytes = Encoding.UTF8.GetBytes(TickerChannel);

        internal static readonly byte[] TradeChannelBytes = Encoding.UTF8.GetBytes(TradeChannel);

        internal static readonly byte[] OrderBookChannelBytes = Encoding.UTF8.GetBytes(OrderBookChannel);

        internal static readonly byte[] FundingRateChannelBytes = Encoding.UTF8.GetBytes(FundingRateChannel);

        internal static readonly byte[] MarkPriceChannelBytes = Encoding.UTF8.GetBytes(MarkPriceChannel);

        internal static readonly byte[] AccountChannelBytes = Encoding.UTF8.GetBytes(AccountChannel);

        internal static readonly byte[] PositionsChannelBytes = Encoding.UTF8.GetBytes(PositionsChannel);

        internal static readonly byte[] OrdersChannelBytes = Encoding.UTF8.GetBytes(OrdersChannel);

        internal static readonly byte[] AlgoOrdersChannelBytes = Encoding.UTF8.GetBytes(AlgoOrdersChannel);

        /// <summary>
        /// Built like ChannelKey, so a match is followed directly by the event name to test against
        /// the event byte arrays below.
        /// </summary>
        internal static readonly byte[] EventKey = "\"event\":\""u8.ToArray();

        internal static readonly byte[] ErrorEventBytes = "error"u8.ToArray();

        internal static readonly byte[] LoginEventBytes = "login"u8.ToArray();

        internal static readonly byte[] SubscribeEventBytes = "subscribe"u8.ToArray();

        /// <summary>
        /// Also ends at the value's opening quote, so the next bytes can be compared with
        /// SnapshotActionBytes.
        /// </summary>
        internal static readonly byte[] ActionKey = "\"action\":\""u8.ToArray();

        internal static readonly byte[] SnapshotActionBytes = "snapshot"u8.ToArray();

        /// <summary>
        /// Only EEA selects the EEA host; any other zone value falls to the global host. For
        /// example, the EEA zone gives EuRestUrl and every other zone gives GlobalRestUrl.
        /// </summary>
        internal static string GetRestUrl(OKXLocationZone locationZone) => locationZone == OKXLocationZone.EEA 
            ? EuRestUrl 
            : GlobalRestUrl;

        /// <summary>
        /// Same two-way choice as GetRestUrl, for the public socket host.
        /// </summary>
        internal static string GetPublicSocketUrl(OKXLocationZone locationZone) => locationZone == OKXLocationZone.EEA
            ? EuPublicSocketUrl
            : GlobalPublicSocketUrl;

        /// <summary>
        /// Same two-way choice, returning the private socket host of the chosen zone.
        /// </summary>
        internal static string GetUserSocketUrl(OKXLocationZone locationZone) => locationZone == OKXLocationZone.EEA
            ? EaUserSocketUrl
            : GlobalUserSocketUrl;

        /// <summary>
        /// Same two-way choice, returning the business socket host of the chosen zone.
        /// </summary>
        internal static string GetBusinessSocketUrl(OKXLocationZone locationZone) => locationZone == OKXLocationZone.EEA
            ? EaBusinessSocketUrl
            : GlobalBusinessSocketUrl;

        /// <summary>
        /// Every host field above is built through this method. EndpointOverride is read once per
        /// field at class initialisation, so the chosen hosts are fixed for the whole run.
        /// </summary>
        internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);
    }
}
