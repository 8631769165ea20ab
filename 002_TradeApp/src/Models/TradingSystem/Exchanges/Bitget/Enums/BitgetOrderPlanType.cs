/*
 * Defines four plan kinds; ToString returns each member's snake_case name exactly as written.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

internal enum BitgetOrderPlanType
{
    normal_plan,
    pos_loss,
    pos_profit,
    profit_loss,
}
