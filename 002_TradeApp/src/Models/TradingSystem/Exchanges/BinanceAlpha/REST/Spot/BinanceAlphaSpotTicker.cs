/*
 * SpanJson model of a spot ticker response. It reads the symbol from key "s", the last price as a
 * RawDecimal through a custom converter, and an optional last trade id.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro;
using Braroro.JSON;

#nullable enable

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;

internal sealed record class BinanceAlphaSpotTicker
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "lastPrice")]
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    public RawDecimal LastPrice { get; set; }

    /// <summary>
    /// This is nullable, so it stays null when the response omits lastId.
    /// </summary>
    [DataMember(Name = "lastId")]
    public long? LastTradeId { get; set; }
}
