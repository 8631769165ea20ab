/*
 * Maps one currency's balance message. The currency name is decoded through a string-pool
 * converter, and both balances through a span-based decimal converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

internal sealed record KucoinSpotAccountMessage {
    /// <summary>
    /// Asset starts empty rather than null when the field is absent.
    /// </summary>
    public KucoinSpotAccountMessage() {
        Asset = string.Empty;
    }

    [DataMember(Name = "currency")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Asset { get; set; }
    
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "available")]
    public decimal AvailableBalance { get; set; }
    
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "total")]
    public decimal TotalBalance { get; set; }
}
