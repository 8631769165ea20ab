/*
 * Holds the API key permission string that KuCoin returns in the JSON field "permission"; it is
 * empty until set.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;

[DataContract]
internal sealed record KucoinApiKeyInfo
{
    [DataMember(Name = "permission")]
    public string Permissions { get; set; } = string.Empty;
}
