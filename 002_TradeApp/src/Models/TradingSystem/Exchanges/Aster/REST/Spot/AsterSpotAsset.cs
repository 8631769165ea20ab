using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;

/// <summary>
/// Represents the response model for a spot account asset.
/// </summary>
internal sealed record AsterSpotAsset
{
    /// <summary>
    /// Gets the name of the asset.
    /// </summary>
    [DataMember(Name = "asset")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Asset { get; set; } = string.Empty;

    /// <summary>
    /// Gets the balance available to spot orders.
    /// </summary>
    [DataMember(Name = "free")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Available { get; set; }

    /// <summary>
    /// Gets the balance currently blocked in spot orders.
    /// </summary>
    [DataMember(Name = "locked")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Locked { get; set; }
}
