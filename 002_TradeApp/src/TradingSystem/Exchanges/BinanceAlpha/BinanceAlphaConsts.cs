/*
 * Holds the Binance Alpha base URLs, stream suffixes and REST paths. Both base URLs pass through
 * Endpoint, so the optional server named by the environment variable below can replace them.
 */
using System;
using System.Text;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha;

internal static class BinanceAlphaConsts
{
    /// <summary>
    /// TRADEAPP_BINANCEALPHA_ENDPOINT (a base URL such as http://127.0.0.1:5100) points the REST host
    /// and the socket below at that one server, as BinanceConsts does for Binance.
    /// </summary>
    private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_BINANCEALPHA_ENDPOINT");

    /// <summary>
    /// This is the JSON text "stream":" up to and including the opening quote of its value, stored
    /// as UTF-8 bytes.
    /// </summary>
    internal static readonly byte[] StreamKey = "\"stream\":\""u8.ToArray();
    
    internal const string TickerUrl = "@ticker";
    internal const string TradeUrl = "@aggTrade";
    internal const string OrderBookUrl = "@fulldepth@100ms";
    internal const string BookTickerUrl = "@bookTicker";
    internal const string AggTickersUrl = "!ticker@arr";
    
    /// <summary>
    /// These are UTF-8 byte copies of four of the suffixes above; AggTickersUrl has no byte form.
    /// </summary>
    internal static readonly byte[] OrderBookUrlBytes = Encoding.UTF8.GetBytes(OrderBookUrl);
    internal static readonly byte[] TradeUrlBytes = Encoding.UTF8.GetBytes(TradeUrl);
    internal static readonly byte[] TickerUrlBytes = Encoding.UTF8.GetBytes(TickerUrl);
    internal static readonly byte[] BookTickerUrlBytes = Encoding.UTF8.GetBytes(BookTickerUrl);
    
    /// <summary>
    /// These initializers call Endpoint, which reads EndpointOverride. Static fields initialize in
    /// textual order, so the override field must stay declared above them, or it would still be
    /// null at this point.
    /// </summary>
    internal static readonly string SocketBaseUrl = Endpoint("wss://nbstream.binance.com/w3w/wsa/stream");
    internal static readonly string RestBaseUrl = Endpoint("https://www.binance.com");

    /// <summary>
    ///  Информация о Exchange.
    /// </summary>
    /// <remarks>
    /// https://developers.binance.com/docs/alpha/market-data/rest-api/all-tradable-tokens#response-example
    /// </remarks>
    internal const string ExchangeInformationUri = "/bapi/defi/v1/public/alpha-trade/get-exchange-info";

    internal const string ExchangeTokenListUri = "/bapi/defi/v1/public/wallet-direct/buw/wallet/cex/alpha/all/token/list";
    internal const string KlinesUri = "/bapi/defi/v1/public/alpha-trade/klines";
    internal const string TradesUri = "/bapi/defi/v1/public/alpha-trade/agg-trades";
    internal const string TickerRestUrl = "/bapi/defi/v1/public/alpha-trade/ticker";
    internal const string OrderBookUri = "/bapi/defi/v1/public/alpha-trade/fullDepth";
    
    internal const string SubscribeRequest = "SUBSCRIBE";
    /// <summary>
    /// This holds only a prefix, ending at "nul", of a reply whose result is null.
    /// </summary>
    internal static readonly byte[] SubscriptionMessage = "{\"result\":nul"u8.ToArray();
    
    internal const string UnSubscribeRequest = "UNSUBSCRIBE";

    /// <summary>
    /// Every base URL goes through this method, using the single override value read once at type
    /// initialization.
    /// </summary>
    internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);
}
