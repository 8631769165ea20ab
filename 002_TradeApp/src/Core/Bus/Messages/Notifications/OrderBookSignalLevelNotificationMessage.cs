using TradeApp.Models.TradingSystem.PriceLevels;

namespace TradeApp.Core.Bus.Messages.Notifications;

internal readonly struct OrderBookSignalLevelNotificationMessage
{
    /// <summary>
    /// Takes the concrete PriceLevel, while the chart signal message accepts any IPriceLevel
    /// implementation.
    /// </summary>
    public OrderBookSignalLevelNotificationMessage(PriceLevel level, TradeApp.Models.TradingSystem.Symbol symbol)
    {
        Level = level;
        Symbol = symbol;
    }

    /// <summary>
    /// Сигнальный уровень для которого нужно выполнить вброс.
    /// </summary>
    public PriceLevel Level { get; init; } 
    
    /// <summary>
    /// Инструмент уровня.
    /// </summary>
    public TradeApp.Models.TradingSystem.Symbol Symbol { get; init; }
}
