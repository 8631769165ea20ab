/*
 * Maps one leverage tier, matched by DataMember names, to a leverage and a maximum position.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Leverages;

internal sealed record BraroroRiskTier
{
    [DataMember(Name = "leverage")]
    public int Leverage { get; set; }

    [DataMember(Name = "max_position")]
    public decimal MaxPosition { get; set; }
}
