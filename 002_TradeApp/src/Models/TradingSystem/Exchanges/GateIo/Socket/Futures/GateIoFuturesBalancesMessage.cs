/*
 * Describes one futures balance update that SpanJson reads from a socket message. The currency
 * name goes through a pooling string converter instead of being read as a plain string.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;

using System.Runtime.Serialization;
using SpanJson;

[DataContract]
internal sealed record GateIoFuturesBalancesMessage
{
    [DataMember(Name = "balance")]
    public decimal Balance { get; set; }

    [DataMember(Name = "change")]
    public double Change { get; set; }

    [DataMember(Name = "currency")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    public string Asset { get; set; } = string.Empty;
}
