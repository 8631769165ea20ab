/*
 * Holds a list of candles whose whole-record JSON is read by BinanceKlineDataFormatter. The list
 * starts empty rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Binance.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST;

[JsonCustomSerializer(typeof(BinanceKlineDataFormatter))]
sealed record BinanceKlineData
{
    [DataMember(Name = "klineData")] public List<BinanceKlineItem> KlineData { get; set; } = new List<BinanceKlineItem>();
}
