/*
 * Holds one futures candle read from JSON. A custom converter parses its prices and volume to
 * decimal, and its open time stays a raw long. BingXKlineMapper turns it into a Kline.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Futures;

[DataContract]
internal sealed record BingXFuturesKline
{
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "open")]
    public decimal OpenPrice { get; init; }
    
    [DataMember(Name = "close")]
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal ClosePrice { get; init; }
    
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "high")]
    public decimal HighPrice { get; init; }
    
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "low")]
    public decimal LowPrice { get; init; }
    
    /// <summary>
    /// Stored as reported; the mapper runs it through ApplyContractValue before it reaches Kline.
    /// </summary>
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "volume")]
    public decimal Volume { get; init; }
    
    /// <summary>
    /// Read from the JSON key "time"; the mapper copies this long into Kline.StartTime without
    /// conversion.
    /// </summary>
    [DataMember(Name = "time")]
    public long Timestamp { get; init; }
}
