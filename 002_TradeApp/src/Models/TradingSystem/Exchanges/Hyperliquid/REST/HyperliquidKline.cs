/*
 * Models one candle from a Hyperliquid REST response and maps its single-letter JSON keys to named
 * properties. Times stay raw long values with no unit conversion here. The interval is held as an
 * enum. Prices and volume are decimals read through a custom span-based converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

/// <summary>
///     Свеча (klinedata).
/// </summary>
internal sealed record HyperliquidKline
{
    /// <summary>
    /// Lowercase "t" and uppercase "T" are distinct keys, so their case must be kept exactly.
    /// </summary>
    [DataMember(Name = "t")]
    public long OpenTime { get; set; }

    [DataMember(Name = "T")]
    public long CloseTime { get; set; }

    [DataMember(Name = "i")]
    public HyperliquidKlineIntervalType Interval { get; set; }

    /// <summary>
    /// Decimal avoids the binary rounding that double would add to price values.
    /// </summary>
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "c")]
    public decimal ClosePrice { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "h")]
    public decimal HighPrice { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "l")]
    public decimal LowPrice { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "o")]
    public decimal OpenPrice { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "v")]
    public decimal Volume { get; set; }

    [DataMember(Name = "n")]
    public int TradeCount { get; set; }

    [DataMember(Name = "s")]
    public string Symbol { get; set; }

    public HyperliquidKline()
    {
        // Symbol starts as an empty string rather than null until a value is assigned.
        Symbol = string.Empty;
    }
}
