/*
 * Holds one OKX candlestick: time, open, high, low and close prices, three volume figures, and a
 * confirm flag. A class-level converter reads and writes it, and the primary constructor sets
 * every field except IntervalType.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using JSON = Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

/// <summary>
/// The class has no parameterless constructor, so the converter named here must build each instance
/// through the primary constructor.
/// </summary>
[JsonCustomSerializer(typeof(TradeApp.TradingSystem.Exchanges.OKX.Converters.OKXCandlestickConverter))]
internal sealed class OKXCandlestick(
    long time,
    decimal openPrice,
    decimal highPrice,
    decimal lowPrice,
    decimal closePrice,
    decimal volume,
    decimal volumeCurrency,
    decimal volumeCurrencyQuote,
    bool confirm
)
{
    /// <summary>
    /// This property is ignored during serialization, so it stays at its default after parsing. The
    /// caller must set it to record which interval the candle belongs to.
    /// </summary>
    [IgnoreDataMember]
    public OKXKlineIntervalType IntervalType
    {
        get;
        set;
    }

    public long Time { get; set; } = time;

    [JsonCustomSerializer(typeof(JSON.SpanDecimalConverter))]
    public decimal OpenPrice { get; set; } = openPrice;

    [JsonCustomSerializer(typeof(JSON.SpanDecimalConverter))]
    public decimal HighPrice { get; set; } = highPrice;

    [JsonCustomSerializer(typeof(JSON.SpanDecimalConverter))]
    public decimal LowPrice { get; set; } = lowPrice;

    [JsonCustomSerializer(typeof(JSON.SpanDecimalConverter))]
    public decimal ClosePrice { get; set; } = closePrice;

    [JsonCustomSerializer(typeof(JSON.SpanDecimalConverter))]
    public decimal Volume { get; set; } = volume;

    [JsonCustomSerializer(typeof(JSON.SpanDecimalConverter))]
    public decimal VolumeCurrency { get; set; } = volumeCurrency;

    [JsonCustomSerializer(typeof(JSON.SpanDecimalConverter))]
    public decimal VolumeCurrencyQuote { get; set; } = volumeCurrencyQuote;

    /// <summary>
    /// Confirm is read from a string value rather than from a JSON boolean.
    /// </summary>
    [JsonCustomSerializer(typeof(JSON.SpanBoolFromStringConverter))]
    public bool Confirm { get; set; } = confirm;
}
