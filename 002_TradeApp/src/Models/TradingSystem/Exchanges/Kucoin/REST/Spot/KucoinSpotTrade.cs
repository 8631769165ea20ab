/*
 * Maps one trade from the JSON: price and size use SpanDecimalConverter, time uses
 * SpanDateTimeFromLongConverter, and side uses SpanJson's default enum handling because it names
 * no converter.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

internal sealed record KucoinSpotTrade
{
    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "size")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    [DataMember(Name = "side")]
    public KucoinOrderSide Side { get; set; }

    [DataMember(Name = "time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime Timestamp { get; set; }
}
