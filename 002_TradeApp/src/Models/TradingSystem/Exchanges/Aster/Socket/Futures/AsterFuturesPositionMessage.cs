/*
 * Maps one position entry of an Aster futures socket update from the short keys s, pa, ep, up and
 * l. The symbol goes through a string pooling converter and amounts through decimal converters.
 */
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;

internal sealed record AsterFuturesPositionMessage
{
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "pa"), JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    [DataMember(Name = "ep"), JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal EntryPrice { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "up")]
    public decimal UnrealizedPnl { get; set; }

    /// <summary>
    /// Leverage arrives as a string and is parsed to int; it stays null when the key is missing.
    /// </summary>
    [DataMember(Name = "l"), JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableIntFromStringConverter))]
    public int? Leverage { get; set; }
}
