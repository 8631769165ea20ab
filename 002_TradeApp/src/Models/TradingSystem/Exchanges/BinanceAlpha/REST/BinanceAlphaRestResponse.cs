/*
 * Generic envelope whose only member, Data, receives the payload found under the JSON "data" key.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;

[PublicAPI]
internal sealed record BinanceAlphaRestResponse<T>
{
    [DataMember(Name = "data")]
    public T? Data { get; set; }
}
