using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Spot;

/// <summary>
/// One pair of the "universe" list of the spot meta reply: "tokens" holds the base then the quote
/// asset index.
/// </summary>
internal sealed class HyperliquidSpotSymbol
{
    [DataMember(Name = "name")]
    public string Name { get; set; } = string.Empty;

    [DataMember(Name = "tokens")]
    public int[] Assets { get; set; } = [];

    [DataMember(Name = "index")]
    public int Index { get; set; }

    public int BaseAssetIndex => Assets[0];
    public int QuoteAssetIndex => Assets[1];
}
