/*
 * Holds one futures socket message whose single-letter keys SpanJson binds by DataMember name to
 * event type, time, symbol and price.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Futures;

[DataContract]
internal sealed record BingXFuturesMarkPriceMessage
{
    [DataMember(Name = "e")]
    public string EventType { get; set; } = string.Empty;
    
    /// <summary>
    /// Capital E is a separate key from lowercase e, so the time and type fields never collide.
    /// </summary>
    [DataMember(Name = "E")]
    public long EventTime { get; set; }
    
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;
    
    [DataMember(Name = "p")]
    [JsonCustomSerializer<SpanDecimalConverter>]
    public decimal MarkPrice { get; set; }
}
