/*
 * Maps one symbol entry whose short JSON keys cd, mcd and vn fill the two IDs and the base asset.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

internal sealed record MexcBrowserSymbol
{
    [DataMember(Name = "cd")]
    public string CurrencyID { get; set; } = string.Empty;

    [DataMember(Name = "mcd")]
    public string MarketCurrencyID { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the IDs, this is nullable, so a null vn value can be kept.
    /// </summary>
    [DataMember(Name = "vn")]
    public string? BaseAsset { get; set; } = string.Empty;
}
