/*
 * Event data carrying the one Symbol a listing event concerns, set once at construction.
 */
using System;

namespace TradeApp.Models.TradingSystem.Args;

internal sealed class ListingEventArgs : EventArgs
{
    private readonly Symbol _symbol;

    public ListingEventArgs(Symbol symbol)
    {
        Symbol = symbol;
    }

    public Symbol Symbol
    {
        get => _symbol;
        init => _symbol = value;
    }
}
