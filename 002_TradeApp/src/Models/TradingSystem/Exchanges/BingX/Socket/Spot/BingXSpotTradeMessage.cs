/*
 * Holds one spot trade socket message, binding symbol, price, quantity, trade time and a maker
 * flag from single-letter keys.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Spot;

[DataContract]
internal sealed record BingXSpotTradeMessage
{
    [DataMember(Name = "s")]
    [JsonCustomSerializer<SpanStringPoolConverter>]
    public string Symbol { get; set; } = string.Empty;
    
    [DataMember(Name = "p")]
    [JsonCustomSerializer<SpanDecimalConverter>]
    public decimal Price { get; set; }
    
    [DataMember(Name = "q")]
    [JsonCustomSerializer<SpanDecimalConverter>]
    public decimal Quantity { get; set; }
    
    [DataMember(Name = "T")]
    [JsonCustomSerializer<SpanDateTimeFromLongConverter>]
    public DateTime TradeTime { get; set; }
    
    /// <summary>
    /// Read directly as a JSON boolean with no converter.
    /// </summary>
    [DataMember(Name = "m")]
    public bool BuyerIsMaker { get; set; }
}
