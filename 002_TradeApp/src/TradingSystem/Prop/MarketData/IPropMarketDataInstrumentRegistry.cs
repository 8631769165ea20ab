/*
 * Takes a full instrument list to replace the registry's current instruments.
 */
using System.Collections.Generic;
using TradeApp.TradingSystem.Prop.Instruments;

namespace TradeApp.TradingSystem.Prop.MarketData;

internal interface IPropMarketDataInstrumentRegistry
{
    void ReplaceInstruments(IReadOnlyList<PropBraroroSymbol> instruments);
}
