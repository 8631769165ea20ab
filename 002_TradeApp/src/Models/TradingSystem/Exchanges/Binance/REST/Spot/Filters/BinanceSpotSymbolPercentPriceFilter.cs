/*
 * Reads upward and downward price multipliers from a key-value map and copies them onto a Symbol
 * unchanged. Both keys are required, because the dictionary indexer throws KeyNotFoundException
 * when a key is missing.
 */
using System.Runtime.Serialization;

using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot.Filters;

internal sealed record BinanceSpotSymbolPercentPriceFilter : BinanceSpotSymbolFilter
{
    [DataMember(Name = "multiplierUp")]
    public decimal MultiplierUp { get; set; }

    [DataMember(Name = "multiplierDown")]
    public decimal MultiplierDown { get; set; }

    public static BinanceSpotSymbolPercentPriceFilter Deserialize(Dictionary<string, object> values)
    {
        var multiplierUp = values["multiplierUp"].ToString()!.ParseDecimal();
        var multiplierDown = values["multiplierDown"].ToString()!.ParseDecimal();
        return new BinanceSpotSymbolPercentPriceFilter { MultiplierUp = multiplierUp, MultiplierDown = multiplierDown };
    }

    /// <summary>
    /// Unlike the price filter, neither multiplier is passed through GetLongPrice; both keep their
    /// decimal form on the Symbol.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.MultiplierDown = MultiplierDown;
        symbol.MultiplierUp = MultiplierUp;
    }
}
