/*
 * Two records that map incoming order book socket messages onto typed fields by their abbreviated
 * JSON keys. Each message holds a symbol, a timestamp and an array of price-level entries.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket.Spot;

/// <summary>
/// One price level, pairing an ask price and quantity with a bid price and quantity.
/// </summary>
internal sealed record UpBitOrderBookMessageEntry
{
    [DataMember(Name = "ap")]
    public decimal AskPrice { get; set; }

    [DataMember(Name = "bp")]
    public decimal BidPrice { get; set; }

    [DataMember(Name = "as")]
    public decimal AskQuantity { get; set; }

    [DataMember(Name = "bs")]
    public decimal BidQuantity { get; set; }
}

internal sealed record UpBitSpotOrderbookMessage : UpBitSocketMessage
{
    /// <summary>
    /// The symbol string is read through SpanStringPoolConverter rather than the default string
    /// handling.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "cd")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "tms")]
    public long Timestamp { get; set; }

    /// <summary>
    /// Starts as an empty array, so a message without "obu" leaves it empty rather than null.
    /// </summary>
    [DataMember(Name = "obu")]
    public UpBitOrderBookMessageEntry[] Entries { get; set; } = Array.Empty<UpBitOrderBookMessageEntry>();
}
