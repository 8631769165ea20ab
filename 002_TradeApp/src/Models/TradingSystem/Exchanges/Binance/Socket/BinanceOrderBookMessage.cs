/*
 * Abstract base for order-book socket updates. It carries the first and last update ids, the event
 * timestamp, and bid and ask lists of RawDecimalOrderBookEntry items.
 * BinanceOrderBookEntryArrayFormatter parses each list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Binance.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;

internal abstract record BinanceOrderBookMessage : BinanceSocketMessage
{
    [DataMember(Name = "U")]
    public long FirstUpdateId { get; set; }

    [DataMember(Name = "u")]
    public long LastUpdateId { get; set; }

    [DataMember(Name = "E")]
    public long Timestamp { get; set; }

    /// <summary>
    /// Unlike the string fields in sibling records, these lists have no default value.
    /// </summary>
    [DataMember(Name = "b")]
    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry> Bids { get; set; }

    [DataMember(Name = "a")]
    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry> Asks { get; set; }
}
