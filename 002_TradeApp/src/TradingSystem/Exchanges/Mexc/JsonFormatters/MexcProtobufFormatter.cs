/*
 * Turns protobuf market-data messages (mini ticker, aggregated deals, aggregated depth) into the
 * app's `Ticker`, `Tick` and `OrderBookUpdate` models. Numbers arrive as decimal strings and are
 * parsed. Prices and quantities are then scaled into the symbol's long form, either through the
 * `Symbol` helpers or through `ParseLongFromDecimal` with the symbol's tick and step size counts.
 */
using System;
using System.Globalization;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using Mexc.Protobuf;
using Google.Protobuf.Collections;

using Braroro.Utils;
namespace TradeApp.TradingSystem.Exchanges.Mexc.JsonFormatters;

internal static class MexcProtobufFormatter
{
    
    internal static Ticker ConvertTicker(Symbol symbol, PublicMiniTickerV3Api protoTicker)
    {
        var lastPrice = NumericUtility.ParseDecimal(protoTicker.Price);
        // The rate is a fraction; multiplied by 100 it becomes a percentage, so 0.0125 becomes
        // 1.25.
        var lastPriceChangeRate = NumericUtility.ParseDecimal(protoTicker.Rate);

        // Turnover is taken from `Volume` without scaling. TotalTrades and MarkPrice are not set
        // from this message.
        return new Ticker(symbol,
            LastPrice: symbol.GetLongPrice(lastPrice),
            Turnover: NumericUtility.ParseDecimal(protoTicker.Volume),
            TotalTrades: null,
            PriceChangePercent: lastPriceChangeRate * 100,
            UpdateType: UpdateType.Snapshot,
            MarkPrice: null);
    }

    internal static Tick[] ConvertTrades(Symbol symbol, PublicAggreDealsV3Api protoTrades)
    {
        var protoTradesList = protoTrades.Deals;
        var tradesCount = protoTradesList.Count;
        
        // Returns the shared empty array, so nothing is allocated for an empty batch.
        if (tradesCount == 0)
            return Array.Empty<Tick>();
        
        var trades = new Tick[tradesCount];
        

        for (var i = 0; i < tradesCount; i++)
        {
            
            // Reverses the order of the deals: with three deals, output index 0 gets deal 2 and
            // index 2 gets deal 0.
            var protoTrade = protoTradesList[tradesCount - 1 - i];
            
            
            var price = NumericUtility.ParseDecimal(protoTrade.Price);
            var qty = NumericUtility.ParseDecimal(protoTrade.Quantity);
            
            trades[i] = new Tick(symbol, 
                Price: symbol.GetLongPrice(price), 
                Quantity: symbol.GetLongQuantity(qty),
                TradeTime: DateTimeUtility.ConvertNixDateTime(protoTrade.Time),
                OrderSide: protoTrade.TradeType == 1 ? OrderSide.Buy : OrderSide.Sell);
        }

        return trades;
    }

    internal static OrderBookUpdate ConvertOrderBook(Symbol symbol, PublicAggreDepthsV3Api protoOrderBookUpdate)
    {
        var result = new MexcSpotOrderBookUpdate()
        {
            Bids = ConvertOrderBookValues(symbol, protoOrderBookUpdate.Bids),
            Asks = ConvertOrderBookValues(symbol, protoOrderBookUpdate.Asks),
        };

        // A missing or unparseable version leaves that field at its default instead of throwing.
        if (long.TryParse(protoOrderBookUpdate.FromVersion, CultureInfo.InvariantCulture, out var fromVersion))
        {
            result.FromVersion = fromVersion;
        }
        if (long.TryParse(protoOrderBookUpdate.ToVersion, CultureInfo.InvariantCulture, out var toVersion))
        {
            // `ToVersion` also becomes `LastUpdateId`, so the update's sequence equals the version
            // it ends at.
            result.ToVersion = result.LastUpdateId = toVersion;
        }

        return result;
    }

    private static OrderBookEntry[] ConvertOrderBookValues(Symbol symbol, RepeatedField<PublicAggreDepthV3ApiItem> entries)
    {
        // Keeps the order of the entries. Price is scaled by `TickSizeCount` and quantity by
        // `StepSizeCount`.
        var newArray = new OrderBookEntry[entries.Count];
        
        for (var i = 0; i < entries.Count; ++i)
        {
            var entry = entries[i];
            newArray[i] = new OrderBookEntry(
                price: NumericUtility.ParseLongFromDecimal(entry.Price, symbol.TickSizeCount),
                quantity: NumericUtility.ParseLongFromDecimal(entry.Quantity, symbol.StepSizeCount));
        }

        return newArray;
    }
}
