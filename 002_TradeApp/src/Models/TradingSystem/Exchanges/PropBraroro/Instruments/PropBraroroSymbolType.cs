/*
 * Prop instrument classes, with Unknown as the zero value.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;

internal enum PropBraroroSymbolType
{
    Unknown,
    Index,
    Future,
    Option,
    Stock,
    Forex
}
