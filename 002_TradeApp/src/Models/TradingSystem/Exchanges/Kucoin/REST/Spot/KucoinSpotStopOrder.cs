/*
 * Maps one stop order entry from the JSON onto typed properties. Prices and sizes go through
 * SpanDecimalConverter, type and status through SpanEnumFromStringConverter, createdAt through
 * SpanDateTimeFromLongConverter and the symbol through SpanStringPoolConverter.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

internal sealed record KucoinSpotStopOrder
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "id")]
    public string Id { get; set; } = string.Empty;

    [DataMember(Name = "clientOid")]
    public string ClientOrderId { get; set; } = string.Empty;

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "stopPrice")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal StopPrice { get; set; }

    /// <summary>
    /// Quantity and FundsQuantity are independent JSON fields; neither is derived from the other
    /// here.
    /// </summary>
    [DataMember(Name = "size")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    [DataMember(Name = "funds")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal FundsQuantity { get; set; }

    [DataMember(Name = "type")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinOrderType>))]
    public KucoinOrderType Type { get; set; }

    /// <summary>
    /// Side names no converter, unlike Type and Status, so SpanJson's default enum formatting reads
    /// it.
    /// </summary>
    [DataMember(Name = "side")]
    public KucoinOrderSide Side { get; set; }

    [DataMember(Name = "status")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinStopOrderStatus>))]
    public KucoinStopOrderStatus Status { get; set; }

    /// <summary>
    /// How the createdAt number becomes a DateTime is decided in the converter, not here.
    /// </summary>
    [DataMember(Name = "createdAt")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }
}
