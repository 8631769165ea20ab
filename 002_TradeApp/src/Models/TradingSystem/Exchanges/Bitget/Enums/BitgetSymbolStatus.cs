/*
 * Bitget symbol status. Unknown is 0, then offline through halt.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

enum BitgetSymbolStatus
{
    Unknown = 0,
    offline = 1,
    gray = 2,
    online = 3,
    halt = 4,
}
