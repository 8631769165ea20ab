/*
 * Reads a futures funding-rate entry from the JSON fields symbol, lastFundingRate and
 * nextFundingTime into a read-only record.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Futures;

[DataContract]
internal sealed record BingXFundingRate
{
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; init; } = string.Empty;
    
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "lastFundingRate")]
    public decimal FundingRate { get; init; }
    
    /// <summary>
    /// Kept as the raw long, with no converter.
    /// </summary>
    [DataMember(Name = "nextFundingTime")]
    public long NextFundingTime { get; init; }
}
