/*
 * Aster filter kinds. The numbering differs from Binance: LOT_SIZE is 1 here but 2 there.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

enum AsterSymbolFilterType
{
    PRICE_FILTER = 0,
    LOT_SIZE = 1,
    MARKET_LOT_SIZE = 2,
    MAX_NUM_ORDERS = 3,
    MIN_NOTIONAL = 4,
    PERCENT_PRICE = 5,
    NOTIONAL = 6,
}
