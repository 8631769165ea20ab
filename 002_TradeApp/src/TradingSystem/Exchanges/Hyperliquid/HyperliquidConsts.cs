/*
 * Gathers the Hyperliquid constants: host URLs, channel and request names, pre-encoded byte forms
 * of JSON keys and channel names, deployer-prefix collateral assets, and info-query bodies that
 * are serialized once. Every host URL passes through Endpoint, so the optional environment
 * override can redirect REST, the websocket and the GoldRush feed together. Each channel name
 * exists as a string and also as a UTF-8 byte array. The byte arrays let raw websocket bytes be
 * compared without first building strings. Static field initializers run in source order, so
 * EndpointOverride has to stay declared above the URL fields that read it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid;

/// <summary>
/// Constants for Hyperliquid Exchange
/// API-related constants are defined in here
/// </summary>
internal static class HyperliquidConsts
{
    /// <summary>
    /// TRADEAPP_HYPERLIQUID_ENDPOINT (a base URL such as http://127.0.0.1:5094) points every REST and
    /// websocket host below (the GoldRush feed too) at that one server, as BinanceConsts does for Binance.
    /// </summary>
    private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_HYPERLIQUID_ENDPOINT");

    /// <summary>
    /// If this moved above EndpointOverride, Endpoint would see a null override whatever the
    /// environment variable holds.
    /// </summary>
    internal static readonly string DefaultBaseRESTUrl = Endpoint("https://api.Hyperliquid.xyz");
    internal static readonly string WebSocketUrl = Endpoint("wss://api.Hyperliquid.xyz/ws");
    /// <summary>
    /// The base URL ends at the key query parameter; the key itself is added at read time by
    /// WebSocketGoldRushUrl.
    /// </summary>
    internal static readonly string WebSocketGoldRushBaseUrl = Endpoint("wss://hypercore.goldrushdata.com/ws?key=");

    /// <summary>
    /// Empty until it is set, which yields a GoldRush URL with an empty key value.
    /// </summary>
    internal static string GoldRushApiKey { get; set; } = string.Empty;

    internal static string WebSocketGoldRushUrl
    {
        // Concatenated on every read, so a key set after startup still takes effect.
        get { return WebSocketGoldRushBaseUrl + GoldRushApiKey; }
    }

    internal const string InfoUri = "/info";
    internal const string ExchangeUri = "/exchange";

    internal const string AccountInfoChannel = "clearinghouseState";
    internal const string OrderUpdatesChannel = "orderUpdates";
    internal const string UserTradeChannel = "userFills";
    internal const string SpotAccountInfoChannel = "spotState";
    internal const string SubscriptionChannel = "subscriptionResponse";
    internal const string GoldRushChannelName = "l2BookDiff";

    /// <summary>
    /// Sockets info
    /// </summary>
    internal const string PingSocketMessage = "{\"method\":\"ping\"}";

    internal const string TickerChannelName = "activeAssetCtx";
    internal const string TickerSpotChannelName = "activeSpotAssetCtx";
    internal const string TradeChannelName = "trades";
    internal const string OrderBookChannelName = "l2Book";
    internal const string DefaultAsset = "USDC";

    internal const string SubscribeRequest = "subscribe";
    internal const string UnSubscribeRequest = "unsubscribe";

    /// <summary>
    /// Each key pattern includes the colon and the opening quote of the string value, so a match
    /// ends where the value text begins.
    /// </summary>
    internal static readonly byte[] ChannelKey = "\"channel\":\""u8.ToArray();
    internal static readonly byte[] TypeKey = "\"type\":\""u8.ToArray();
    internal static readonly byte[] MethodKey = "\"method\":\""u8.ToArray();

    /// <summary>
    /// Built from the string constants above, so a renamed channel keeps its string and byte forms
    /// in step.
    /// </summary>
    internal static readonly byte[] OrderBookChannelNameBytes = System.Text.Encoding.UTF8.GetBytes(OrderBookChannelName);
    internal static readonly byte[] TradeChannelNameBytes = System.Text.Encoding.UTF8.GetBytes(TradeChannelName);
    internal static readonly byte[] TickerChannelNameBytes = System.Text.Encoding.UTF8.GetBytes(TickerChannelName);
    internal static readonly byte[] TickerSpotChannelNameBytes = System.Text.Encoding.UTF8.GetBytes(TickerSpotChannelName);
    internal static readonly byte[] SubscriptionChannelBytes = System.Text.Encoding.UTF8.GetBytes(SubscriptionChannel);

    internal static readonly byte[] AccountInfoChannelBytes = System.Text.Encoding.UTF8.GetBytes(AccountInfoChannel);
    internal static readonly byte[] OrderUpdatesChannelBytes = System.Text.Encoding.UTF8.GetBytes(OrderUpdatesChannel);
    internal static readonly byte[] UserTradeChannelBytes = System.Text.Encoding.UTF8.GetBytes(UserTradeChannel);
    internal static readonly byte[] SpotAccountInfoChannelBytes = System.Text.Encoding.UTF8.GetBytes(SpotAccountInfoChannel);
    internal static readonly byte[] GoldRushChannelBytes = System.Text.Encoding.UTF8.GetBytes(GoldRushChannelName);
    /// <summary>
    /// These byte literals have no string counterparts here.
    /// </summary>
    internal static readonly byte[] PongChannelBytes = "pong"u8.ToArray();
    internal static readonly byte[] ErrorChannelBytes = "error"u8.ToArray();
    internal static readonly byte[] MethodSubscribeBytes = "subscribe"u8.ToArray();
    internal static readonly byte[] UpdateBytes = "Updates"u8.ToArray();
    internal static readonly byte[] SnapshotBytes = "Snapshot"u8.ToArray();
    /// <summary>
    /// Matches the data key followed by an object that opens with a quoted member name.
    /// </summary>
    internal static readonly byte[] DataBytes = "\"data\":{\""u8.ToArray();

    /// <summary>
    /// The ordinal comparer makes prefix lookups case-sensitive; "xyz" and "para" map to USDC
    /// through DefaultAsset, and prefixes not listed have no entry.
    /// </summary>
    internal static readonly Dictionary<string, string> DeployerAssets = new(System.StringComparer.Ordinal)
    {
        {"xyz", DefaultAsset},
        {"flx", "USDH"},
        {"vntl", "USDH"},
        {"hyna", "USDE"},
        {"km", "USDH"},
        {"cash", "USDT" },
        {"para", DefaultAsset }
    };

    /// <summary>
    /// Serialized once at type initialization into the body {"type":"spotMeta"}; the
    /// case-insensitive comparer has no effect on a single key.
    /// </summary>
    internal static readonly string GetSpotSymbolsQuery = JsonConvert.SerializeObject(new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase)
    {
        {"type", "spotMeta"}
    });

    /// <summary>
    /// Produces {"type":"allPerpMetas"}.
    /// </summary>
    internal static readonly string GetFuturesSymbolsQuery = JsonConvert.SerializeObject(new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase)
    {
        {"type", "allPerpMetas"}
    });

    internal static readonly string ExchangeStatusQuery = JsonConvert.SerializeObject(new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase)
    {
        {"type", "exchangeStatus"}
    });

    /// <summary>
    /// Every URL above is routed through here together with the shared EndpointOverride.
    /// </summary>
    internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);
}
