/*
 * Translates between BingX wire formats and the app's subscription model by building outgoing
 * channel names and reading the data-type field from incoming raw messages.
 */
using System;
using Braroro.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Core.Utils;

namespace TradeApp.TradingSystem.Exchanges.BingX.MarketData;

internal static class BingXMarketDataProviderHelper
{
    internal static string GetSubscriptionDataType(string symbolName, SubscriptionType type)
    {
        return type switch
        {
            SubscriptionType.Tickers => symbolName + "@ticker",
            SubscriptionType.Trades => symbolName + "@trade",
            SubscriptionType.OrderBook => symbolName + "@incrDepth",
            _ => string.Empty,
        };
    }

    internal static ReadOnlySpan<byte> ExtractDataTypeValue(ReadOnlySpan<byte> data)
    {
        // Looks up the key named by BingXConsts.DataTypeKey in the raw payload bytes.
        return BinaryPrimitivesUtility.ExtractKeyValueString(BingXConsts.DataTypeKey, data);
    }
}
