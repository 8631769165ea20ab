/*
 * Holds one spot ticker socket message, binding symbol, price change, change percentage, last
 * price, turnover and best bid and ask from single-letter keys.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Spot;

[DataContract]
internal sealed record BingXSpotTickerMessage
{
    [DataMember(Name = "s")]
    [JsonCustomSerializer<SpanStringPoolConverter>]
    public string Symbol { get; set; } = string.Empty;
    
    [DataMember(Name = "p")]
    public decimal PriceChange { get; set; }
    
    /// <summary>
    /// Capital P is a separate key from lowercase p, and only this decimal has its own converter;
    /// the others use SpanJson's default decimal reading.
    /// </summary>
    [DataMember(Name = "P")]
    [JsonCustomSerializer<SpanPercentageDecimalConverter>]
    public decimal PriceChangePercentage { get; set; }
    
    [DataMember(Name = "c")]
    public decimal LastPrice { get; set; }
    
    [DataMember(Name = "q")]
    public decimal Turnover { get; set; }
    
    [DataMember(Name = "B")]
    public decimal BestBid { get; set; }
    
    [DataMember(Name = "A")]
    public decimal BestAsk { get; set; }
}
