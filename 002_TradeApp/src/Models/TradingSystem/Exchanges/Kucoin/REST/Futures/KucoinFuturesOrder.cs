/*
 * Holds one KuCoin futures order as read from JSON, with each property bound to its wire key
 * through DataMember. The string-coded fields type, status, side and time in force go through enum
 * converters. The two timestamps go through a converter that reads them from long values. The
 * other fields use default handling for their CLR type. As a record, two instances compare equal
 * when all their property values match.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

/// <summary>
/// <a href="https://www.kucoin.com/docs-new/rest/futures-trading/orders/add-order"/>
/// </summary>
internal sealed record KucoinFuturesOrder
{
    [JsonCustomSerializer (typeof(SpanStringPoolConverter))]
    [DataMember (Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember (Name = "id")]
    public string Id { get; set; } = string.Empty;

    [DataMember (Name = "clientOid")]
    public string ClientOrderId { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember (Name = "price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Kept as the raw string from the payload, not parsed into a decimal like Price, so callers
    /// must convert it themselves.
    /// </summary>
    [DataMember (Name = "stopPrice")]
    public string StopPrice { get; set; } = string.Empty;

    /// <summary>
    /// Counted in whole contracts; ExecutedContractQuantity below uses the same unit.
    /// </summary>
    [DataMember (Name = "size")]
    public int ContractQuantity { get; set; }

    [DataMember (Name = "filledSize")]
    public int ExecutedContractQuantity { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinOrderType>))]
    [DataMember (Name = "type")]
    public KucoinOrderType Type { get; set; }

    /// <summary>
    /// Unlike Type and Status, this is nullable and uses the nullable converter, so an order can
    /// hold no side.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<KucoinOrderSide?>))]
    [DataMember (Name = "side")]
    public KucoinOrderSide? Side { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinOrderStatus>))]
    [DataMember (Name = "status")]
    public KucoinOrderStatus Status { get; set; }

    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember (Name = "createdAt")]
    public DateTime CreateTime { get; set; }

    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember (Name = "updatedAt")]
    public DateTime UpdateTime { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinTimeInForce>))]
    [DataMember (Name = "timeInForce")]
    public KucoinTimeInForce TimeInForce { get; set; }

    [DataMember (Name = "postOnly")]
    public bool IsPostOnly { get; set; }
}
