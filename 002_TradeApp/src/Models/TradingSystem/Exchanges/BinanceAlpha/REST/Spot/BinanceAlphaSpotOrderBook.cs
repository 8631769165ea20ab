/*
 * Order book snapshot read from JSON: an update id plus bid and ask lists. Each list is decoded by
 * BinanceOrderBookEntryArrayFormatter into RawDecimalOrderBookEntry items.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using JetBrains.Annotations;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Binance.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;

[PublicAPI]
internal sealed record BinanceAlphaSpotOrderBook
{
    [DataMember(Name = "lastUpdateId")]
    public long LastUpdateId { get; set; }

    /// <summary>
    /// Bids and Asks have no default, so they stay null until set, and callers must check for null.
    /// </summary>
    [DataMember(Name = "bids")]
    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry>? Bids { get; set; }

    [DataMember(Name = "asks")]
    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry>? Asks { get; set; }
}
