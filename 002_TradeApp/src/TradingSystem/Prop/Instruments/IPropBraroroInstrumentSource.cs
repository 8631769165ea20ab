/*
 * Lists known instruments with a change event and a lookup by symbol; a separate enum classifies
 * instrument types.
 */
using System;
using System.Collections.Generic;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Prop.Instruments;

internal enum PropBraroroSymbolType
{
    /// <summary>
    /// Zero is the default, so an unset value reads as Unknown.
    /// </summary>
    Unknown = 0,
    Index,
    Future,
    Option,
    Stock,
    Forex,
}

internal interface IPropBraroroInstrumentSource
{
    event EventHandler InstrumentsChanged;

    IReadOnlyList<PropBraroroSymbol> Instruments { get; }

    bool TryGetBySymbol(Symbol symbol, out PropBraroroSymbol instrument);
}
