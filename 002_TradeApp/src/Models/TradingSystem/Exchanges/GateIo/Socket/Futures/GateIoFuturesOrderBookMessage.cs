/*
 * Deserializes a Gate.io futures order book socket message, mapping its short JSON keys to
 * properties by DataMember name.
 */
using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;

internal sealed record GateIoFuturesOrderBookMessage
{

    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
            public string Contract { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a message lacking the full key leaves it null, not false.
    /// </summary>
    [DataMember(Name = "full")]
            public bool? IsSnapshot { get; set; }

    [DataMember(Name = "u")]
    public  long LastUpdateId { get; set; }

    /// <summary>
    /// Keys U and u differ only by case and bound this message's update ids.
    /// </summary>
    [DataMember(Name = "U")]
    public  long FirstUpdateId { get; set; }


    /// <summary>
    /// Bids and asks start as empty arrays, not null.
    /// </summary>
    [DataMember(Name = "b")]
    public GateIoOrderBookEntry[] Bids { get; set; } = [];
    
    [DataMember(Name = "a")]
    public GateIoOrderBookEntry[] Asks { get; set; } = [];
    
}
