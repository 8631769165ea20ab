using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

/// <summary>
/// Gate.io spot balance model
/// </summary>
internal sealed record GateIoSpotBalance
{
    /// <summary>
    /// Gets or sets the asset name
    /// </summary>
    [DataMember(Name = "currency")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Asset { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the available balance
    /// </summary>
    [DataMember(Name = "available")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Available { get; set; }

    /// <summary>
    /// Gets or sets the locked balance
    /// </summary>
    [DataMember(Name = "locked")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Locked { get; set; }
}
