/*
 * Reads the upper and lower price multipliers from a parsed map and copies them unchanged onto a
 * futures symbol.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Braroro.Utils;
using MessagePack;


namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures.Filters;

internal sealed record AsterFuturesSymbolPercentPriceFilter : AsterFuturesSymbolFilter
{
    [DataMember(Name = "multiplierUp")]
    public decimal MultiplierUp { get; set; }
    
    [DataMember(Name = "multiplierDown")]
    public decimal MultiplierDown { get; set; }

    /// <summary>
    /// Both "multiplierUp" and "multiplierDown" must be present; a missing key throws from the
    /// dictionary indexer.
    /// </summary>
    public static AsterFuturesSymbolPercentPriceFilter Deserialize(Dictionary<string, object> values)
    {
        return new AsterFuturesSymbolPercentPriceFilter()
        {
            MultiplierUp = NumericUtility.ParseDecimal(values["multiplierUp"].ToString()),
            MultiplierDown = NumericUtility.ParseDecimal(values["multiplierDown"].ToString())
        };
    }
    
    /// <summary>
    /// The two writes are independent, so their order does not matter.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.MultiplierDown = MultiplierDown;
        symbol.MultiplierUp = MultiplierUp;
    }
}
