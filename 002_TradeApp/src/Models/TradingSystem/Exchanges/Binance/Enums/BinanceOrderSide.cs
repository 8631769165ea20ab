/*
 * Side of a Binance order: BUY is 0 and SELL is 1.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

enum BinanceOrderSide
{
    BUY = 0,
    SELL = 1,
}
