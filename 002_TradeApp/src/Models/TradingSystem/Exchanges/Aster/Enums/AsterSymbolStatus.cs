/*
 * Trading state of an Aster symbol. Unknown is 0 and DELISTED is 6.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

enum AsterSymbolStatus
{
    Unknown = 0,
    PENDING_TRADING = 1,
    TRADING = 2,
    PRE_SETTLE = 3,
    SETTLING = 4,
    CLOSE = 5,
    DELISTED = 6
}
