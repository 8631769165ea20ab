/*
 * Holds one deserialized entry of an exchange symbol's filter list and copies the values that
 * belong to its filter kind onto a Symbol. Each filter kind fills only some of the properties, and
 * the others keep their defaults. Decimal fields go through a span-based decimal converter and
 * FilterType goes through a string-pool converter. Attach takes the filter kind as an argument
 * rather than reading FilterType, so the caller must supply the matching kind.
 */
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST;

sealed record BinanceFilterModel
{
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "filterType")] public string FilterType { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "minQty")] public decimal MinQty { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "maxQty")] public decimal MaxQty { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "stepSize")] public decimal StepSize { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "maxPrice")] public decimal MaxPrice { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "minPrice")] public decimal MinPrice { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "tickSize")] public decimal TickSize { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "multiplierUp")] public decimal MultiplierUp { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "multiplierDown")] public decimal MultiplierDown { get; set; }

    /// <summary>
    /// The JSON key "notional" fills MinNotional, which only the MIN_NOTIONAL case of Attach reads.
    /// </summary>
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "notional")] public decimal MinNotional { get; set; }

    /// <summary>
    /// The JSON key "minNotional" fills MinNotionalSpot, which only the NOTIONAL case reads.
    /// </summary>
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "minNotional")] public decimal MinNotionalSpot { get; set; }

    /// <summary>
    /// Writes only the symbol fields for the given kind, and any kind not listed leaves the symbol
    /// unchanged. A field absent from the JSON is copied as decimal zero.
    /// </summary>
    public void Attach(Symbol symbol, BinanceSymbolFilterType filterType)
    {
        switch (filterType)
        {
            case BinanceSymbolFilterType.LOT_SIZE:
                symbol.StepSize = StepSize;
                symbol.MaxQuantity = MaxQty;
                symbol.MinQuantity = MinQty;
                break;
            // Only the market maximum quantity is kept here; this filter's MinQty and StepSize are
            // not copied.
            case BinanceSymbolFilterType.MARKET_LOT_SIZE:
                symbol.MarketMaxQuantity = MaxQty;
                break;
            case BinanceSymbolFilterType.PRICE_FILTER:
                symbol.TickSize = TickSize;
                // The price limits are stored on the symbol as longs through GetLongPrice, while
                // TickSize stays a decimal.
                symbol.MaxPrice = symbol.GetLongPrice(MaxPrice);
                symbol.MinPrice = symbol.GetLongPrice(MinPrice);
                break;
            case BinanceSymbolFilterType.PERCENT_PRICE:
                symbol.MultiplierDown = MultiplierDown;
                symbol.MultiplierUp = MultiplierUp;
                break;
            // MIN_NOTIONAL and NOTIONAL both write symbol.MinNotional, so if a symbol has both
            // filters, the one attached last wins.
            case BinanceSymbolFilterType.MIN_NOTIONAL:
                symbol.MinNotional = symbol.GetLongPrice(MinNotional);
                break;
            case BinanceSymbolFilterType.NOTIONAL:
                symbol.MinNotional = symbol.GetLongPrice(MinNotionalSpot);
                break;
        }
    }
}
