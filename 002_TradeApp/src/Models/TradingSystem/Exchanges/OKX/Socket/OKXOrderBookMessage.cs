/*
 * Deserializes one order book push, which holds ask and bid levels, optional current and previous
 * sequence numbers, and a timestamp read from a string. Both level arrays start empty, so a
 * freshly built message holds no null array.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXOrderBookMessage
{
    public OKXOrderBookMessage()
    {
        Asks = Array.Empty<OKXOrderBookEntry>();
        Bids = Array.Empty<OKXOrderBookEntry>();
    }

    [DataMember(Name = "asks")]
    public OKXOrderBookEntry[] Asks { get; set; }

    [DataMember(Name = "bids")]
    public OKXOrderBookEntry[] Bids { get; set; }

    [DataMember(Name = "seqId")]
    public long? SequenceId { get; set; }

    [DataMember(Name = "prevSeqId")]
    public long? PreviousSequenceId { get; set; }

    [JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
    [DataMember(Name = "ts")]
    public long Timestamp { get; set; }
}
