/*
 * Event data carrying a symbol with its old and new step and tick sizes. IsStepChanged and
 * IsTickChanged are true only when the old and new values differ and the symbol's exchange is not
 * the one ExchangeType value they exclude; for that exchange both flags stay false even when the
 * sizes differ.
 */
using System;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Args;

internal sealed class SymbolSizesChangedEventArgs : EventArgs
{
    private readonly Symbol _symbol;
    private readonly decimal _oldStepSize;
    private readonly decimal _newStepSize;
    private readonly decimal _oldTickSize;
    private readonly decimal _newTickSize;

    public SymbolSizesChangedEventArgs(
        Symbol symbol, decimal oldStepSize, decimal newStepSize, decimal oldTickSize, decimal newTickSize)
    {
        Symbol = symbol;
        OldStepSize = oldStepSize;
        NewStepSize = newStepSize;
        OldTickSize = oldTickSize;
        NewTickSize = newTickSize;
    }

    public Symbol Symbol 
    { 
        get => _symbol; 
        init => _symbol = value;
    }

    public decimal OldStepSize 
    { 
        get => _oldStepSize; 
        init => _oldStepSize = value;
    }

    public decimal NewStepSize 
    { 
        get => _newStepSize; 
        init => _newStepSize = value;
    }

    public decimal OldTickSize 
    { 
        get => _oldTickSize; 
        init => _oldTickSize = value;
    }

    public decimal NewTickSize 
    { 
        get => _newTickSize; 
        init => _newTickSize = value;
    }

    /// <summary>
    /// An old step of 0.01 and a new step of 0.001 give true, unless the exchange is the excluded
    /// one.
    /// </summary>
    public bool IsStepChanged => Symbol.Exchange != ExchangeType.UpBit && OldStepSize != NewStepSize;

    public bool IsTickChanged => Symbol.Exchange != ExchangeType.UpBit && OldTickSize != NewTickSize;
}
