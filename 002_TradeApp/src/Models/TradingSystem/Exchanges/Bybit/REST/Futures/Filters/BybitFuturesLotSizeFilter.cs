/*
 * Holds the futures lot-size filter as read from Bybit's instrument JSON. Each property is bound
 * to its JSON field by its DataMember name and parsed as a decimal through SpanDecimalConverter.
 * All four properties are required, so any object initializer in code must set every one of them.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures.Filters;

/// <summary>
/// Фильтр количества
/// </summary>
sealed record BybitFuturesLotSizeFilter // Для ускорения сериализации/десериализации
{
    [DataMember(Name = "qtyStep")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public required decimal QuantityStep { get; set; }

    [DataMember(Name = "minOrderQty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public required decimal MinOrderQuantity { get; set; }

    [DataMember(Name = "maxOrderQty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public required decimal MaxOrderQuantity { get; set; }

    [DataMember(Name = "minNotionalValue")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public required decimal MinNotional { get; set; }
}
