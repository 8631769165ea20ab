/*
 * Reads a lot size filter's minimum quantity, maximum quantity and step size from a key-value map,
 * then copies them onto a Symbol. Deserialize builds the record and Attach writes it out, so
 * Attach sees only the values parsed earlier.
 */
using System.Runtime.Serialization;

using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot.Filters;

internal sealed record BinanceSpotSymbolLotSizeFilter : BinanceSpotSymbolFilter
{
    [DataMember(Name = "minQty")]
    public decimal MinQuantity { get; set; }

    [DataMember(Name = "maxQty")]
    public decimal MaxQuantity { get; set; }

    [DataMember(Name = "stepSize")]
    public decimal StepSize { get; set; }

    public static BinanceSpotSymbolLotSizeFilter Deserialize(Dictionary<string, object> values)
    {
        // Each key must be present, or the dictionary indexer throws KeyNotFoundException, and a
        // null value fails at ToString.
        var maxQty = values["maxQty"].ToString()!.ParseDecimal();
        var minQty = values["minQty"].ToString()!.ParseDecimal();
        var stepSize = values["stepSize"].ToString()!.ParseDecimal();
        return new BinanceSpotSymbolLotSizeFilter() { MaxQuantity = maxQty, MinQuantity = minQty, StepSize = stepSize };
    }

    /// <summary>
    /// The three quantities are copied as plain decimals, with no price conversion, and the writes
    /// reach the caller's Symbol through ref.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.StepSize = StepSize;
        symbol.MaxQuantity = MaxQuantity;
        symbol.MinQuantity = MinQuantity;
    }
}
