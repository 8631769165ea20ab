/*
 * Origin of a price level: CHART, ORDER_BOOK or ALL, implicitly numbered 0 to 2.
 */
namespace TradeApp.Models.TradingSystem.Enums;

public enum BraroroPriceLevelSource
{
    CHART,
    ORDER_BOOK,
    ALL
}
