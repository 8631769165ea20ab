/*
 * Maps subscription kinds to the exchange's websocket channel paths and inspects raw message
 * bytes. It pulls out the subject value and tells whether a futures subject starts with the
 * funding or mark/index price response prefix.
 */
using System;
using System.Net.WebSockets;
using TradeApp.Models.TradingSystem;
using TradeApp.Core.Utils;
using SpanJson;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.MarketData;

internal static class KucoinMarketDataProviderHelper
{
    internal static string GetSubscriptionChannel(SymbolType symbolType, SubscriptionType type)
    {
        // Futures and spot use separate channel families. A kind with no path for the symbol type,
        // such as FundingRate for a spot symbol, falls to the string.Empty arm.
        return symbolType == SymbolType.Future ? type switch
        {
            SubscriptionType.Tickers => "/contractMarket/snapshot",
            SubscriptionType.Trades => "/contractMarket/execution",
            SubscriptionType.OrderBook => "/contractMarket/level2",
            SubscriptionType.FundingRate => "/contract/instrument",
            _ => string.Empty
        } :
        type switch
        {
            SubscriptionType.Tickers => "/market/snapshot",
            SubscriptionType.Trades => "/market/match",
            SubscriptionType.OrderBook => "/market/level2",
            _ => string.Empty
        } ;
    }

    internal static ReadOnlySpan<byte> ExtractSubjectValue(ReadOnlySpan<byte> data)
    {
        // Reads the value of the key held in KucoinConsts.SubjectKey straight from the raw bytes,
        // so the message is not deserialized.
        return BinaryPrimitivesUtility.ExtractKeyValueString(KucoinConsts.SubjectKey, data);
    }

    internal static bool IsFuturesFundingOrMarkPriceSubject(ReadOnlySpan<byte> subject)
    {
        // A prefix match on either constant; the rest of the subject is not checked.
        return subject.StartsWith(KucoinConsts.FuturesFundingChannelResponsePrefixBytes)
            || subject.StartsWith(KucoinConsts.FuturesMarkIndexPriceChannelResponsePrefixBytes);
    }
}
