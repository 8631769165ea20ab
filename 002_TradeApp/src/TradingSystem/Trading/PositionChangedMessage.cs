/*
 * Reports a changed position; the new and reversed flags are set after construction.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed class PositionChangedMessage(Position position)
{
    public Position Position { get; } = position;

    public bool IsNew { get; set; }

    public bool IsReversed { get; set; }
}
