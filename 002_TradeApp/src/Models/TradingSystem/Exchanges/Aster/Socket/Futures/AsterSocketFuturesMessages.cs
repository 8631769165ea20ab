/*
 * Defines the records that a futures order-update socket payload is deserialized into with
 * SpanJson, mapping the exchange's short JSON keys to named properties through DataMember names.
 * An order update carries its fields in a nested object under "o", and a rejection carries its
 * fields under "or". Each nested record is created up front, so a payload that lacks that key
 * still yields a non-null instance with default values. Decimal, enum, symbol and timestamp fields
 * go through custom span converters rather than the serializer's default mapping.
 */
using System;
using System.Runtime.Serialization;
using EnumsNET;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;

internal sealed record AsterFuturesOrderMessage : AsterSocketMessage
{
    /// <summary>
    /// Here "o" is the outer key for the nested order object; inside that object "o" names the
    /// order type, because each record's keys are resolved separately.
    /// </summary>
    [DataMember(Name = "o")]
    public AsterFuturesOrderDataMessage UpdateData { get; set; } = new AsterFuturesOrderDataMessage();
}

internal sealed record AsterFuturesOrderDataMessage : AsterSocketMessage
{
    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "c")]
    public string ClientOrderId { get; set; } = string.Empty;
    
    /// <summary>
    /// Unlike the other enums, side has no string converter attached, so it relies on the
    /// serializer's default enum handling.
    /// </summary>
    [DataMember(Name = "S")]
    public AsterOrderSide Side { get; set; }
    
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterFuturesOrderType>))]
    [DataMember(Name = "o")]
    public AsterFuturesOrderType Type { get; set; }
    
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterTimeInForce>))]
    [DataMember(Name = "f")]
    public AsterTimeInForce TimeInForce { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "q")]
    public decimal Quantity { get; set; }

    [DataMember(Name = "p")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "sp")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal StopPrice { get; set; }

    /// <summary>
    /// Keys that differ only by case are separate members: "x" is the execution type of this event
    /// while "X" is the order's resulting status, and likewise "s"/"S" and "l"/"L".
    /// </summary>
    [DataMember(Name = "x")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterExecutionType>))]
    public AsterExecutionType ExecutionType { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterOrderStatus>))]
    [DataMember(Name = "X")]
    public AsterOrderStatus Status { get; set; }

    [DataMember(Name = "i")]
    public long OrderId { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "l")]
    public decimal QuantityOfLastFilledTrade { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "z")]
    public decimal AccumulatedQuantityOfFilledTrades { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "L")]
    public decimal PriceLastFilledTrade { get; set; }
    
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "n")]
    public decimal Fee { get; set; }

    /// <summary>
    /// The timestamp arrives as a long number and the converter turns it into a DateTime.
    /// </summary>
    [DataMember(Name = "T")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime UpdateTime { get; set; }

    [DataMember(Name = "cp")]
    public bool ClosePosition { get; set; }
}

internal sealed record AsterFuturesOrderRejectMessage : AsterSocketMessage
{
    [DataMember(Name = "or")]
    public AsterFuturesOrderDataRejectMessage RejectData { get; set; } = new AsterFuturesOrderDataRejectMessage();
}

/// <summary>
/// This record does not derive from AsterSocketMessage and holds only the symbol, order id and
/// rejection reason.
/// </summary>
internal sealed record AsterFuturesOrderDataRejectMessage
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "i")]
    public long OrderId { get; set; }

    [DataMember(Name = "r")]
    public string Reason { get; set; } = string.Empty;
}
