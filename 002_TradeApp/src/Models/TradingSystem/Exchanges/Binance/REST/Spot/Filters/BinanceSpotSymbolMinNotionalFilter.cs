/*
 * Reads a minimum notional value and a market flag from a key-value map and writes the notional
 * onto a Symbol. Attach converts the value with the symbol's own GetLongPrice.
 */
using System.Runtime.Serialization;

using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot.Filters;

internal sealed record BinanceSpotSymbolMinNotionalFilter : BinanceSpotSymbolFilter
{
    [DataMember(Name = "minNotional")]
    public decimal MinNotional { get; set; }

    [DataMember(Name = "applyMinToMarket")]
    public bool ApplyToMarket { get; set; }

    public static BinanceSpotSymbolMinNotionalFilter Deserialize(Dictionary<string, object> values)
    {
        var minNotional = values["minNotional"].ToString()!.ParseDecimal();
        // This value's ToString has no null-forgiving operator, so a null entry passes null into
        // the converter.
        var applyToMarket = SpanBoolFromStringConverter.Parse(values["applyMinToMarket"].ToString());
        return new BinanceSpotSymbolMinNotionalFilter { MinNotional = minNotional, ApplyToMarket = applyToMarket };
    }

    public void Attach(ref Symbol symbol)
    {
        // The notional goes through GetLongPrice rather than being stored as a raw decimal, so its
        // result depends on the Symbol it is attached to.
        symbol.MinNotional = symbol.GetLongPrice(MinNotional);
    }
}
