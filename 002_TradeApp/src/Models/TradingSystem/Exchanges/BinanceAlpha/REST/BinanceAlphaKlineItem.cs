/*
 * Immutable value for one candlestick: open and close times as long integers, open/high/low/close
 * prices and volume as decimals, and a trade count. Because it is a readonly record struct,
 * equality compares all eight values, and the init setters allow copies made with the with
 * expression.
 */
using JetBrains.Annotations;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;

[PublicAPI]
internal readonly record struct BinanceAlphaKlineItem
{
    /// <summary>
    /// Each argument is stored unchanged in the property of the same name.
    /// </summary>
    public BinanceAlphaKlineItem(
        long openTime,
        decimal open,
        decimal high,
        decimal low,
        decimal close,
        long closeTime,
        int numberOfTrades,
        decimal volume
    )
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
