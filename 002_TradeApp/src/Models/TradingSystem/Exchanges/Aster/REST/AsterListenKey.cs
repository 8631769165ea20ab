/*
 * Deserialization target for one JSON field, listenKey, kept as a string that starts empty.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

[DataContract]
internal sealed record AsterListenKey
{
    [DataMember(Name = "listenKey")] public string ListenKey { get; set; } = string.Empty;
}
