/*
 * Reads a price filter's minimum price, maximum price and tick size from a key-value map and
 * applies them to a Symbol. Attach stores the tick size as a decimal but turns both price bounds
 * into the symbol's long form with GetLongPrice.
 */
using System.Runtime.Serialization;

using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot.Filters;

internal sealed record BinanceSpotSymbolPriceFilter : BinanceSpotSymbolFilter
{
    [DataMember(Name = "minPrice")]
    public decimal MinPrice { get; set; }

    [DataMember(Name = "maxPrice")]
    public decimal MaxPrice { get; set; }

    [DataMember(Name = "tickSize")]
    public decimal TickSize { get; set; }

    public static BinanceSpotSymbolPriceFilter Deserialize(Dictionary<string, object> values)
    {
        var minPrice = values["minPrice"].ToString()!.ParseDecimal();
        var maxPrice = values["maxPrice"].ToString()!.ParseDecimal();
        var tickSize = values["tickSize"].ToString()!.ParseDecimal();
        return new BinanceSpotSymbolPriceFilter()
        {
            MaxPrice = maxPrice,
            MinPrice = minPrice,
            TickSize = tickSize
        };
    }

    /// <summary>
    /// TickSize is assigned before the two GetLongPrice calls, so if that conversion reads the
    /// symbol's tick size, it gets the new value.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.TickSize = TickSize;
        // Both bounds become long values on the Symbol, while TickSize stays decimal.
        symbol.MaxPrice = symbol.GetLongPrice(MaxPrice);
        symbol.MinPrice = symbol.GetLongPrice(MinPrice);
    }
}
