/*
 * Carries one spot order update from the socket stream, holding order metadata together with
 * status, fill, fee and time fields. Each property is bound to a one-character JSON key through
 * DataMember, and most values pass through a SpanJson custom converter.
 */
using System;
using System.Runtime.Serialization;

using SpanJson;
using System.Text.Json;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;

internal sealed record AsterSpotOrderMessage : AsterSocketMessage
{
    // METADATA

    [DataMember(Name = "i")] public long Id { get; set; }

    /// <summary>
    /// Several keys differ only by letter case ("s"/"S", "p"/"P", "x"/"X", "l"/"L", "n"/"N",
    /// "o"/"O"), so each name must stay exact or values land in the wrong property.
    /// </summary>
    [DataMember(Name = "s")][JsonCustomSerializer(typeof(SpanStringPoolConverter))] public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Read as a plain string, without the SpanStringPoolConverter used for Symbol and FeeAsset.
    /// </summary>
    [DataMember(Name = "c")] public string ClientOrderId { get; set; } = string.Empty;

    /// <summary>
    /// Side has no custom converter, so the serializer's default enum handling reads it, unlike the
    /// other enums, which use SpanEnumFromStringConverter.
    /// </summary>
    [DataMember(Name = "S")] public AsterOrderSide Side { get; set; }

    [DataMember(Name = "o")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterSpotOrderType>))]
    public AsterSpotOrderType Type { get; set; }

    [DataMember(Name = "f")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterTimeInForce>))]
    public AsterTimeInForce TimeInForce { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "q")] public decimal Quantity { get; set; }

    [DataMember(Name = "p")][JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal Price { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "P")] public decimal StopPrice { get; set; }

    // NOTIFICATION
    [DataMember(Name = "X")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterOrderStatus>))]
    public AsterOrderStatus Status { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterExecutionType>))]
    [DataMember(Name = "x")]
    public AsterExecutionType ExecutionType { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))] [DataMember(Name = "l")] public decimal LastQuantityFilled { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))] [DataMember(Name = "z")] public decimal QuantityFilled { get; set; }

    [DataMember(Name = "L")][JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal LastPriceFilled { get; set; }

    [DataMember(Name = "n")][JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal Fee { get; set; }

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))] [DataMember(Name = "N")] public string FeeAsset { get; set; } = string.Empty;

    /// <summary>
    /// UpdateTime ("T") and CreateTime ("O") share one converter that builds the DateTime from a
    /// long value.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))] [DataMember(Name = "T")] public DateTime UpdateTime { get; set; }

    [DataMember(Name = "O")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }
}
