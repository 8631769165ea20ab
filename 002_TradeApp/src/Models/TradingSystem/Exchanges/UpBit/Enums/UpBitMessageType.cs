/*
 * UpBit stream message kinds, either SNAPSHOT or REALTIME.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Enums;

internal enum UpBitMessageType
{
    SNAPSHOT,
    REALTIME
}
