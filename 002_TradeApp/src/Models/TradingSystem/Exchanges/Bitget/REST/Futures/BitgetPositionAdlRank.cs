/*
 * Holds a Bitget futures position's auto-deleveraging rank, keyed by symbol and hold side.
 */
using SpanJson;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed record BitgetPositionAdlRank
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Rank is a nullable decimal read through its own converter.
    /// </summary>
    [DataMember(Name = "rank")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Rank { get; set; }

    [DataMember(Name = "holdSide")]
    public BitgetPositionSide PositionSide { get; set; }
}
