/*
 * Bybit stream message kind: a full snapshot or an incremental delta.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitTopicType
{
    snapshot,
    delta
}
