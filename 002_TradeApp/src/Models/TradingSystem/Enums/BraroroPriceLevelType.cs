namespace TradeApp.Models.TradingSystem.Enums;


/// <summary>
/// SIMPLE is 0 and the default; SIGNAL is 1 and SERVER_ALERT is 2 by position.
/// </summary>
public enum BraroroPriceLevelType
{
    SIMPLE,
    SIGNAL,
    SERVER_ALERT,
    // Simple level and server alert at once.
    BOTH
}
