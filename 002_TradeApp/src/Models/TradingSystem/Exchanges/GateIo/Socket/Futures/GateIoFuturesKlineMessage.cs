/*
 * Maps one futures candlestick from a socket message. The short JSON keys become named properties,
 * and prices are read through a decimal converter. The "n" field holds interval and contract
 * joined by an underscore, and two computed properties split it apart.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;

using System;
using System.Runtime.Serialization;
using SpanJson;

[DataContract] 
internal sealed record GateIoFuturesKlineMessage 
{
    [DataMember(Name = "t")] 
    public long OpenTime { get; set; }
    [DataMember(Name = "v")] 
    public long QuoteVolume { get; set; }
    [DataMember(Name = "c")] 
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal ClosePrice { get; set; }
    [DataMember(Name = "h")] 
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal HighPrice { get; set; }
    [DataMember(Name = "l")] 
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal LowPrice { get; set; }
    [DataMember(Name = "o")] 
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal OpenPrice { get; set; }
    [DataMember(Name = "n")] 
    public string Stream { get; set; } = string.Empty;

    /// <summary>
    /// Takes everything after the first underscore, so "1m_BTC_USDT" gives "BTC_USDT". With no
    /// underscore, IndexOf returns -1 and the whole string comes back.
    /// </summary>
    public string Contract => Stream[(Stream.IndexOf('_', StringComparison.Ordinal) + 1)..];
    /// <summary>
    /// Takes the text before the first underscore, so "1m_BTC_USDT" gives "1m". With no underscore
    /// the range end is -1, which throws.
    /// </summary>
    public string Interval => Stream[..Stream.IndexOf('_', StringComparison.Ordinal)];
}
