/*
 * Gathers Gate.io connection settings in one static class: six host URLs (Gate.io's own REST and
 * websocket hosts plus the Braroro ones), REST paths, websocket channel and request names, and
 * UTF-8 byte markers for reading raw socket frames. Every host URL goes through Endpoint, so one
 * TRADEAPP_GATEIO_ENDPOINT value redirects all of them at once. The override is resolved once,
 * when the class is first used. Spot paths are fixed strings, while futures paths are
 * CompositeFormat templates whose placeholders the caller fills. Each channel name also has a byte
 * copy made from the same constant, so the text and byte forms stay in step.
 */
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.GateIo;

internal static class GateIoConsts
{
    /// <summary>
    /// TRADEAPP_GATEIO_ENDPOINT (a base URL such as http://127.0.0.1:5100) points every REST and
    /// websocket host of Gate.io at that one server, as BinanceConsts does for Binance.
    /// </summary>
    private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_GATEIO_ENDPOINT");

    /// <summary>
    /// C# runs static field initializers in textual order, so EndpointOverride must stay declared
    /// above every field that calls Endpoint; moved below them, it would still be null when these
    /// URLs are built and the override would be ignored.
    /// </summary>
    internal static readonly string DefaultBaseRESTUrl = Endpoint("https://api.gateio.ws");

    internal static readonly string SocketSpotUrl = Endpoint("wss://api.gateio.ws/ws/v4/");

    internal static readonly string SocketFuturesUrl = Endpoint("wss://fx-ws.gateio.ws/v4/ws/");

    /// <summary>
    /// The Braroro hosts go through the same Endpoint wrapper, so the override redirects them
    /// exactly as it does the Gate.io hosts.
    /// </summary>
    internal static readonly string DefaultBraroroRESTUrl = Endpoint("https://quotes-relay.example");

    internal static readonly string SocketBraroroSpotUrl = Endpoint("wss://ws-quotes-relay.example/ws/v4/");

    internal static readonly string SocketBraroroFuturesUrl = Endpoint("wss://ws-quotes-relay.example/v4/ws/");

