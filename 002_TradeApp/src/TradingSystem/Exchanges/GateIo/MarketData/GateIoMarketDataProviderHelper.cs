/*
 * Static helpers that translate between the app's subscription model and Gate.io's websocket
 * protocol. GetChannelArgs walks every SubscriptionType flag, maps each requested one to a channel
 * through GetSubscriptionChannel, and builds one socket request per channel. The channel and event
 * extractors pull raw values out of incoming message bytes by key. The URL methods choose REST and
 * socket endpoints from the server type. For futures sockets they also use a path segment derived
 * from the quote or settle asset.
 */
using EnumsNET;
using Braroro.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.GateIo.MarketData;

static class GateIoMarketDataProviderHelper
{
    /// <summary>
    /// Example: a spot symbol "BTC_USDT" with Type set to Tickers|OrderBook yields two requests,
    /// "spot.tickers" with ["BTC_USDT"] and "spot.obu" with ["ob.BTC_USDT.400"]. The result is
    /// empty when no flags match.
    /// </summary>
    internal static List<GateIoSocketRequest> GetChannelArgs(SymbolType type, string symbolName, SubscriptionParams subscriptionParams)
    {
        var result = new List<GateIoSocketRequest>();
        
        var subs = Enums.GetValues<SubscriptionType>().Cast<SubscriptionType>();
        // Every non-spot symbol type is treated as futures on the channel side.
        var symbolType = type == SymbolType.Spot ? 
            GateIoSymbolType.spot : GateIoSymbolType.futures;

        foreach (var subscription in subs)
        {
            if (subscription == SubscriptionType.None ||
                !subscriptionParams.Type.HasAnyFlags(subscription)) continue;
            
            var channel = GetSubscriptionChannel(subscription, symbolType);
            // Subscription types with no mapped channel come back empty; they were already logged
            // by GetSubscriptionChannel and are dropped here.
            if (string.IsNullOrWhiteSpace(channel)) continue;

            if (subscription == SubscriptionType.OrderBook)
            {
                // Order book channels take a composed argument rather than the bare symbol name.
                var level = $"ob.{symbolName}.400";
                result.Add(new GateIoSocketRequest(null, channel, string.Empty, [level]));
            }
            else
            {
                result.Add(new GateIoSocketRequest(null, channel, string.Empty, [symbolName]));
            }
        }

        return result;
    }

    /// <summary>
    /// The prefix is the enum's name, e.g. spot trades becomes "spot.trades".
    /// </summary>
    internal static string GetSubscriptionChannel(SubscriptionType subscriptionType, GateIoSymbolType symbolType)
    {
        switch (subscriptionType)
        {
            case SubscriptionType.Tickers:
                return $"{symbolType}.tickers";
            case SubscriptionType.OrderBook:
                return $"{symbolType}.obu";
            case SubscriptionType.Trades:
                return $"{symbolType}.trades";
            // An unmapped type is logged and returns an empty string, which GetChannelArgs uses as
            // its signal to skip that subscription.
            default:
                LogManager.Logging(AppNotification.SubscriptionUrlNotSet, subscriptionType);
                return string.Empty;
        }
    }

    /// <summary>
    /// Returns a slice of the incoming message bytes holding the value for the channel key, so
    /// callers can route messages without first converting them to a string.
    /// </summary>
    internal static ReadOnlySpan<byte> ExtractChannelValue(ReadOnlySpan<byte> data)
    {
        return BinaryPrimitivesUtility.ExtractKeyValueString(GateIoConsts.ChannelKey, data);
    }

    internal static ReadOnlySpan<byte> ExtractEventValue(ReadOnlySpan<byte> data)
    {
        return BinaryPrimitivesUtility.ExtractKeyValueString(GateIoConsts.EventKey, data);
    }

    internal static string GetRestUrl(ServerType serverType)
    {
        return serverType switch
        {
            ServerType.Alternative1 => GateIoConsts.Endpoint("https://alt-gate.example"),
            _ => GateIoConsts.DefaultBaseRESTUrl,
        };
    }

    /// <summary>
    /// Turns the settle asset enum into its name and defers to the string overload, so both
    /// overloads share one path mapping.
    /// </summary>
    internal static string GetSocketUrl(ServerType serverType, SymbolType symbolType, GateIoFuturesSettleAssetType assetType)
    {
        return GetSocketUrl(serverType, symbolType, assetType.ToString());
    }

    internal static string GetSocketUrl(ServerType serverType, SymbolType symbolType, string? quoteAsset = null)
    {
        // Only Alternative1 gets its own hosts; every other server type falls through to the
        // default spot and futures URLs.
        return serverType switch
        {
            ServerType.Alternative1 => symbolType switch
            {
                SymbolType.Spot => GateIoConsts.Endpoint("wss://ws-alt-gate.example/ws/v4/"),
                _ => GateIoConsts.Endpoint($"wss://ws-alt-gate.example/v4/ws/{GetSocketQuoteAssetPath(quoteAsset)}"),
            },
            _ => GetSocketUrl(symbolType, quoteAsset),
        };
    }

    static string GetSocketQuoteAssetPath(string? quoteAsset)
    {
        // A null or empty asset yields an empty path, so the futures URL ends at its base.
        if (string.IsNullOrEmpty(quoteAsset)) return string.Empty;

        // "usd" in any casing maps to "btc"; any other asset is lowercased, e.g. "USDT" becomes
        // "usdt".
        return string.Equals(quoteAsset, "usd", StringComparison.OrdinalIgnoreCase)
            ? "btc"
            : quoteAsset.ToLowerInvariant();
    }

    static string GetSocketUrl(SymbolType symbolType, string? quoteAsset) => symbolType switch
    {
        SymbolType.Spot => GateIoConsts.SocketSpotUrl,
        _ => GateIoConsts.SocketFuturesUrl + GetSocketQuoteAssetPath(quoteAsset),
    };
}
