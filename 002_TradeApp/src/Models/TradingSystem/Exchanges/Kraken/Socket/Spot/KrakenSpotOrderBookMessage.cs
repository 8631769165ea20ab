/*
 * Maps one order-book payload from the Kraken spot socket: symbol, ask and bid level updates, a
 * checksum and a timestamp. Each field is bound to its JSON name for SpanJson.
 */
using System.Runtime.Serialization;
using SpanJson.Formatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;

internal sealed record KrakenSpotOrderBookMessage
{
    [DataMember(Name = "symbol")]
    [SpanJson.JsonCustomSerializerAttribute(typeof(Braroro.JSON.SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Both sides start empty, so a message whose payload lacks a side gives no levels instead of
    /// null.
    /// </summary>
    [DataMember(Name = "asks")]
    public KrakenSpotOrderBookUpdateEntry[] Asks { get; set; } = [];

    [DataMember(Name = "bids")]
    public KrakenSpotOrderBookUpdateEntry[] Bids { get; set; } = [];

    [DataMember(Name = "checksum")]
    public uint Checksum { get; set; }

    [DataMember(Name = "timestamp")]
    [SpanJson.JsonCustomSerializerAttribute(typeof(Braroro.JSON.SpanDateTimeFromStringConverter))]
    public DateTime Timestamp { get; set; }
}
