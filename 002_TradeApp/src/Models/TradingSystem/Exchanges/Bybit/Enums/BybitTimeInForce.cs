/*
 * Bybit time in force. Unknown is 0, then GTC through PostOnly.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitTimeInForce
{
    Unknown = 0,
    GTC = 1,
    IOC = 2,
    FOK = 3,
    PostOnly = 4
}
