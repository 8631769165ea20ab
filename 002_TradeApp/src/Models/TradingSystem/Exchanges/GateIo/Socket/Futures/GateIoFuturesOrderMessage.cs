using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Interfaces;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;

/// <summary>
/// Futures order as the futures.orders channel pushes it.
/// </summary>
internal record GateIoFuturesOrderMessage : IGateIoFuturesOrder
{
    [DataMember(Name = "id")]
    public long Id { get; set; }

    [DataMember(Name = "contract")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Contract { get; set; } = string.Empty;

    /// <summary>
    /// create_time, update_time and finish_time are read from numbers that may carry a fraction.
    /// </summary>
    [DataMember(Name = "create_time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromDoubleConverter))]
    public DateTime CreateTime { get; set; }

    [DataMember(Name = "size")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// iceberg, price, fill_price and both fee rates are nullable, and an absent value stays null
    /// rather than 0.
    /// </summary>
    [DataMember(Name = "iceberg")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? IcebergQuantity { get; set; }

    /// <summary>
    /// left is the quantity still open out of size.
    /// </summary>
    [DataMember(Name = "left")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal QuantityRemaining { get; set; }

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Price { get; set; }

    [DataMember(Name = "fill_price")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? FillPrice { get; set; }

    [DataMember(Name = "mkfr")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? MakerFee { get; set; }

    [DataMember(Name = "tkfr")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? TakerFee { get; set; }

    /// <summary>
    /// tif may be absent, and the nullable converter then leaves null.
    /// </summary>
    [DataMember(Name = "tif")]
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<GateIoTimeInForce?>))]
    public GateIoTimeInForce? TimeInForce { get; set; }

    /// <summary>
    /// refu has no converter and is read as a plain number.
    /// </summary>
    [DataMember(Name = "refu")]
    public long? ReferenceUserId { get; set; }

    [DataMember(Name = "is_reduce_only")]
    public bool IsReduceOnly { get; set; }

    [DataMember(Name = "is_close")]
    public bool IsClose { get; set; }

    [DataMember(Name = "is_liq")]
    public bool IsLiquidation { get; set; }

    [DataMember(Name = "text")]
    public string? Text { get; set; }

    [DataMember(Name = "status")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoOrderStatus>))]
    public GateIoOrderStatus Status { get; set; }

    /// <summary>
    /// update_time and finish_time stay null when the message does not carry them.
    /// </summary>
    [DataMember(Name = "update_time")]
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromDoubleConverter))]
    public DateTime? UpdateTime { get; set; }

    [DataMember(Name = "finish_time")]
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromDoubleConverter))]
    public DateTime? FinishTime { get; set; }

    /// <summary>
    /// finish_as is read by name into a nullable enum and stays null when it is absent.
    /// </summary>
    [DataMember(Name = "finish_as")]
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<GateIoOrderFinishType?>))]
    public GateIoOrderFinishType? FinishedAs { get; set; }

    [DataMember(Name = "amend_text")]
    public string? AmendText { get; set; }
}
