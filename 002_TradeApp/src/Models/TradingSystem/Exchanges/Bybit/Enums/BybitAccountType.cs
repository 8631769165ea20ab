/*
 * Bybit account types. Unknown is 0, then CONTRACT through UNIFIED.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitAccountType
{
    Unknown = 0,
    CONTRACT = 1,
    SPOT = 2,
    INVESTMENT = 3,
    COPYTRADING = 4,
    OPTION = 5,
    FUND = 6,
    UNIFIED = 7
}
