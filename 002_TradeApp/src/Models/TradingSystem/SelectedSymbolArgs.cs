/*
 * Holds an exchange user connection and a symbol together as one immutable value, so both can be
 * passed as a single argument.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem;

internal readonly struct SelectedSymbolArgs
{
    public SelectedSymbolArgs(IExchangeUserConnection conection, Symbol symbol)
    {
        Connection = conection;
        Symbol = symbol;
    }

    public IExchangeUserConnection Connection { get; }
    public Symbol Symbol { get; }
}
