/*
 * Holds the two identifiers returned for a modified order; both start as empty strings rather than
 * null.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

internal sealed record KucoinSpotOrderModifyResponse
{
    [DataMember(Name = "newOrderId")]
    public string NewOrderId { get; set; } = string.Empty;

    [DataMember(Name = "clientOid")]
    public string ClientOrderId { get; set; } = string.Empty;
}
