using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

/// <summary>
/// A public trade (/api/v3/trades); the time is in milliseconds.
/// </summary>
internal sealed record MexcSpotTrade
{
    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "qty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Kept as raw Unix milliseconds with no DateTime conversion, unlike MexcSpotUserTrade.
    /// </summary>
    [DataMember(Name = "time")]
    public long Timestamp { get; set; }

    [DataMember(Name = "isBuyerMaker")]
    public bool IsBuyerMaker { get; set; }
}
