/*
 * Holds the order-quantity limits and base precision of a Bybit spot lot-size filter, with each
 * decimal read by SpanDecimalConverter under its JSON key.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Spot.Filters;

internal sealed record BybitSpotLotSizeFilter
{

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "basePrecision")]
    public decimal BasePrecision { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "minOrderQty")]
    public decimal MinOrderQuantity { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "maxOrderQty")]
    public decimal MaxOrderQuantity { get; set; }
}
