/*
 * Holds one spot order-book update as SpanJson reads it, mapping single-letter JSON keys through
 * DataMember names onto an update-id range, the pair, an optional full flag and the bid and ask
 * entry arrays.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;

using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using Braroro.JSON;

internal sealed record GateIoSpotOrderBookMessage
{
    [DataMember(Name = "u")]
    public long LastUpdateId { get; set; }

    [DataMember(Name = "U")]
    public long FirstUpdateId { get; set; }

    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a message without the full key stays null and can be told apart from an
    /// explicit false.
    /// </summary>
    [DataMember(Name = "full")]
    public bool? IsSnapshot { get; set; }

    [DataMember(Name = "b")]
    public GateIoOrderBookEntry[] Bids { get; set; } = Array.Empty<GateIoOrderBookEntry>();

    [DataMember(Name = "a")]
    public GateIoOrderBookEntry[] Asks { get; set; } = Array.Empty<GateIoOrderBookEntry>();
}
