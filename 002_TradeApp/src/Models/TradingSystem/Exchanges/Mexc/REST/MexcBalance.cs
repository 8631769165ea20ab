/*
 * Holds one asset's balance, with the free and locked amounts read into decimals through a custom
 * converter.
 */
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;

internal sealed record MexcBalance
{

    [DataMember(Name = "asset")]
    public string Asset { get; set; } = string.Empty;

    [DataMember(Name = "free")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Available { get; set; }

    [DataMember(Name = "locked")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Locked { get; set; }

    /// <summary>
    /// Total is recomputed on each read, so free 1.5 and locked 0.5 give 2.0.
    /// </summary>
    public decimal Total => Available + Locked;
}
