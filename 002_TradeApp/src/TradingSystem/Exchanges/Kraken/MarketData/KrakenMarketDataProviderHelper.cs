/*
 * Reads routing fields from raw message bytes and builds Kraken subscription pieces. The Extract
 * methods return the value stored under a fixed key in a payload span, so callers can dispatch on
 * it. The other helpers map a SubscriptionType to a channel or feed name and build the spot
 * subscribe arguments.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kraken;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kraken.MarketData;

internal static class KrakenMarketDataProviderHelper
{
    /// <summary>
    /// The extractors differ only in the key constant passed to the shared lookup.
    /// </summary>
    internal static ReadOnlySpan<byte> ExtractTypeValue(ReadOnlySpan<byte> data)
        => BinaryPrimitivesUtility.ExtractKeyValueString(KrakenConsts.TypeKey, data);

    internal static ReadOnlySpan<byte> ExtractFeedValue(ReadOnlySpan<byte> data)
        => BinaryPrimitivesUtility.ExtractKeyValueString(KrakenConsts.FeedKey, data);

    internal static ReadOnlySpan<byte> ExtractChannelValue(ReadOnlySpan<byte> data)
        => BinaryPrimitivesUtility.ExtractKeyValueString(KrakenConsts.ChannelKey, data);

    internal static ReadOnlySpan<byte> ExtractMethodValue(ReadOnlySpan<byte> data)
        => BinaryPrimitivesUtility.ExtractKeyValueString(KrakenConsts.MethodKey, data);

    internal static ReadOnlySpan<byte> ExtractEventValue(ReadOnlySpan<byte> data)
        => BinaryPrimitivesUtility.ExtractKeyValueString(KrakenConsts.EventKey, data);

    internal static Dictionary<string, object> GetSpotSubscriptionArgs(Symbol symbol, SubscriptionType type)
        => GetSpotSubscriptionArgs(new [] { symbol }, type);

    internal static Dictionary<string, object> GetSpotSubscriptionArgs(IEnumerable<Symbol> symbols, SubscriptionType type)
    {
        // The ordinal comparer makes key lookups exact and case-sensitive. Each symbol is sent
        // under its WebSocketName, or under its Name when that is null.
        var args = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["channel"] = GetSpotSubscriptionChannel(type),
            ["symbol"] = symbols.Select(x => x.WebSocketName ?? x.Name).ToArray(),
        };

        // Only order book subscriptions request depth 1000 and an initial snapshot; ticker and
        // trade args carry just channel and symbol.
        if (type == SubscriptionType.OrderBook)
        {
            args["depth"] = 1000;
            args["snapshot"] = true;
        }

        return args;
    }

    /// <summary>
    /// Any type other than the three listed yields an empty feed name rather than an error, and the
    /// spot channel mapping below returns the same names.
    /// </summary>
    internal static string GetFuturesSubscriptionFeed(SubscriptionType type)
        => type switch
        {
            SubscriptionType.Tickers => "ticker",
            SubscriptionType.Trades => "trade",
            SubscriptionType.OrderBook => "book",
            _ => string.Empty,
        };

    internal static string GetSpotSubscriptionChannel(SubscriptionType type)
        => type switch
        {
            SubscriptionType.Tickers => "ticker",
            SubscriptionType.Trades => "trade",
            SubscriptionType.OrderBook => "book",
            _ => string.Empty,
        };
}
