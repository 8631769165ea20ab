/*
 * Describes one spot trading pair as read from JSON: its name, its status, its base and quote
 * assets, and its filter list. Status goes through SpanEnumFromStringConverter into
 * AsterSymbolStatus, and the string fields go through SpanStringPoolConverter.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;

internal sealed record AsterSpotSymbol : IEquatable<AsterSpotSymbol>
{
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Name { get; set; }

    [DataMember(Name = "status"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterSymbolStatus>))]
    public AsterSymbolStatus Status { get; set; }

    [DataMember(Name = "baseAsset"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string BaseAsset { get; set; }

    [DataMember(Name = "quoteAsset"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string QuoteAsset { get; set; }

    [DataMember(Name = "filters")]
    public AsterFilterModel[] Filters { get; set; }

    /// <summary>
    /// Starts every reference property as non-null, so code that builds an instance directly gets
    /// empty strings and an empty filter array, not nulls.
    /// </summary>
    public AsterSpotSymbol()
    {
        Name = string.Empty;
        BaseAsset = string.Empty;
        QuoteAsset = string.Empty;
        Filters = Array.Empty<AsterFilterModel>();
    }

    /// <summary>
    /// The copy shares the Filters array, and record equality compares arrays by reference, so two
    /// symbols are equal only when they hold the same array instance.
    /// </summary>
    private AsterSpotSymbol(AsterSpotSymbol original)
    {
        Name = original.Name;
        Status = original.Status;
        BaseAsset = original.BaseAsset;
        QuoteAsset = original.QuoteAsset;
        Filters = original.Filters;
    }

}
