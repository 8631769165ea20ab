/*
 * Wraps a list of kline items, with the whole record read and written by the custom
 * AsterKlineDataFormatter; the list starts empty.
 */
using GarteVia.TradingSystem.Exchanges.Aster.JsonFormatters;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

[JsonCustomSerializer(typeof(AsterKlineDataFormatter))]
internal sealed record AsterKlineData
{
    [DataMember(Name = "klineData")]
    public List<AsterKlineItem> KlineData { get; set; } = [];
}
