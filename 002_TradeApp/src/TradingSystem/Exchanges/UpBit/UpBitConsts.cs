using System.Text;
using TradeApp.Models.TradingSystem;


namespace TradeApp.TradingSystem.Exchanges.UpBit;

internal static class UpBitConsts
{
    internal const string
    #region AppData
        DefaultBaseRESTUrl = "https://api.upbit.com";
    #endregion
    #region Socket

    internal const string
        SocketPublicUrl = "wss://api.upbit.com/websocket/v1",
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
