/*
 * Execution type of a Binance order report. Unknown takes 0, and the real types run from 1 to 8.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

enum BinanceExecutionType
{
    Unknown = 0,
    NEW = 1,
    CANCELED = 2,
    REPLACED = 3,
    REJECTED = 4,
    TRADE = 5,
    EXPIRED = 6,
    AMENDMENT = 7,
    CALCULATED = 8
}
