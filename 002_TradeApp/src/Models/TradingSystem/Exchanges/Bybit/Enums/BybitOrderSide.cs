/*
 * Side of a Bybit order: Buy is 0 and Sell is 1.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

enum BybitOrderSide
{
    Buy = 0,
    Sell = 1,
}
