/*
 * Immutable value for one candle: open and close times as longs, OHLC prices, trade count and
 * volume. Either the constructor or init accessors can set it, and record-struct value equality
 * compares all eight fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST;

readonly record struct BinanceKlineItem
{
    /// <summary>
    /// Positional callers must follow this order, where numberOfTrades comes before volume, unlike
    /// the property order of typical candle feeds.
    /// </summary>
    public BinanceKlineItem(
        long openTime,
        decimal open,
        decimal high,
        decimal low,
        decimal close,
        long closeTime,
        int numberOfTrades,
        decimal volume)
    {
        OpenTime = openTime;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        CloseTime = closeTime;
        NumberOfTrades = numberOfTrades;
        Volume = volume;
    }

    public long OpenTime { get; init; }
    public decimal Open { get; init; }
    public decimal High { get; init; }
    public decimal Low { get; init; }
    public decimal Close { get; init; }
    public long CloseTime { get; init; }
    public int NumberOfTrades { get; init; }
    public decimal Volume { get; init; }
}
