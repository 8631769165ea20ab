#region Using Directives

using SpanJson;
using Braroro.JSON;

using System.Runtime.Serialization;

using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

/// <summary>
/// Represents a user's trade record.
/// </summary>
internal sealed record class OKXUserTrade
{
    /// <summary>
    /// The trading symbol associated with the trade.
    /// </summary>
    [DataMember(Name = "instId")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Trade side.
    /// </summary>
    [DataMember(Name = "side")]
    public OKXTradeSide Side { get; set; }

    /// <summary>
    /// The amount of base asset executed in this trade.
    /// </summary>
    [DataMember(Name = "fillSz")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// The price at which this trade was executed.
    /// </summary>
    [DataMember(Name = "fillPx")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    /// <summary>
    /// The commission charged for this trade.
    /// </summary>
    [DataMember(Name = "fee")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Commission { get; set; }

    /// <summary>
    /// The timestamp of when this trade was executed.
    /// </summary>
    [DataMember(Name = "fillTime")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// The unique identifier for this trade.
    /// </summary>
    [DataMember(Name = "billId")]
    public string TradeId { get; set; } = null!;
}
