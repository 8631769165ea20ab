/*
 * Event data that identifies a symbol load by exchange and symbol type only; both values are set
 * at construction through init-only properties, and no symbol list is carried.
 */
using System;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Args;

internal sealed class SymbolLoadedEventArgs : EventArgs
{
    private readonly ExchangeType _exchangeType;
    private readonly SymbolType _symbolType;
    
    public SymbolLoadedEventArgs(ExchangeType exchangeType, SymbolType symbolType)
    {
        ExchangeType = exchangeType;
        SymbolType = symbolType;
    }

    public ExchangeType ExchangeType 
    { 
        get => _exchangeType; 
        init => _exchangeType = value;
    }

    public SymbolType SymbolType 
    { 
        get => _symbolType;
        init => _symbolType = value;
    }
}
