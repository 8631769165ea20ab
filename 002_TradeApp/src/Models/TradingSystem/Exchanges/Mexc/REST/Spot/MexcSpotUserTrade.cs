using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

/// <summary>
/// One fill of the account (/api/v3/myTrades); the fee is charged in FeeAsset.
/// </summary>
internal sealed record MexcSpotUserTrade
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// orderId is kept as a string.
    /// </summary>
    [DataMember(Name = "orderId")]
    public string OrderId { get; set; } = string.Empty;

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "qty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Fee is an amount of FeeAsset, not of the symbol's quote, so it cannot be netted against the
    /// price without a conversion.
    /// </summary>
    [DataMember(Name = "commission")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Fee { get; set; }

    [DataMember(Name = "commissionAsset")]
    public string FeeAsset { get; set; } = string.Empty;

    [DataMember(Name = "time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// IsBuyer is the only side information in this record.
    /// </summary>
    [DataMember(Name = "isBuyer")]
    public bool IsBuyer { get; set; }
}