    /// <summary>Keeps the path and swaps scheme and authority for the override's (ws/wss for socket URLs).</summary>
    internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);

    /// <summary>
    /// REST paths never pass through Endpoint, so the override rewrites only the hosts and leaves
    /// every path as written.
    /// </summary>
    internal const string GetSpotExchangeInformationUri = "/api/v4/spot/currency_pairs";

    internal const string GetSpotKlinesUri = "/api/v4/spot/candlesticks";

    internal const string GetSpotTradesUri = "/api/v4/spot/trades";

    internal const string InvalidCurrencyPairException = "INVALID_CURRENCY_PAIR";

    /// <summary>
    /// The byte fields further down are built from these constants with UTF-8, so renaming a
    /// channel here changes its byte form too.
    /// </summary>
    internal const string TickerChannelName = "tickers";

    internal const string TradeChannelName = "trades";

    internal const string FuturesUserTradesChannelName = "futures.usertrades";

    internal const string FuturesOrdersChannelName = "futures.orders";

    internal const string FuturesBalancesChannelName = "futures.balances";

    internal const string FuturesAutoOrdersChannelName = "futures.autoorders";

    internal const string FuturesPositionsChannelName = "futures.positions";

    internal const string SpotUserTradesChannelName = "spot.usertrades";

    internal const string SpotOrdersChannelName = "spot.orders";

    internal const string SpotBalancesChannelName = "spot.balances";

    internal const string SpotPriceOrdersChannelName = "spot.priceorders";

    internal const string OrderBookChannelName = "obu";

    internal static readonly string[] SubscriptionPayload = ["!all"];

    internal static readonly string GetServerTimeUri = "/api/v4/spot/time";

    /// <summary>
    /// Each template is parsed once when the class initializes; string.Format with a
    /// CompositeFormat throws FormatException if given fewer arguments than the template has
    /// placeholders.
    /// </summary>
    internal static readonly CompositeFormat GetFuturesAccountUrl = CompositeFormat.Parse("/api/v4/futures/{0}/accounts");

    internal static readonly CompositeFormat GetFuturesUserTradesUrl = CompositeFormat.Parse("/api/v4/futures/{0}/my_trades");

    internal static readonly CompositeFormat GetFuturesUserPositions = CompositeFormat.Parse("/api/v4/futures/{0}/positions");

    internal static readonly CompositeFormat ProcessFuturesOrderUrl = CompositeFormat.Parse("/api/v4/futures/{0}/orders");

    internal static readonly CompositeFormat ProcessFuturesTriggerOrdersUrl = CompositeFormat.Parse("/api/v4/futures/{0}/price_orders");

    internal static readonly CompositeFormat CancelFuturesOrdersUri = CompositeFormat.Parse("/api/v4/futures/{0}/batch_cancel_orders");

    /// <summary>
    /// This template has two placeholders, filled in argument order: the first argument replaces
    /// {0} and the second replaces {1}.
    /// </summary>
    internal static readonly CompositeFormat SetPositionLeverageUri = CompositeFormat.Parse("/api/v4/futures/{0}/positions/{1}/leverage");

    internal static readonly CompositeFormat GetRiskTiers = CompositeFormat.Parse("/api/v4/futures/{0}/risk_limit_tiers");

    internal static readonly CompositeFormat GetFeeRates = CompositeFormat.Parse("/api/v4/futures/{0}/fee");

    /// <summary>
    /// EventSubscribeValue holds "subscribe" as its own separate literal rather than being built
    /// from this constant, so a change here must be made there too.
    /// </summary>
    internal const string SubscribeRequest = "subscribe";

    internal const string UnSubscribeRequest = "unsubscribe";

    internal const string FuturesPingMessage = "futures.ping";

    internal const string SpotPingMessage = "spot.ping";

    internal const string GetSpotAccountUrl = "/api/v4/spot/accounts";

    internal const string GetSpotOpenOrdersUrl = "/api/v4/spot/open_orders";

    internal const string GetSpotUserTradesUrl = "/api/v4/spot/my_trades";

    internal const string ProcessSpotOrderUrl = "/api/v4/spot/orders";

    internal const string ProcessSpotTriggerOrdersUrl = "/api/v4/spot/price_orders";

    internal const string AmendSpotOrdersUri = "/api/v4/spot/amend_batch_orders";

    internal const string CancelSpotOrdersUri = "/api/v4/spot/cancel_batch_orders";

    /// <summary>
    /// A u8 literal is a ReadOnlySpan, which cannot be stored in a static field, so ToArray copies
    /// it into an array. The key ends with the opening quote of its value, so the bytes right after
    /// a match are the channel name itself.
    /// </summary>
    internal static readonly byte[] ChannelKey = "\"channel\":\""u8.ToArray();

    /// <summary>
    /// The pong values are bare, without quotes, which is the form that follows ChannelKey's
    /// trailing quote.
    /// </summary>
    internal static readonly byte[] ChannelFuturesPongValue = "futures.pong"u8.ToArray();

    internal static readonly byte[] ChannelSpotPongValue = "spot.pong"u8.ToArray();

    /// <summary>
    /// For these ASCII names, Encoding.UTF8.GetBytes gives the same bytes as a u8 literal would,
    /// and building them from the string constants keeps the two in sync.
    /// </summary>
    internal static readonly byte[] TickerChannelNameBytes = Encoding.UTF8.GetBytes(TickerChannelName);

    internal static readonly byte[] TradeChannelNameBytes = Encoding.UTF8.GetBytes(TradeChannelName);

    internal static readonly byte[] OrderBookChannelNameBytes = Encoding.UTF8.GetBytes(OrderBookChannelName);

    /// <summary>
    /// EventKey has the same shape as ChannelKey, ending at the opening quote of the event value.
    /// </summary>
    internal static readonly byte[] EventKey = "\"event\":\""u8.ToArray();

    internal static readonly byte[] EventSubscribeValue = "subscribe"u8.ToArray();

    internal static readonly byte[] UpdateEventBytes = Encoding.UTF8.GetBytes("update");

    internal static readonly byte[] FuturesUserTradesChannelNameBytes = Encoding.UTF8.GetBytes(FuturesUserTradesChannelName);

    internal static readonly byte[] FuturesOrdersChannelNameBytes = Encoding.UTF8.GetBytes(FuturesOrdersChannelName);

    internal static readonly byte[] FuturesBalancesChannelNameBytes = Encoding.UTF8.GetBytes(FuturesBalancesChannelName);

    internal static readonly byte[] FuturesAutoOrdersChannelNameBytes = Encoding.UTF8.GetBytes(FuturesAutoOrdersChannelName);

    internal static readonly byte[] FuturesPositionsChannelNameBytes = Encoding.UTF8.GetBytes(FuturesPositionsChannelName);

    internal static readonly byte[] SpotUserTradesChannelNameBytes = Encoding.UTF8.GetBytes(SpotUserTradesChannelName);

    internal static readonly byte[] SpotOrdersChannelNameBytes = Encoding.UTF8.GetBytes(SpotOrdersChannelName);

    internal static readonly byte[] SpotBalancesChannelNameBytes = Encoding.UTF8.GetBytes(SpotBalancesChannelName);

    internal static readonly byte[] SpotPriceOrdersChannelNameBytes = Encoding.UTF8.GetBytes(SpotPriceOrdersChannelName);

    internal static readonly CompositeFormat GetFuturesTradesUri = CompositeFormat.Parse("/api/v4/futures/{0}/trades");

    internal static readonly CompositeFormat GetFuturesKlinesUri = CompositeFormat.Parse("/api/v4/futures/{0}/candlesticks");

    internal static readonly CompositeFormat GetFuturesExchangeInformationUri = CompositeFormat.Parse("/api/v4/futures/{0}/contracts");
}
