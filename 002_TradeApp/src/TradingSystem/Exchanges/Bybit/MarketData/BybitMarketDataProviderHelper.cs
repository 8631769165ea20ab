/*
 * Builds Bybit websocket topic names from a symbol type, a symbol name and a subscription kind.
 * GetCombinedSubscriptionArgs walks every SubscriptionType value and keeps the flags set in the
 * request. It maps each flag on its own through GetSubscriptionStreamNames and drops empty
 * results, so one combined request becomes an array of topics. Order-book topics carry a depth
 * suffix: spot and extra books use 1000, while futures follow the given depth type and fall back
 * to 200. ExtractTopicValue reads the topic key from raw message bytes.
 */
using EnumsNET;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.MarketData
{
    internal static class BybitMarketDataProviderHelper
    {
        internal static object[] GetCombinedSubscriptionArgs(SymbolType type, string symbolName, SubscriptionParams subscriptionParams)
        {
            var streamTopics = new List<string>();

            // For example Trades|Tickers on symbol X gives publicTrade.X and tickers.X; BookTicker
            // yields an empty name and is skipped, and AggTickers throws.
            foreach (var flag in EnumsNET.Enums.GetValues(typeof(SubscriptionType)).Cast<SubscriptionType>())
            {
                if (flag != SubscriptionType.None && subscriptionParams.Type.HasAnyFlags(flag))
                {
                    // The single-flag overload builds new params from the flag alone, so no
                    // DepthInfo from the request is carried and a futures order book gets the 200
                    // topic here.
                    var streamTopic = GetSubscriptionStreamNames(type, symbolName, flag);
                    if (!string.IsNullOrWhiteSpace(streamTopic))
                    {
                        streamTopics.Add(streamTopic);
                    }
                }
            }
            return streamTopics.ToArray();
        }

        internal static string GetSubscriptionStreamNames(SymbolType type, string symbolName, SubscriptionType subscriptionType)
        {
            return GetSubscriptionStreamNames(type, symbolName, new SubscriptionParams(subscriptionType));
        }

        internal static string GetSubscriptionStreamNames(SymbolType type, string symbolName, SubscriptionParams subscriptionParams)
        {
            // The switch matches the exact Type value, so a value with several flags set falls to
            // default, is logged as SubscriptionUrlNotSet and returns an empty string.
            switch (subscriptionParams.Type)
            {
                case SubscriptionType.Trades:
                    return $"publicTrade.{symbolName}";
                case SubscriptionType.Tickers:
                    return $"tickers.{symbolName}";
                case SubscriptionType.BookTicker:
                    // No topic exists for this kind, and the empty string tells callers such as
                    // GetCombinedSubscriptionArgs to skip it.
                    return string.Empty;
                case SubscriptionType.AggTickers:
                    throw new NotSupportedException("Bybit doesn't support aggregated topic for tickers");
                case SubscriptionType.OrderBook:
                    // Spot ignores any depth info and always gets the 1000-level topic.
                    if (type == SymbolType.Spot)
                        return GetOrderBookSubscriptionStreamName(type, symbolName);
                    return GetOrderBookSubscriptionStreamName(type, symbolName, subscriptionParams.DepthInfo);
                case SubscriptionType.ExtraOrderBook:
                    // The extra order book always uses the 1000-level topic, whatever the symbol
                    // type.
                    return $"orderbook.1000.{symbolName}";
                default:
                    LogManager.Logging(AppNotification.SubscriptionUrlNotSet, subscriptionParams.Type);
                    break;
            }
            return string.Empty;
        }

        internal static string GetOrderBookSubscriptionStreamName(SymbolType type, string symbolName, DomDepthInfo? depthInfo = null)
        {
            if (type == SymbolType.Spot)
                return $"orderbook.1000.{symbolName}";
            // Futures with no depth info default to 200, and unknown depth types also map to 200.
            if (depthInfo == null)
                return $"orderbook.200.{symbolName}";
            var streamName = ((BybitDomFuturesDepthType)depthInfo.DepthType) switch
            {
                BybitDomFuturesDepthType.Thousand => $"orderbook.1000.{symbolName}",
                BybitDomFuturesDepthType.TwoHandred => $"orderbook.200.{symbolName}",
                BybitDomFuturesDepthType.Fifty => $"orderbook.50.{symbolName}",
                _ => $"orderbook.200.{symbolName}",
            };
            return streamName;
        }
        
        internal static ReadOnlySpan<byte> ExtractTopicValue(ReadOnlySpan<byte> data)
        {
            // Looks up BybitConsts.TopicKey in the raw bytes with BinaryPrimitivesUtility and
            // returns that value as a byte span.
            return BinaryPrimitivesUtility.ExtractKeyValueString(BybitConsts.TopicKey, data);
        }
    }
}
