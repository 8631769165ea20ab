/*
 * Maps the order-update payload of a futures socket message onto the base order record. Each short
 * JSON key is bound through its DataMember name, and decimals, enums, pooled strings and
 * timestamps are routed through the named SpanJson custom serializers. Most properties override
 * members of BinanceFuturesBaseOrderDataMessage, so code holding the base type sees these values.
 * Execution type, last-fill and accumulated-fill figures, update time and good-till-date exist
 * only on this record.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

internal sealed record BinanceFuturesOrderDataMessage : BinanceFuturesBaseOrderDataMessage
{
    /// <summary>
    /// JSON keys are case-sensitive: "s" here is the symbol while "S" below is the side, and
    /// likewise x/X and l/L bind different fields, so changing a key's letter case rebinds another
    /// value.
    /// </summary>
    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public override string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "c")]
    public override string ClientOrderId { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other enums, side has no custom serializer, so it goes through SpanJson's default
    /// enum handling.
    /// </summary>
    [DataMember(Name = "S")]
    public override BinanceOrderSide Side { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceFuturesOrderType>))]
    [DataMember(Name = "o")]
    public override BinanceFuturesOrderType Type { get; set; }

    [DataMember(Name = "f")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceTimeInForce>))]
    public override BinanceTimeInForce TimeInForce { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "q")]
    public override decimal Quantity { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "p")]
    public override decimal Price { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "sp")]
    public override decimal StopPrice { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceExecutionType>))]
    [DataMember(Name = "x")]
    public BinanceExecutionType ExecutionType { get; set; }

    [DataMember(Name = "X")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceOrderStatus>))]
    public override BinanceOrderStatus Status { get; set; }

    [DataMember(Name = "i")]
    public override long OrderId { get; set; }

    [DataMember(Name = "l")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal QuantityOfLastFilledTrade { get; set; }

    [DataMember(Name = "z")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal AccumulatedQuantityOfFilledTrades { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "L")]
    public decimal PriceLastFilledTrade { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "n")]
    public override decimal Fee { get; set; }

    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember(Name = "T")]
    public DateTime UpdateTime { get; set; }

    [DataMember(Name = "cp")]
    public override bool ClosePosition { get; set; }

    /// <summary>
    /// Nullable and read with its own nullable converter, so a missing key leaves null rather than
    /// a default DateTime.
    /// </summary>
    [DataMember(Name = "gtd")]
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    public DateTime? GoodTillDate { get; set; }
}
