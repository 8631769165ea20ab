/*
 * Event data carrying the one Symbol a pretrading event concerns, set once at construction.
 */
using System;

namespace TradeApp.Models.TradingSystem.Args;

internal sealed class PretradingEventArgs : EventArgs
{
    private readonly Symbol _symbol;

    public PretradingEventArgs(Symbol symbol)
    {
        Symbol = symbol;
    }

    public Symbol Symbol
    {
        get => _symbol;
        init => _symbol = value;
    }
}
