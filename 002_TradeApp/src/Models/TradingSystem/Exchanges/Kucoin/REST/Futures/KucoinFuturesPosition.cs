/*
 * Holds one KuCoin futures position read from JSON, with each property bound to its wire key
 * through DataMember. Only Symbol goes through a custom converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

/// <summary>
/// <a href="https://www.kucoin.com/docs-new/rest/futures-trading/positions/get-position-list"/>
/// </summary>
internal sealed record KucoinFuturesPosition
{
    [JsonCustomSerializer (typeof(SpanStringPoolConverter))]
    [DataMember (Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember (Name = "avgEntryPrice")]
    public decimal EntryPrice { get; set; }

    [DataMember (Name = "unrealisedPnl")]
    public decimal UnrealizedPnl { get; set; }

    [DataMember (Name = "currentQty")]
    public int ContractQuantity { get; set; }

    /// <summary>
    /// Nullable, so a missing or null value stays null instead of becoming zero.
    /// </summary>
    [DataMember (Name = "delevPercentage")]
    public double? AdlPercentage { get; set; }

    /// <summary>
    /// The wire key leverage is read into CrossLeverage and realLeverage into IsolatedLeverage, so
    /// keep these pairings when renaming either property.
    /// </summary>
    [DataMember (Name = "leverage")]
    public decimal CrossLeverage { get; set; }

    [DataMember (Name = "realLeverage")]
    public decimal IsolatedLeverage { get; set; }
}
