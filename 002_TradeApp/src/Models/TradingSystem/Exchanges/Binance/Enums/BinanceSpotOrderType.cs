/*
 * Binance spot order types. UNKNOWN is 0, and the stop kinds are named STOP_LOSS and
 * STOP_LOSS_LIMIT, not STOP.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

public enum BinanceSpotOrderType
{
    UNKNOWN = 0,
    LIMIT = 1,
    MARKET = 2,
    STOP_LOSS = 3,
    STOP_LOSS_LIMIT = 4,
    TAKE_PROFIT = 5,
    TAKE_PROFIT_LIMIT = 6,
    LIMIT_MAKER = 7
}
