/*
 * Describes one trade execution from a Bybit REST response as read by SpanJson, with each property
 * bound to its JSON key through DataMember. Custom converters turn the decimal, execution-time and
 * trade-type fields into typed values. CanBeAddedToPosition then keeps every execution except
 * funding ones.
 */
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

#region --- Incoming Schemas ---

internal record BybitUserTrade
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "orderId")]
    public string OrderId { get; set; } = string.Empty;

    /// <summary>
    /// Unlike Symbol and OrderId, this has no initializer, so it stays null when orderLinkId is
    /// absent.
    /// </summary>
    [DataMember(Name = "orderLinkId")]
    public string ClientOrderId { get; set; }

    [DataMember(Name = "side")]
    public BybitOrderSide Side { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "execFee")]
    public decimal Fee { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "execPrice")]
    public decimal Price { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "execQty")]
    public decimal Quantity { get; set; }

    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "execTime")]
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Nullable, so an absent or unmatched type is null, and null is not Funding, which lets
    /// CanBeAddedToPosition return true for it.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<BybitTradeType?>))]
    [DataMember(Name = "execType")]
    public BybitTradeType? TradeType { get; set; }

    [DataMember(Name = "isMaker")]
    public bool IsMaker { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "feeRate")]
    public decimal? FeeRate { get; set; }

    // Funding executions are not entry/exit fills, so they are excluded from positions.
    internal bool CanBeAddedToPosition() => TradeType != BybitTradeType.Funding;
}

#endregion
