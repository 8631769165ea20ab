/*
 * Describes one server entry from a KuCoin token reply: its endpoint and its ping interval, kept
 * as the int it arrives as.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;

[DataContract]
internal sealed class KucoinInstanceServer
{
    [DataMember(Name = "pingInterval")]
    public int PingInterval { get; set; }

    [DataMember(Name = "endpoint")]
    public string Endpoint { get; set; } = string.Empty;
}
