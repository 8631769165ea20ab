/*
 * Three message severities, numbered 0 to 2 implicitly in declaration order.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum BraroroMessageLevel
{
    INFO,
    WARNING,
    CRITICAL
}
