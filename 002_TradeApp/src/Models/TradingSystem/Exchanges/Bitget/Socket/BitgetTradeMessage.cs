/*
 * Single trade record read from socket JSON: "price" and "size" go through the decimal converter,
 * "ts" through the date-from-string converter, and "tradeId" and "side" map directly.
 */
#nullable enable
#pragma warning disable format

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;

using System;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using SpanJson;
using Braroro.JSON;

/// <summary>
/// Without an access modifier this top-level record is internal, and sealed so no subtype alters
/// its equality.
/// </summary>
sealed record BitgetTradeMessage
{
    /// <summary>
    /// Copies all five properties; this private copy constructor serves the record's
    /// with-expressions.
    /// </summary>
    private BitgetTradeMessage(BitgetTradeMessage original)
    {
        this.Price = original.Price;
        this.Quantity = original.Quantity;
        this.TradeId = original.TradeId;
        this.Side = original.Side;
        this.Timestamp = original.Timestamp;
    }

    /// <summary>
    /// Leaves TradeId empty and the other properties at their defaults until deserialization fills
    /// them.
    /// </summary>
    public BitgetTradeMessage() { }

    /// <summary>
    /// Trade execution price.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Trade amount.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "size")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Trade ID (created by exchange).
    /// </summary>
    [DataMember(Name = "tradeId")]
    public string TradeId { get; set; } = string.Empty;

    /// <summary>
    /// Trade side.
    /// </summary>
    [DataMember(Name = "side")]
    public BitgetOrderSide Side { get; set; }

    /// <summary>
    /// Trade execution timestamp.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "ts")]
    public DateTime Timestamp { get; set; }
}
