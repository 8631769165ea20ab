using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Spot.Filters;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Spot;

/// <summary>
/// Spot instrument listing (/v5/market/instruments-info, category spot), read by BybitSymbolMapper.
/// </summary>
internal sealed record BybitSpotSymbol
{
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Name { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "baseCoin")]
    public string BaseAsset { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "quoteCoin")]
    public string QuoteAsset { get; set; } = string.Empty;

    /// <summary>
    /// status arrives as a string and is parsed into BybitSymbolStatus by name.
    /// </summary>
    [DataMember(Name = "status")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<BybitSymbolStatus>))]
    public BybitSymbolStatus Status { get; set; }

    /// <summary>
    /// Both filters are nullable; a listing without them leaves null, so readers must check before
    /// use.
    /// </summary>
    [DataMember(Name = "lotSizeFilter")]
    public BybitSpotLotSizeFilter? LotSizeFilter { get; set; }

    [DataMember(Name = "priceFilter")]
    public BybitSpotPriceFilter? PriceFilter { get; set; }
}
