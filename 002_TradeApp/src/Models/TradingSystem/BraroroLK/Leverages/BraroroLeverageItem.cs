/*
 * One symbol's leverage settings as received in a leverages response. DataMember attributes map
 * each property to its JSON field name. The string and list properties start as empty values
 * rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Leverages;

namespace TradeApp.Models.TradingSystem.BraroroLK.Leverages;

internal sealed record BraroroLeverageItem
{
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "leverage")]
    public int Leverage { get; set; }

    /// <summary>
    /// Nullable, unlike Leverage, so a cross value that is absent or null can be kept as null
    /// rather than zero.
    /// </summary>
    [DataMember(Name = "leverage_cross")]
    public decimal? LeverageCross { get; set; }

    [DataMember(Name = "min_leverage")]
    public decimal MinLeverage { get; set; }

    [DataMember(Name = "max_leverage")]
    public decimal MaxLeverage { get; set; }

    [DataMember(Name = "marginType")]
    public string MarginType { get; set; } = string.Empty;

    /// <summary>
    /// The JSON key "brackets" fills the risk tier list.
    /// </summary>
    [DataMember(Name = "brackets")]
    public List<BraroroRiskTier> RiskTiers { get; set; } = [];

    [DataMember(Name = "locked")]
    public bool Locked { get; set; }
}
