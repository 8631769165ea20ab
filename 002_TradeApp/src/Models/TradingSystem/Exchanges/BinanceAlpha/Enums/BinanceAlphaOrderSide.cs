/*
 * Side of a BinanceAlpha order: BUY is 0 and SELL is 1.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Enums;

enum BinanceAlphaOrderSide
{
    BUY = 0,
    SELL = 1,
}
