/*
 * Reads the spot symbol's upper and lower price multipliers from a parsed map and copies them onto
 * the symbol without conversion.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Braroro.Utils;
using MessagePack;


namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot.Filters;

internal sealed record AsterSpotSymbolPercentPriceFilter : AsterSpotSymbolFilter
{
    [DataMember(Name = "multiplierUp")]
    public decimal MultiplierUp { get; set; }
    
    [DataMember(Name = "multiplierDown")]
    public decimal MultiplierDown { get; set; }

    /// <summary>
    /// A missing "multiplierUp" or "multiplierDown" key throws KeyNotFoundException from the
    /// dictionary indexer.
    /// </summary>
    public static AsterSpotSymbolPercentPriceFilter Deserialize(Dictionary<string, object> values)
    {
        return new AsterSpotSymbolPercentPriceFilter()
        {
            MultiplierUp = NumericUtility.ParseDecimal(values["multiplierUp"].ToString()),
            MultiplierDown = NumericUtility.ParseDecimal(values["multiplierDown"].ToString())
        };
    }
    
    /// <summary>
    /// The multipliers are written as decimals, not passed through GetLongPrice like the price
    /// limits.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.MultiplierDown = MultiplierDown;
        symbol.MultiplierUp = MultiplierUp;
    }
}
