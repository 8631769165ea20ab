/*
 * Groups symbol entries into arrays keyed by string, read from the JSON "symbols" object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

internal sealed record MexcBrowserSymbols
{

    [DataMember(Name = "symbols")]
    public Dictionary<string, MexcBrowserSymbol[]> Symbols { get; set; }
}
