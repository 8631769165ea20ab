/*
 * Holds one leverage bracket and its notional cap. No custom converters are declared, so
 * SpanJson's default number handling applies.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

internal sealed record AsterFuturesRiskTier
{
    [DataMember(Name = "bracket")]
    public int Bracket { get; set; }

    [DataMember(Name = "initialLeverage")]
    public decimal MaxLeverage { get; set; }

    [DataMember(Name = "notionalCap")]
    public decimal NotionalCap { get; set; }
}
