/*
 * Deserializes one entry of an Aster symbol's filter list. A single record carries the fields of
 * every filter kind, and only those of its own kind are filled. Attach then copies the relevant
 * fields onto a Symbol, choosing them by the filter type passed in rather than by the FilterType
 * string. Quantities and multipliers are copied as decimals, while prices and notional bounds go
 * through the symbol's GetLongPrice.
 */
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

internal sealed record AsterFilterModel
{
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "filterType")]
    public string FilterType { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "minQty")]
    public decimal MinQty { get; set; }

    [DataMember(Name = "maxQty"), JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal MaxQty { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "stepSize")]
    public decimal StepSize { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "maxPrice")]
    public decimal MaxPrice { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "minPrice")]
    public decimal MinPrice { get; set; }

    [DataMember(Name = "tickSize"), JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal TickSize { get; set; }

    [DataMember(Name = "multiplierUp"), JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal MultiplierUp { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "multiplierDown")]
    public decimal MultiplierDown { get; set; }

    /// <summary>
    /// The key notional fills MinNotional, which Attach uses for MIN_NOTIONAL filters; the
    /// minNotional key below fills MinNotionalSpot for NOTIONAL filters.
    /// </summary>
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "notional")]
    public decimal MinNotional { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "minNotional")]
    public decimal MinNotionalSpot { get; set; }

    /// <summary>
    /// The caller supplies the parsed filter type; any type not matched below falls out of the
    /// switch and leaves the symbol unchanged.
    /// </summary>
    internal void Attach(Symbol symbol, AsterSymbolFilterType filterType)
    {
        switch (filterType)
        {
            case AsterSymbolFilterType.LOT_SIZE:
                symbol.StepSize = StepSize;
                symbol.MaxQuantity = MaxQty;
                symbol.MinQuantity = MinQty;
                break;
            // Only the market maximum is taken; MinQty and StepSize of a market lot filter are not
            // copied.
            case AsterSymbolFilterType.MARKET_LOT_SIZE: symbol.MarketMaxQuantity = MaxQty; break;
            case AsterSymbolFilterType.PRICE_FILTER:
                symbol.TickSize = TickSize;
                symbol.MaxPrice = symbol.GetLongPrice(MaxPrice);
                symbol.MinPrice = symbol.GetLongPrice(MinPrice);
                break;
            case AsterSymbolFilterType.PERCENT_PRICE:
                symbol.MultiplierDown = MultiplierDown;
                symbol.MultiplierUp = MultiplierUp;
                break;
            // This case and NOTIONAL both write Symbol.MinNotional, so whichever of the two
            // filters is attached last determines the value.
            case AsterSymbolFilterType.MIN_NOTIONAL: symbol.MinNotional = symbol.GetLongPrice(MinNotional); break;
            case AsterSymbolFilterType.NOTIONAL:
                symbol.MinNotional = symbol.GetLongPrice(MinNotionalSpot);
                break;
        }
    }
}
