/*
 * Stroke style for a drawn line. SOLID is implicitly 0, the default value.
 */
namespace TradeApp.Models.TradingSystem.Enums;


public enum BraroroLineType
{
    SOLID,
    DASHED,
    DOTTED,
}
