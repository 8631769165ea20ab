namespace TradeApp.Core.Bus.Messages.Notifications;

internal readonly struct ChartSignalLevelNotificationMessage
{
    /// <summary>
    /// Takes the level through IPriceLevel, unlike the order-book message, which needs the concrete
    /// PriceLevel type.
    /// </summary>
    public ChartSignalLevelNotificationMessage(TradeApp.Core.Interfaces.IPriceLevel level, TradeApp.Models.TradingSystem.Symbol symbol)
    {
        Level = level;
        Symbol = symbol;
    }

    /// <summary>
    /// Сигнальный уровень для которого нужно выполнить вброс.
    /// </summary>
    public TradeApp.Core.Interfaces.IPriceLevel Level { get; init; }
    
    /// <summary>
    /// Инструмент уровня.
    /// </summary>
    public TradeApp.Models.TradingSystem.Symbol Symbol { get; init; }
}
