using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

/// <summary>
/// One spot pair of the exchange information reply (/api/v3/exchangeInfo); the status is the
/// exchange's code as a string ("1" enabled, "2" paused, "3" offline).
/// </summary>
internal sealed record MexcSymbol
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Name { get; set; } = string.Empty;

    [DataMember(Name = "status")]
    [JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
    public int Status { get; set; }

    [DataMember(Name = "baseAsset")]
    public string BaseAsset { get; set; } = string.Empty;

    [DataMember(Name = "quoteAsset")]
    public string QuoteAsset { get; set; } = string.Empty;

    [DataMember(Name = "baseAssetPrecision")]
    public int BaseAssetPrecision { get; set; }

    [DataMember(Name = "quoteAssetPrecision")]
    public int QuoteAssetPrecision { get; set; }

    [DataMember(Name = "isSpotTradingAllowed")]
    public bool IsSpotTradingAllowed { get; set; }
}
