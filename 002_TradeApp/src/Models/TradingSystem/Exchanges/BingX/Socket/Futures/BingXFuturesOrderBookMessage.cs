/*
 * Holds one futures order book socket message, binding an update action, bid and ask entry arrays,
 * an update id and an optional time.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Futures;

[DataContract]
internal sealed record BingXFuturesOrderBookMessage
{
    [DataMember(Name = "action")]
    [JsonCustomSerializer<SpanEnumFromStringConverter<BingXOrderBookUpdateType>>]
    public BingXOrderBookUpdateType Action { get; set; }
    
    /// <summary>
    /// Both arrays start empty, so a message lacking either key yields no entries rather than null.
    /// </summary>
    [DataMember(Name = "bids")]
    public BingXFuturesOrderBookEntry[] Bids { get; set; } = [];
    
    [DataMember(Name = "asks")]
    public BingXFuturesOrderBookEntry[] Asks { get; set; } = [];
    
    [DataMember(Name = "lastUpdateId")]
    public long LastUpdateID { get; set; }
    
    /// <summary>
    /// Stays null when the message carries no time key.
    /// </summary>
    [DataMember(Name = "time")]
    public long? Timestamp { get; set; }
}
