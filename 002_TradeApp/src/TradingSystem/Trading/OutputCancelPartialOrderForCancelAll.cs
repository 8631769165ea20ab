/*
 * Pairs a symbol with a ping value, both fixed after construction through init-only properties.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed class OutputCancelPartialOrderForCancelAll(Symbol symbol, uint ping)
{
    public Symbol Symbol { get; init; } = symbol;

    public uint Ping { get; init; } = ping;
}
