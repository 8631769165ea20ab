using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Interfaces;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;

/// <summary>
/// Field names in DataMember attributes must match the feed's JSON keys exactly; renaming a
/// property is safe, changing a Name breaks deserialization.
/// </summary>
internal sealed record GateIoFuturesUserTradeMessage : IGateIoFuturesUserTrade
{
    /// <summary>
    /// The feed sends this id as a JSON string, so the converter parses it into a long.
    /// </summary>
    [DataMember(Name = "id")]
    [JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
    public long Id { get; set; }

    /// <summary>
    /// Contract names repeat across many fills, so the pooling converter is used when reading them.
    /// </summary>
    [DataMember(Name = "contract")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Contract { get; set; } = string.Empty;

    /// <summary>
    /// The feed sends the creation time as a number, which the converter turns into a DateTime.
    /// </summary>
    [DataMember(Name = "create_time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }


    /// <summary>
    /// Gets or sets the trade quantity in the unit of volume
    /// </summary>
    [DataMember(Name = "size")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Gets or sets the trade price
    /// </summary>
    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }


    /// <summary>
    /// Gets or sets the order ID
    /// </summary>
    [DataMember(Name = "order_id")]
    [JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
    public long OrderId { get; set; }

    /// <summary>
    /// Gets or sets the user-defined order information
    /// </summary>
    [DataMember(Name = "text")]
    public string Text { get; set; } = null!;

    /// <summary>
    /// Gets or sets the trading fee
    /// </summary>
    [DataMember(Name = "fee")]
    public double Fee { get; set; }

    /// <summary>
    /// Gets or sets the GT-paid transaction fees
    /// </summary>
    [DataMember(Name = "point_fee")]
    public decimal PointFee { get; set; }

    /// <summary>
    /// Gets or sets the trade role
    /// </summary>
    [DataMember(Name = "role")]
    public GateIoTradeRole Role { get; set; }
}
