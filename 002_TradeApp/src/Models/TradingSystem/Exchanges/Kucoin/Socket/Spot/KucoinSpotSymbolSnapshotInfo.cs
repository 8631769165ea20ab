/*
 * Holds one spot symbol snapshot as read by SpanJson, where only Symbol uses a custom converter
 * and the other fields use default handling.
 */
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

internal sealed record KucoinSpotSymbolSnapshotInfo
{
    [DataMember(Name = "lastTradedPrice")] public decimal LastPrice { get; set; }
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))] public string Symbol { get; set; } = string.Empty;
    [DataMember(Name = "marketChange24h")] public KucoinMarketChange MarketChange24h { get; set; }
    /// <summary>
    /// The sell key fills the best ask and the buy key fills the best bid.
    /// </summary>
    [DataMember(Name = "sell")] public decimal BestAskPrice { get; set; }
    [DataMember(Name = "buy")] public decimal BestBidPrice { get; set; }
}
