/*
 * Binance filter kinds, numbered 0 to 11. The numbering differs from Aster: MIN_NOTIONAL is 4 in
 * both, but LOT_SIZE is 2 here and 1 there.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

public enum BinanceSymbolFilterType
{
    PRICE_FILTER = 0,
    PERCENT_PRICE = 1,
    LOT_SIZE = 2,
    MARKET_LOT_SIZE = 3,
    MIN_NOTIONAL = 4,
    MAX_NUM_ORDERS = 5,
    MAX_POSITION = 6,
    PERCENT_PRICE_BY_SIDE = 7,
    TRAILING_DELTA = 8,
    NOTIONAL = 9,
    MAX_NUM_ALGO_ORDERS = 10,
    ICEBERG_PARTS = 11,
}
