/*
 * Side of an Aster order: BUY is 0 and SELL is 1.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

enum AsterOrderSide
{
    BUY = 0,
    SELL = 1,
}
