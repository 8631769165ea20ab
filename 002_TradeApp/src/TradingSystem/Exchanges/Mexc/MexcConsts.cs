using System;
using System.Collections.Generic;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Spot;

namespace TradeApp.TradingSystem.Exchanges.Mexc;

/// <summary>
/// MEXC REST paths, websocket channels and the byte patterns used to match raw UTF-8 frames
/// without full parsing.
/// </summary>
internal static class MexcConsts
{
    /// <summary>
    /// TRADEAPP_MEXC_ENDPOINT (a base URL such as http://127.0.0.1:5094) points every REST and
    /// websocket host below at that one server, as BinanceConsts does for Binance.
    /// </summary>
    private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_MEXC_ENDPOINT");

    internal static readonly string ApiUrl = Endpoint("https://api.mexc.com");
    internal static readonly string WebUrl = Endpoint("https://www.mexc.com");
    internal static readonly string SpotSocketUrl = Endpoint("wss://wbs-api.mexc.com/ws");
    internal static readonly string FuturesUrl = Endpoint("https://contract.mexc.com");
    internal static readonly string FuturesSocketUrl = Endpoint("wss://contract.mexc.com/edge");

    /// <summary>Keeps the path and swaps scheme and authority for the override's (ws/wss for socket URLs).</summary>
    internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);

    #region Spot websocket

    /// <summary>
    /// Spot control replies are JSON ({"id":0,"code":0,"msg":"PONG"}); the value of msg names the
    /// confirmed channel or the pong.
    /// </summary>
    internal static readonly byte[] MessageKey = "\"msg\":\""u8.ToArray();
    internal static readonly byte[] PongMessageBytes = "PONG"u8.ToArray();
    internal static readonly byte[] AccountMessageBytes = "spot@private.account.v3.api.pb"u8.ToArray();
    internal static readonly byte[] DealsMessageBytes = "spot@private.deals.v3.api.pb"u8.ToArray();
    internal static readonly byte[] OrdersMessageBytes = "spot@private.orders.v3.api.pb"u8.ToArray();

    /// <summary>
    /// The spot stream closes a connection that sends nothing for a minute, so every socket pings
    /// every 20 seconds.
    /// </summary>
    internal static PeriodicSocketSubscriptionArgs GetPeriodicPingArgs() =>
        new(SpanJson.JsonSerializer.Generic.Utf16.Serialize(new MexcSpotSocketRequest("PING", new List<string>())), 20);

    #endregion

    #region Futures websocket

    /// <summary>
    /// Futures frames are JSON ({"channel":"push.deal","data":...}); replies to a subscription
    /// come on rs.sub.* channels and the pong on "pong".
    /// </summary>
    internal static readonly byte[] ChannelKey = "\"channel\":\""u8.ToArray();
    internal static readonly byte[] PongChannelBytes = "pong"u8.ToArray();
    internal static readonly byte[] SubscribeChannelBytes = "rs.sub."u8.ToArray();
    internal static readonly byte[] FuturesOrderBookChannelBytes = "push.depth"u8.ToArray();
    internal static readonly byte[] FuturesTradeChannelBytes = "push.deal"u8.ToArray();
    internal static readonly byte[] FuturesTickerChannelBytes = "push.ticker"u8.ToArray();
    internal static readonly byte[] FuturesFundingRateChannelBytes = "push.funding.rate"u8.ToArray();

    #endregion

    #region Futures REST

    internal const string GetFuturesTradesUri = "/api/v1/contract/deals/{0}";
    internal const string GetFuturesKlinesUri = "/api/v1/contract/kline/{0}";
    internal const string GetFuturesOrderBookUri = "/api/v1/contract/depth/{0}";

    internal static readonly Dictionary<string, object> RequestTicksQuery = new(StringComparer.Ordinal)
    {
        { "limit", 100 }
    };

    #endregion
}
