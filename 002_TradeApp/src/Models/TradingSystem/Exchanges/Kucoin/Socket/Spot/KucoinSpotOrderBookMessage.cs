/*
 * Models an order book change message with a symbol, a sequence range, a timestamp and lists of
 * bid and ask changes. A custom formatter parses each side's array into KucoinSpotOrderBookChange
 * values. Each value carries a price, a quantity and its own sequence number.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using Braroro;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;

/// <summary>
/// Immutable value for one price level change, keeping price and quantity as RawDecimal values
/// together with the sequence of that change.
/// </summary>
internal readonly struct KucoinSpotOrderBookChange {
    public KucoinSpotOrderBookChange(RawDecimal price, RawDecimal quantity, long sequence) {
        Price = price;
        Quantity = quantity;
        Sequence = sequence;
    }

    public RawDecimal Price { get; }
    
    public RawDecimal Quantity { get; }
    
    public long Sequence { get; }
}

/// <summary>
/// Both lists are declared with default!, so they stay null if the JSON omits "bids" or "asks".
/// </summary>
internal sealed class KucoinSpotOrderBookMessageChanged {
    [DataMember(Name = "bids")]
    [JsonCustomSerializer(typeof(KucoinSpotOrderBookSocketArrayFormatter))]
    public List<KucoinSpotOrderBookChange> Bids { get; set; } = default!;
    
    [JsonCustomSerializer(typeof(KucoinSpotOrderBookSocketArrayFormatter))]
    [DataMember(Name = "asks")]
    public List<KucoinSpotOrderBookChange> Asks { get; set; } = default!;
}

internal sealed record KucoinSpotOrderBookMessage : KucoinSocketMessage {
    public KucoinSpotOrderBookMessage() {
        Symbol = string.Empty;
    }

    [DataMember(Name = "sequenceStart")]
    public long SequenceStart { get; set; }
    
    [DataMember(Name = "sequenceEnd")]
    public long SequenceEnd { get; set; }
    
    [DataMember(Name = "time")]
    public long Timestamp { get; set; }
    
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }
    
    /// <summary>
    /// Changes also uses default! and stays null when the "changes" field is absent.
    /// </summary>
    [DataMember(Name = "changes")]
    public KucoinSpotOrderBookMessageChanged Changes { get; set; } = default!;
}
