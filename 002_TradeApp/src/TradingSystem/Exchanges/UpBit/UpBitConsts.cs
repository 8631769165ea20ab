using System.Text;
using TradeApp.Models.TradingSystem;


namespace TradeApp.TradingSystem.Exchanges.UpBit;

internal static class UpBitConsts
{
    /// <summary>
    /// TRADEAPP_UPBIT_ENDPOINT (a base URL such as http://127.0.0.1:5103) points the REST and
    /// websocket hosts below at that one server, as BinanceConsts does for Binance.
    /// </summary>
    private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_UPBIT_ENDPOINT");

    /// <summary>Keeps the path and swaps scheme and authority for the override's (ws/wss for socket URLs).</summary>
    internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);

    #region AppData
    internal static readonly string DefaultBaseRESTUrl = Endpoint("https://api.upbit.com");
    #endregion
    #region Socket

    internal static readonly string SocketPublicUrl = Endpoint("wss://api.upbit.com/websocket/v1");

    internal const string
        SymbolInfoURI = "/v1/market/all",
        KlinesSecondsURI = "/v1/candles/seconds",
        KlinesDaysURI = "/v1/candles/days",
        KlinesWeeksURI = "/v1/candles/weeks",
        KlinesMonthsURI = "/v1/candles/months",
        TradesURI = "/v1/trades/ticks",
        OrderBookURI = "/v1/orderbook",
        TickersURI = "/v1/ticker",
        PingSocketMessage = "PING";

    /// <summary>
    /// The interval is filled in with the format, e.g. 5 gives "/v1/candles/minutes/5".
    /// </summary>
    internal static readonly CompositeFormat KlinesMinutesURI =
        CompositeFormat.Parse("/v1/candles/minutes/{0}");

    internal static readonly byte[] PingResponse = "[{\"status\":\"UP\"}]"u8.ToArray();

    /// <summary>
    /// Key lookups ignore case. The single market is queried to read the server time.
    /// </summary>
    internal static readonly Dictionary<string, object> ServerTimeQuery = new(StringComparer.OrdinalIgnoreCase)
    {
        { "markets", "KRW-USDT"}
    };

    #endregion

    internal static PeriodicSocketSubscriptionArgs GetPeriodicPingArgs()
    {
       // Sends the ping text every 5 units of the periodic subscription.
       return new PeriodicSocketSubscriptionArgs(PingSocketMessage, 5);
    }
}
