/*
 * Holds the futures price filter, reading the tickSize, minPrice and maxPrice JSON fields as
 * decimals through SpanDecimalConverter. Every property is required, so code that builds one must
 * set all three.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures.Filters;

/// <summary>
/// Фильтр цены
/// </summary>
sealed record BybitFuturesPriceFilter // Для ускорения сериализации/десериализации
{
    [DataMember(Name = "tickSize")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public required decimal TickSize { get; set; }

    [DataMember(Name = "minPrice")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public required decimal MinPrice { get; set; }

    [DataMember(Name = "maxPrice")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public required decimal MaxPrice { get; set; }
}
