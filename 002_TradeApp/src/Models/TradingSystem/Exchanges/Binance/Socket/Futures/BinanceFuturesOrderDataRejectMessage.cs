/*
 * Holds a rejected futures order's symbol, id and reason, bound from keys s, i and r; strings
 * default to empty, not null.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

internal sealed record BinanceFuturesOrderDataRejectMessage
{
    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "i")]
    public long OrderId { get; set; }

    [DataMember(Name = "r")]
    public string Reason { get; set; } = string.Empty;
}
