/*
 * Holds the two identifiers of a KuCoin order reply, the exchange order id and the client order id
 * from "clientOid"; an absent field stays an empty string.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;

[DataContract]
internal sealed record KucoinOrderResponse
{
    [DataMember(Name = "orderId")]
    public string OrderId { get; set; } = string.Empty;

    [DataMember(Name = "clientOid")]
    public string ClientOrderId { get; set; } = string.Empty;
}
