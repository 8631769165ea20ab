/*
 * The same three outcomes, used when decoding Prop security updates.
 */
namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

internal enum PropSecurityDecodeStatus
{
    Applied,
    WaitingForSnapshot,
    SequenceGap
}
