/*
 * Trigger kind for a price level. None is 0 and the default, and CROSSING is the only condition.
 */
namespace TradeApp.Models.TradingSystem.Enums;


public enum BraroroPriceLevelTriggerType
{
    None,
    CROSSING,
}
