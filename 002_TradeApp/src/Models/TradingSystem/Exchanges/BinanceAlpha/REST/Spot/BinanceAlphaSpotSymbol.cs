/*
 * Describes one symbol from the exchange info: its status, base and quote assets, name, two
 * precision integers and a filter array. The base asset, quote asset and name strings are read
 * through SpanStringPoolConverter.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;

[PublicAPI]
internal sealed record BinanceAlphaSpotSymbol
{
    [DataMember(Name = "status")]
    public string? Status { get; set; } = string.Empty;
    
    [DataMember(Name = "baseAsset")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string? BaseAsset { get; set; } = string.Empty;

    [DataMember(Name = "quoteAsset")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string? QuoteAsset { get; set; } = string.Empty;

    /// <summary>
    /// The JSON "symbol" key maps to the Name property.
    /// </summary>
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string? Name { get; set; } = string.Empty;

    /// <summary>
    /// The property names differ from the JSON keys: TickSize reads "pricePrecision" and StepSize
    /// reads "quantityPrecision", both as plain ints, so a sent value of 2 is stored as 2.
    /// </summary>
    [DataMember(Name = "pricePrecision")]
    public int TickSize { get; set; }

    [DataMember(Name = "quantityPrecision")]
    public int StepSize { get; set; }

    /// <summary>
    /// Starts as an empty array, like the string defaults above, until deserialization assigns it.
    /// </summary>
    [DataMember(Name = "filters")]
    public BinanceAlphaFilterModel[]? Filters { get; set; } = [];
}
