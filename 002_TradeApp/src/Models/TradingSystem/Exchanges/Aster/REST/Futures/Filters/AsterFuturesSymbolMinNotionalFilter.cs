/*
 * Reads the "notional" value from a parsed map and stores it on a symbol as its minimum notional.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures.Filters;

internal sealed record AsterFuturesSymbolMinNotionalFilter : AsterFuturesSymbolFilter
{
    [DataMember(Name = "notional")]
    public decimal MinNotional { get; set; }

    public static AsterFuturesSymbolMinNotionalFilter Deserialize(Dictionary<string, object> values)
    {
        return new AsterFuturesSymbolMinNotionalFilter()
        {
            MinNotional = NumericUtility.ParseDecimal(values["notional"].ToString())
        };
    }
    
    /// <summary>
    /// The value passes through the symbol's GetLongPrice rather than being copied raw like the
    /// quantity limits.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
       symbol.MinNotional = symbol.GetLongPrice(MinNotional);
    }
}
