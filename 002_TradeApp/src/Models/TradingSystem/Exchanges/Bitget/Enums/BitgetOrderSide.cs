/*
 * Side of a Bitget order: buy is 0 and sell is 1.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

public enum BitgetOrderSide
{
    buy = 0,
    sell = 1
}
