/*
 * Spot-side AsterOrderBook with no members of its own; the private copy constructor lets with
 * expressions copy the base state through base(original).
 */
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;

internal sealed record AsterSpotOrderBook : AsterOrderBook
{
    public AsterSpotOrderBook() { }
    private AsterSpotOrderBook(AsterSpotOrderBook original) : base(original) { }
}
