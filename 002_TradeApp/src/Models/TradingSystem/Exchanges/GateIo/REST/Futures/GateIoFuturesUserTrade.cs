using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Interfaces;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

/// <summary>
/// A user fill as the REST API returns it (/api/v4/futures/{settle}/my_trades).
/// </summary>
internal sealed record GateIoFuturesUserTrade : IGateIoFuturesUserTrade
{
    [DataMember(Name = "id")]
    public long Id { get; set; }

    /// <summary>
    /// Contract names repeat across many fills, so the pooling converter is used when reading them.
    /// </summary>
    [DataMember(Name = "contract")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Contract { get; set; } = string.Empty;

    [DataMember(Name = "create_time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromDoubleConverter))]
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
