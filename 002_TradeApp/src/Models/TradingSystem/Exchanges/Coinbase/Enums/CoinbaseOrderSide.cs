/*
 * Coinbase order side. UNKNOWN_ORDER_SIDE is 0, BUY is 1 and SELL is 2.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;

public enum CoinbaseOrderSide
{
    UNKNOWN_ORDER_SIDE = 0,
    BUY = 1,
    SELL = 2,
}
