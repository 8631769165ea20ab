/*
 * Bitget contract status in wire spelling. Unknown is 0 and the default.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

enum BitgetContractStatus
{
    Unknown = 0,
    normal = 1,
    maintain = 2,
    limit_open = 3,
    restrictedAPI = 4,
    listed = 5,
}
