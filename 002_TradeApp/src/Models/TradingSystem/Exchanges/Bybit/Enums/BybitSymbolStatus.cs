/*
 * Bybit symbol state with implicit values. Unknown is 0 and Closed is 5.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitSymbolStatus
{
    Unknown,
    PreLaunch,
    Trading,
    Settling,
    Delivering,
    Closed,
}
