/*
 * Abstract base for Aster order-book socket messages, holding the update-id range, the event time
 * and the bid and ask levels.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Binance.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

internal abstract record AsterOrderBookMessage : AsterSocketMessage
{
    [DataMember(Name = "U")]
    public long FirstUpdateId { get; set; }

    [DataMember(Name = "u")]
    public long LastUpdateId { get; set; }

    [DataMember(Name = "E")]
    public long Timestamp { get; set; }

    /// <summary>
    /// Both sides are parsed by the Binance order-book formatter into raw decimal entries. Neither
    /// list is set here, so each stays null when absent.
    /// </summary>
    [DataMember(Name = "b")]
    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry> Bids { get; set; }

    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    [DataMember(Name = "a")]
    public List<RawDecimalOrderBookEntry> Asks { get; set; }
}
