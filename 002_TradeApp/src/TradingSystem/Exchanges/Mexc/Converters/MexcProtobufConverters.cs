/*
 * Turns MEXC protobuf push messages for mini tickers, aggregated deals and aggregated depth into
 * the app's Ticker, Tick and OrderBookUpdate models. Each public method is a stateless conversion
 * that takes the Symbol whose precision is applied to prices and quantities. The depth path builds
 * both book sides through one shared helper, then copies the version range from the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf.Collections;
using Mexc.Protobuf;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.TradingSystem.Extensions;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Converters;

/// <summary>
/// Конвертеры Protobuf моделей MEXC в бизнес-модели приложения
/// </summary>
internal static class MexcProtobufConverters
{
    /// <summary>
    /// The mini ticker carries no quote volume, funding data or event time, so those stay null and
    /// every message is published as a snapshot.
    /// </summary>
    internal static Ticker ConvertTicker(Symbol symbol, PublicMiniTickerV3Api protoTicker)
    {
        var closePrice = NumericUtility.ParseDecimal(protoTicker.Price);
        // Rate is a fraction that is scaled by 100 below, so a rate of "0.0125" becomes a change
        // of 1.25 percent.
        var priceChangePercent = NumericUtility.ParseDecimal(protoTicker.Rate);

        return new Ticker(
            symbol: symbol,
            lastPrice: symbol.GetLongPrice(closePrice),
            volume24H: NumericUtility.ParseDecimal(protoTicker.Volume),
            quoteVolume24H: null,
            priceChange24HPercent: priceChangePercent * 100,
            fundingRate: null,
            nextFundingTime: null,
            updateType: UpdateType.Snapshot,
            eventTime: null);
    }

    internal static List<Tick> ConvertTrades(Symbol symbol, PublicAggreDealsV3Api protoTrades)
    {
        var trades = new List<Tick>();
        
        // MEXC возвращает сделки в обратном порядке - переворачиваем
        var trdList = protoTrades.Deals.Reverse().ToList();
        
        // Any trade type other than 1, including unknown values, becomes a buy; price and quantity
        // go through the symbol's long conversions, and time goes through ConvertNixDateTime.
        foreach (var trade in trdList)
        {
            // MEXC: trade_type 1 = ASK = SELL, 2 = BID = BUY
            var side = trade.TradeType == 1 ? OrderSide.SELL : OrderSide.BUY;
            
            var tick = new Tick(
                symbol: symbol,
                price: symbol.GetLongPrice(NumericUtility.ParseDecimal(trade.Price)),
                quantity: symbol.GetLongQuantity(NumericUtility.ParseDecimal(trade.Quantity)),
                eventTime: DateTimeUtility.ConvertNixDateTime(trade.Time),
                side: side);
            
            trades.Add(tick);
        }

        return trades;
    }

    internal static OrderBookUpdate ConvertOrderBook(Symbol symbol, PublicAggreDepthsV3Api protoOrderBookUpdate)
    {
        var orderBook = new MexcSpotOrderBookUpdate
        {
            Bids = ConvertOrderBookEntries(symbol, protoOrderBookUpdate.Bids),
            Asks = ConvertOrderBookEntries(symbol, protoOrderBookUpdate.Asks)
        };

        // Парсим версии
        if (long.TryParse(protoOrderBookUpdate.FromVersion, out var fromVersion))
            orderBook.FromVersion = fromVersion;
            
        // A version that fails to parse leaves its field at the default rather than throwing. The
        // parsed ToVersion is also stored as LastUpdateId, so "100" and "105" give FromVersion 100
        // and ToVersion and LastUpdateId 105.
        if (long.TryParse(protoOrderBookUpdate.ToVersion, out var toVersion))
            orderBook.ToVersion = orderBook.LastUpdateId = toVersion;

        return orderBook;
    }

    /// <summary>
    /// Keeps the message's entry order and returns an empty array for an empty side; each string is
    /// parsed to a long using the symbol's TickSizeCount or StepSizeCount.
    /// </summary>
    private static OrderBookEntry[] ConvertOrderBookEntries(Symbol symbol, RepeatedField<PublicAggreDepthV3ApiItem> entries)
    {
        var result = new OrderBookEntry[entries.Count];
        
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            result[i] = new OrderBookEntry(
                price: NumericUtility.ParseLongFromDecimal(entry.Price, symbol.TickSizeCount),
                quantity: NumericUtility.ParseLongFromDecimal(entry.Quantity, symbol.StepSizeCount));
        }
        
        return result;
    }
}
