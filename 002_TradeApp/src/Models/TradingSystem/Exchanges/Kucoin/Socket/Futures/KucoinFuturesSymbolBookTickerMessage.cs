/*
 * Carries the best bid and ask prices for one futures symbol from the socket feed, each read
 * through the custom converter named on it; a missing price stays 0.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;

internal sealed record class KucoinFuturesSymbolBookTickerMessage
{

    [DataMember(Name = "bestBidPrice")]
    [JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
    public decimal BestBidPrice { get; set; }

    [DataMember(Name = "bestAskPrice")]
    [JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
    public decimal BestAskPrice { get; set; }

    [DataMember(Name = "symbol")]
    [JsonCustomSerializerAttribute(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;
}
