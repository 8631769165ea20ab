/*
 * Reads spot price bounds and tick size from a parsed map; Attach stores the tick size raw and
 * converts both bounds via GetLongPrice.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Braroro.Utils;
using MessagePack;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot.Filters;

internal record AsterSpotSymbolPriceFilter : AsterSpotSymbolFilter
{
    [DataMember(Name = "minPrice")]
    public decimal MinPrice { get; set; }
    
    [DataMember(Name = "maxPrice")]
    public decimal MaxPrice { get; set; }
    
    [DataMember(Name = "tickSize")]
    public decimal TickSize { get; set; }

    /// <summary>
    /// All three keys must be present and non-null, or lookup or ToString throws.
    /// </summary>
    public static AsterSpotSymbolPriceFilter Deserialize(Dictionary<string, object> values)
    {
        return new AsterSpotSymbolPriceFilter()
        {
            MinPrice = NumericUtility.ParseDecimal(values["minPrice"].ToString()),
            MaxPrice = NumericUtility.ParseDecimal(values["maxPrice"].ToString()),
            TickSize = NumericUtility.ParseDecimal(values["tickSize"].ToString())
        };
    }
    
    public void Attach(ref Symbol symbol)
    {
        // TickSize is set first, so both GetLongPrice calls see a symbol already carrying it.
        symbol.TickSize = TickSize;
        symbol.MaxPrice = symbol.GetLongPrice(MaxPrice);
        symbol.MinPrice = symbol.GetLongPrice(MinPrice);
    }
}
