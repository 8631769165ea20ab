/*
 * Reads a lot-size rule's minimum, maximum and step quantities from a parsed key/value map and
 * copies them onto a trading symbol; Deserialize builds the record, then Attach writes it out.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Braroro.Utils;
using MessagePack;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures.Filters;

internal sealed record AsterFuturesSymbolLotSizeFilter : AsterFuturesSymbolFilter
{
    [DataMember(Name = "minQty")]
    public decimal MinQuantity { get; set; }
    
    [DataMember(Name = "maxQty")]
    public decimal MaxQuantity { get; set; }
    
    [DataMember(Name = "stepSize")]
    public decimal StepSize { get; set; }

    /// <summary>
    /// Each key must be present and non-null, or the indexer or ToString throws.
    /// </summary>
    public static AsterFuturesSymbolLotSizeFilter Deserialize(Dictionary<string, object> values)
    {
        return new AsterFuturesSymbolLotSizeFilter()
        {
            MinQuantity = NumericUtility.ParseDecimal(values["minQty"].ToString()),
            MaxQuantity = NumericUtility.ParseDecimal(values["maxQty"].ToString()),
            StepSize = NumericUtility.ParseDecimal(values["stepSize"].ToString())
        };
    }
    
    /// <summary>
    /// Quantities are copied as decimals with no conversion.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.StepSize = StepSize;
        symbol.MaxQuantity = MaxQuantity;
        symbol.MinQuantity = MinQuantity;
    }
}
