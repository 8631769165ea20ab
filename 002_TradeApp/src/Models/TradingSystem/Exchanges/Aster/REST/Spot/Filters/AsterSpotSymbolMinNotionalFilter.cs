/*
 * Reads a spot symbol's minimum notional and market-order flag, then sets the symbol's minimum
 * notional through its GetLongPrice conversion.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Braroro.JSON;
using Braroro.Utils;
using MessagePack;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot.Filters;

internal sealed record AsterSpotSymbolMinNotionalFilter : AsterSpotSymbolFilter
{
    [DataMember(Name = "minNotional")]
    public decimal MinNotional { get; set; }
    
    [DataMember(Name = "applyMinToMarket")]
    public bool ApplyToMarket { get; set; }

    /// <summary>
    /// Both keys must exist; the flag value is turned to text and parsed with
    /// SpanBoolFromStringConverter.Parse, so it need not already be a bool.
    /// </summary>
    public static AsterSpotSymbolMinNotionalFilter Deserialize(Dictionary<string, object> values)
    {
        return new AsterSpotSymbolMinNotionalFilter()
        {
           MinNotional = NumericUtility.ParseDecimal(values["minNotional"].ToString()),
           ApplyToMarket = SpanBoolFromStringConverter.Parse(values["applyMinToMarket"].ToString())
        };
    }
    
    public void Attach(ref Symbol symbol)
    {
       symbol.MinNotional = symbol.GetLongPrice(MinNotional);
    }
}
