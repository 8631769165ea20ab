/*
 * Builds Bitget websocket subscription arguments and reads fields out of raw socket frames.
 * GetSubscriptionArgs turns a symbol and its requested subscription flags into one argument
 * dictionary per flag that has a channel, with instType taken from the symbol type and quote
 * asset. ExtractChannelName filters incoming frames: pong replies, subscribe acknowledgements and
 * frames without a channel yield an empty span, and parse errors are logged as bad socket
 * messages. GetSubscriptionType maps each flag to a channel name and logs any flag it has no name
 * for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bitget.MarketData;

internal static class BitgetMarketDataProviderHelper
{
    internal static List<Dictionary<string, string>> GetSubscriptionArgs(Symbol symbol, SubscriptionParams subscriptionParams)
        => GetSubscriptionArgs(symbol.Type, symbol.Name, symbol.QuoteAsset, subscriptionParams);

    internal static List<Dictionary<string, string>> GetSubscriptionArgs(SymbolType symbolType, string name, string quoteAsset, SubscriptionParams subscriptionParams)
    {
        var result = new List<Dictionary<string, string>>();
        // OR of every declared SubscriptionType value; if the request sets any bit outside this
        // mask, an empty list comes back rather than a partial one.
        var availableLocal = Enum.GetValues(typeof(SubscriptionType)).Cast<SubscriptionType>().Aggregate((a, b) => a | b);
        if (((int)subscriptionParams.Type & ~(int)availableLocal) != 0)
            return result;

        var available = EnumsNET.Enums.GetValues(typeof(SubscriptionType)).Cast<SubscriptionType>();
        var instType = BitgetSymbolType.SPOT;
        // Futures quoted in USDT map to the USDT contract type, and any other quote asset maps to
        // the USDC contract type, as in BitgetEnumConverters; the match ignores case.
        if (symbolType == SymbolType.Future)
            instType = quoteAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase) ? BitgetSymbolType.USDT_FUTURES : BitgetSymbolType.USDC_FUTURES;
        // For example, Tickers | OrderBook on a spot symbol "BTCUSDT" gives two dictionaries with
        // the SPOT member value, channels "ticker" and "books", and instId "BTCUSDT".
        foreach (var subscriptionType in available)
        {
            if (subscriptionType == SubscriptionType.None || !subscriptionParams.Type.HasAnyFlags(subscriptionType))
                continue;
            var url = GetSubscriptionType(subscriptionType);
            // BookTicker and unmapped flags give an empty channel name and are left out, so the
            // list can be shorter than the number of requested flags.
            if (string.IsNullOrWhiteSpace(url))
                continue;
            var arg = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "instType", instType.GetEnumMemberValue() },
                { "channel", url },
                { "instId", name }
            };
            result.Add(arg);
        }
        return result;
    }

    internal static ReadOnlySpan<byte> ExtractChannelName(this ReadOnlySpan<byte> data)
    {
        // Returning null here yields an empty span, the same result as every other rejected frame.
        if (data.SequenceEqual(BitgetConsts.PongMessage)) return null;
        try
        {
            // An acknowledgement names its subscription under "event" (pushes carry an "action").
            var action = BinaryPrimitivesUtility.ExtractKeyValueString(BitgetConsts.EventKey, data);
            // Subscribe acknowledgements are not data pushes, so they get no channel.
            if (action.StartsWith(BitgetConsts.SubscribeActionBytes)) return null;
            var channel = ExtractChannelValue(data);
            if (channel.Length == 0) return null;
            return channel;
        }
        catch (Exception e)
        {
            // The whole frame is decoded as UTF-8 for the log entry, and the error is not
            // rethrown.
            var message = Encoding.UTF8.GetString(data);
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, message, e);
            return null;
        }
    }

    internal static ReadOnlySpan<byte> ExtractChannelValue(ReadOnlySpan<byte> data)
        => BinaryPrimitivesUtility.ExtractKeyValueString(BitgetConsts.ChannelKey, data);

    internal static ReadOnlySpan<byte> ExtractActionValue(this ReadOnlySpan<byte> data)
        => BinaryPrimitivesUtility.ExtractKeyValueString(BitgetConsts.ActionKey, data);

    private static string GetSubscriptionType(SubscriptionType subscriptionType) => subscriptionType switch
    {
        SubscriptionType.Tickers => "ticker",
        SubscriptionType.OrderBook => "books",
        SubscriptionType.Trades => "trade",
        SubscriptionType.BookTicker => string.Empty,
        _ => LogLocal(subscriptionType)
    };

    /// <summary>
    /// Logs the flag as lacking a channel and returns empty, so GetSubscriptionArgs skips it.
    /// </summary>
    private static string LogLocal(SubscriptionType subscriptionType)
    {
        ProgramCore.LogManager.Logging(AppNotification.SubscriptionUrlNotSet, subscriptionType);
        return string.Empty;
    }
}
