/*
 * Holds a KuCoin connect token and the instance servers that come with it. Servers starts as an
 * empty array rather than null.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;

[DataContract]
internal sealed class KucoinToken
{
    [DataMember(Name = "token")]
    public string Token { get; set; } = string.Empty;

    [DataMember(Name = "instanceServers")]
    public KucoinInstanceServer[] Servers { get; set; } = [];
}
