/*
 * Record announcing that a symbol's position was removed; equality compares the symbol.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed record PositionRemovedMessage
{
    public PositionRemovedMessage(Symbol symbol)
    {
        Symbol = symbol;
    }

    public Symbol Symbol { get; }
}
