/*
 * Outcome of applying a Prop depth update: applied, waiting for a snapshot, or a sequence gap.
 */
namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

internal enum PropMarketDepthDecodeStatus
{
    Applied,
    WaitingForSnapshot,
    SequenceGap
}
