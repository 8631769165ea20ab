/*
 * Reads the maximum quantity for market orders from a key-value map and stores it on a Symbol.
 * Deserialize must run before Attach can pass on a real value.
 */
using System.Runtime.Serialization;

using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot.Filters;

internal sealed record BinanceSpotSymbolMarketLotSizeFilter : BinanceSpotSymbolFilter
{
    [DataMember(Name = "maxQty")]
    public decimal MaxQuantity { get; set; }

    public static BinanceSpotSymbolMarketLotSizeFilter Deserialize(Dictionary<string, object> values)
    {
        var maxQty = values["maxQty"].ToString()!.ParseDecimal();
        return new BinanceSpotSymbolMarketLotSizeFilter() { MaxQuantity = maxQty };
    }

    public void Attach(ref Symbol symbol)
    {
        // Goes to MarketMaxQuantity, so the lot size filter's MaxQuantity on the same Symbol stays
        // as it was.
        symbol.MarketMaxQuantity = MaxQuantity;
    }
}
