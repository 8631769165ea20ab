/*
 * Holds one futures position from the Aster REST API. SpanJson maps each JSON key named in
 * DataMember onto its property, using the listed converter where one is given.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

internal sealed record AsterFuturesPosition
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "entryPrice")]
    public decimal EntryPrice { get; set; }

    [DataMember(Name = "unrealizedProfit")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal UnrealizedPnl { get; set; }

    [DataMember(Name = "positionAmt")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Declared nullable, so it stays null when the response carries no leverage value.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    [DataMember(Name = "leverage")]
    public int? Leverage { get; set; }
}
