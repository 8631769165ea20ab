#region Using Directives

using SpanJson;
using Braroro.Enums;
using Braroro.JSON;

using System.Runtime.Serialization;

using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

/// <summary>
/// Position data from OKX REST API
/// </summary>
internal sealed class OKXPosition
{
    /// <summary>
    /// Instrument ID (symbol name)
    /// </summary>
    [DataMember(Name = "instId")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Instrument type
    /// </summary>
    [DataMember(Name = "instType")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<OKXInstrumentType>))]
    public OKXInstrumentType InstrumentType { get; set; }

    /// <summary>
    /// Position side
    /// </summary>
    [DataMember(Name = "posSide")]
    public OKXPositionSide PositionSide { get; set; }

    /// <summary>
    /// Position quantity (can be negative for short positions)
    /// </summary>
    [DataMember(Name = "pos")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Quantity { get; set; }

    /// <summary>
    /// Average open price
    /// </summary>
    [DataMember(Name = "avgPx")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? AveragePrice { get; set; }

    /// <summary>
    /// Unrealized profit and loss
    /// </summary>
    [DataMember(Name = "uplLastPx")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? UnrealizedPnl { get; set; }

    /// <summary>
    /// ADL (Auto-Deleveraging) indicator (1-5, 5 is highest risk)
    /// </summary>
    [DataMember(Name = "adl")]
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    public int? Adl { get; set; }

    /// <summary>
    /// Leverage ratio
    /// </summary>
    [DataMember(Name = "lever")]
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    public int? Leverage { get; set; }
}
