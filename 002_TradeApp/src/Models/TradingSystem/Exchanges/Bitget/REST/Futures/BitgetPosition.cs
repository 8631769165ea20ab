/*
 * Holds one Bitget futures position read by SpanJson, renaming openPriceAvg, unrealizedPL and
 * total to EntryPrice, UnrealizedPnl and Quantity.
 */
using SpanJson;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed record BitgetPosition
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "openPriceAvg")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal EntryPrice { get; set; }

    [DataMember(Name = "unrealizedPL")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal UnrealizedPnl { get; set; }

    /// <summary>
    /// The JSON field total is stored as Quantity.
    /// </summary>
    [DataMember(Name = "total")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// holdSide has no custom converter, unlike the other fields here.
    /// </summary>
    [DataMember(Name = "holdSide")]
    public BitgetPositionSide PositionSide { get; set; }

    /// <summary>
    /// Leverage is read through a string-to-int converter into a nullable int.
    /// </summary>
    [DataMember(Name = "leverage")]
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    public int? Leverage { get; set; }
}
