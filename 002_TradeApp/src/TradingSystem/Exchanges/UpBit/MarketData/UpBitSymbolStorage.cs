/*
 * Gives each UpBit symbol a tick size and step size taken from another exchange's spot market with
 * the same base asset quoted in USDT. Exchanges are scanned in ExchangeStorage order, skipping the
 * BitgetBraroro type, and the first match wins. Symbols with no match get 0.0001 for both sizes.
 */
using System;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;

namespace TradeApp.TradingSystem.Exchanges.UpBit.MarketData;

internal sealed class UpBitSymbolStorage : ExchangeSymbolStorage
{
    /************************************************************************************************************************/

    public UpBitSymbolStorage(ExchangeType exchangeType) : base(exchangeType)
    {

    }

    /************************************************************************************************************************/

    public override void BeforeLoaded()
    {
        UpdateSymbolsSizes(GetSymbols(true));
    }

    /************************************************************************************************************************/

    public void UpdateSymbolsSizes(Symbol[] upBitSymbols)
    {
        foreach (var upBitSymbol in upBitSymbols)
        {
            bool found = false;
            // The outer loop runs once per UpBit symbol, so every exchange's symbol list is
            // fetched again for each one.
            foreach (var exchange in TradingCore.ExchangeStorage)
            {
                if (exchange.Type == ExchangeType.BitgetBraroro) continue;

                var symbols = exchange.MarketDataProvider.Storage.GetSymbols(true);
                Symbol? matchSymbol = null;
                foreach (var s in symbols)
                {
                    // Asset names are compared ordinally, so a difference in case prevents a
                    // match.
                    if (string.Equals(s.BaseAsset, upBitSymbol.BaseAsset, StringComparison.Ordinal) &&
                        string.Equals(s.QuoteAsset, "USDT", StringComparison.Ordinal) &&
                        s.Type == SymbolType.Spot)
                    { matchSymbol = s; break; }
                }

                // Once a match is found, the remaining exchanges are not examined for this symbol.
                if (matchSymbol != null)
                {
                    upBitSymbol.TickSize = matchSymbol.TickSize;
                    upBitSymbol.StepSize = matchSymbol.StepSize;
                    found = true;
                    break;
                }
            }
            if (!found) { upBitSymbol.TickSize = 0.0001m; upBitSymbol.StepSize = 0.0001m; }
        }
    }

    /************************************************************************************************************************/
}
