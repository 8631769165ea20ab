/*
 * SpanJson model of a single trade keyed by short field names. It is shaped like the socket
 * message type it derives from, and ToTick consumes it.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket;
using Braroro;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;

internal sealed record BinanceAlphaSpotTrade : BinanceAlphaSocketMessage
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    [DataMember(Name = "p")]
    public RawDecimal Price { get; set; }

    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    [DataMember(Name = "q")]
    public RawDecimal Quantity { get; set; }

    /// <summary>
    /// The "T" value arrives as a long and the converter turns it into a DateTime.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember(Name = "T")]
    public DateTime TradeTime { get; set; }

    /// <summary>
    /// True means the buyer was the resting maker order, which ToTick maps to a Sell when no prior
    /// tick state exists.
    /// </summary>
    [DataMember(Name = "m")]
    public bool IsBuyerMarketMaker { get; set; }
}
