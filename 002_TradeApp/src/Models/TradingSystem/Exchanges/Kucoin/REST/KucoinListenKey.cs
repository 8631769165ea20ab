/*
 * Maps the "token" field of a KuCoin reply to a listen key string, which defaults to empty.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;

[DataContract]
internal sealed record KucoinListenKey
{
    [DataMember(Name = "token")]
    public string ListenKey { get; set; } = string.Empty;
}
