/*
 * Record for one asset balance in a spot account. It holds the asset name and the free and locked
 * amounts. The name goes through SpanStringPoolConverter and both amounts go through
 * SpanDecimalConverter instead of the default handling.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

#pragma warning disable CA1056
#pragma warning disable CA1819

internal sealed record BinanceSpotAsset
{
    private string _Asset;
    private decimal _Available;
    private decimal _Locked;


    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "asset")]
    public string Asset { get => _Asset; set => _Asset = value; }

    /// <summary>
    /// The JSON key "free" is stored as Available.
    /// </summary>
    [DataMember(Name = "free")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Available { get => _Available; set => _Available = value; }

    [DataMember(Name = "locked")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Locked { get => _Locked; set => _Locked = value; }
    
    
    public BinanceSpotAsset()
    {
        // Only the name needs a value here; both decimals default to 0.
        this._Asset = string.Empty;
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Asset = "); builder.Append((object?)this.Asset);
        // decimal.ToString() uses the current culture, so the separators in this text depend on
        // the machine's locale.
        builder.Append(", Available = "); builder.Append(this.Available.ToString());
        builder.Append(", Locked = "); builder.Append(this.Locked.ToString());
        return true;
    }
}
