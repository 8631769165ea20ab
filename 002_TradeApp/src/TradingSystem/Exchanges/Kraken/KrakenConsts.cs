/*
 * Collects the Kraken constants shared by the exchange code: base URLs for spot and futures REST
 * and market-data websockets, relative REST paths, and UTF-8 byte copies of JSON key prefixes and
 * of channel, method and event names. The four base URLs are computed once at type initialization.
 * Each is passed through Endpoint, so a configured override server replaces the scheme and host
 * while the path stays.
 */
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.Kraken;

internal static class KrakenConsts
{
    /// <summary>
    /// TRADEAPP_KRAKEN_ENDPOINT (a base URL such as http://127.0.0.1:5105) points the REST and
    /// websocket hosts below at that one server, as BinanceConsts does for Binance.
    /// </summary>
    private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_KRAKEN_ENDPOINT");

    /// <summary>
    /// Static initializers run in textual order, so EndpointOverride above is already read when
    /// these four URLs are built. Moving these lines above it would call Endpoint before the
    /// override is set.
    /// </summary>
    internal static readonly string DefaultSpotRESTUrl = Endpoint("https://api.kraken.com/0");
    internal static readonly string DefaultFuturesRESTUrl = Endpoint("https://futures.kraken.com");
    internal static readonly string SpotsMarketDataStreamUrl = Endpoint("wss://ws.kraken.com/v2");
    internal static readonly string FuturesMarketDataStreamUrl = Endpoint("wss://futures.kraken.com/ws/v1");

    /// <summary>Keeps the path and swaps scheme and authority for the override's (ws/wss for socket URLs).</summary>
    internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);


    internal const string GetSpotServerTimeUrl = "/public/Time";
    internal const string GetFuturesServerTimeUrl = "/derivatives/api/v3/instruments/status";

    /// <summary>
    /// Parsed once so callers can fill its two placeholders with string.Format without re-parsing
    /// the pattern on each request.
    /// </summary>
    internal static readonly CompositeFormat GetFuturesKlinesUri =
        CompositeFormat.Parse("/api/charts/v1/trade/{0}/{1}");

    internal const string SpotTradesUri = "/public/Trades";
    internal const string SpotKlinesUri = "/public/OHLC";

    internal const string FuturesTradesUri = "/derivatives/api/v3/history";

    internal const string SpotExchangeInformationUri = "/public/AssetPairs";

    internal const string FuturesExchangeInformationUri = "/derivatives/api/v3/instruments";

    /// <summary>
    /// Each key pattern ends with the opening quote of its value, so the position right after a
    /// match is the first byte of the value text.
    /// </summary>
    internal static readonly byte[] TypeKey = "\"type\":\""u8.ToArray();
    internal static readonly byte[] ChannelKey = "\"channel\":\""u8.ToArray();

    internal static readonly byte[] FeedKey = "\"feed\":\""u8.ToArray();
    internal static readonly byte[] MethodKey = "\"method\":\""u8.ToArray();

    internal static readonly byte[] EventKey = "\"event\":\""u8.ToArray();
    internal static readonly byte[] SnapshotActionBytes = "snapshot"u8.ToArray();

    internal const string SubscribeRequest = "subscribe";
    internal const string UnSubscribeRequest = "unsubscribe";

    internal const string SpotPingChannel = "ping";
    /// <summary>
    /// Derived from the string constant, so the byte form and the string always stay identical.
    /// </summary>
    internal static readonly byte[] SpotPingChannelNameBytes = Encoding.UTF8.GetBytes(SpotPingChannel);

    internal const string FuturesHeartbeatFeed = "heartbeat";
    internal const string TickerChannel = "ticker";
    internal static readonly byte[] TickerNameBytes = Encoding.UTF8.GetBytes(TickerChannel);

    internal const string TradeChannel = "trade";
    internal static readonly byte[] TradeNameBytes = Encoding.UTF8.GetBytes(TradeChannel);

    internal const string OrderbookChannel = "book";
    internal static readonly byte[] OrderbookNameBytes = Encoding.UTF8.GetBytes(OrderbookChannel);
    /// <summary>
    /// Unlike the other channel names, book_snapshot has no string constant and exists only as
    /// bytes.
    /// </summary>
    internal static readonly byte[] OrderbookSnapshotNameBytes = Encoding.UTF8.GetBytes("book_snapshot");

    internal static readonly byte[] HeartbeatChannelNameBytes = Encoding.UTF8.GetBytes("heartbeat");

    internal static readonly byte[] SubscribeMethodBytes = Encoding.UTF8.GetBytes(SubscribeRequest);
    internal static readonly byte[] UnsubscribeMethodBytes = Encoding.UTF8.GetBytes(UnSubscribeRequest);

    internal static readonly byte[] SubscribedEventBytes = Encoding.UTF8.GetBytes("subscribed");
    internal static readonly byte[] UnsubscribedEventBytes = Encoding.UTF8.GetBytes("unsubscribed");
}
