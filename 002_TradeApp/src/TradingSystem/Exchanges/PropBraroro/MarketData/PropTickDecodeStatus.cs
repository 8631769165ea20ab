/*
 * The same three outcomes, used when decoding Prop tick updates.
 */
namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

internal enum PropTickDecodeStatus
{
    Applied,
    WaitingForSnapshot,
    SequenceGap
}
