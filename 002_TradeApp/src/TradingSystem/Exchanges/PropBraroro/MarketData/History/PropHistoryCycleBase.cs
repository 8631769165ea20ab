/*
 * Base unit for Prop history bar cycles, ranging from seconds to days.
 */
namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History;

internal enum PropHistoryCycleBase
{
    Second,
    Minute,
    Hour,
    Day
}
