/*
 * Defines the order fields shared by futures order data messages as an abstract record built on
 * BinanceSocketMessage. The defaults give a fresh instance empty text, zero numbers and Unknown
 * enums. ToString delegates to PrintMembers, which first lets the base record print its members
 * and then appends this record's fields.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

/// <summary>
/// Every property is virtual, so a derived record can override any of them.
/// </summary>
[DataContract]
internal abstract record BinanceFuturesBaseOrderDataMessage : BinanceSocketMessage
{
    public virtual string Symbol { get; set; }
        = string.Empty;
    
    public virtual string? ClientOrderId { get; set; }
        = string.Empty;
    
    public virtual BinanceOrderSide Side { get; set; }
        = default;
    
    /// <summary>
    /// Type, TimeInForce and Status use SpanEnumFromStringConverter to read the enum from a JSON
    /// string. Until a value is set, each keeps its Unknown default.
    /// </summary>
    [JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<BinanceFuturesOrderType>))]
    public virtual BinanceFuturesOrderType Type { get; set; }
        = BinanceFuturesOrderType.UNKNOWN;
    
    [JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<BinanceTimeInForce>))]
    public virtual BinanceTimeInForce TimeInForce { get; set; }
        = BinanceTimeInForce.Unknown;
    
    public virtual decimal Quantity { get; set; }
        = 0;
    
    public virtual decimal Price { get; set; }
        = 0;
    
    public virtual decimal StopPrice { get; set; }
        = 0;
    
    [JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<BinanceOrderStatus>))]
    public virtual BinanceOrderStatus Status { get; set; }
        = BinanceOrderStatus.Unknown;
    
    public virtual long OrderId { get; set; }
        = 0;
    
    public virtual decimal Fee { get; set; }
        = 0;
    
    public virtual DateTime UpdateTime { get; set; }
        = DateTime.MinValue;
    
    public virtual bool ClosePosition { get; set; }
        = false;
    
    public virtual string? RejectReason { get; set; }
        = string.Empty;
    
    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is added only when the base printed something, so the member list never
        // starts with a stray comma.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("Symbol = ");
        builder.Append(Symbol);
        builder.Append(", ClientOrderId = ");
        // A null ClientOrderId appends nothing, which leaves "ClientOrderId = " with no value
        // after it. RejectReason behaves the same way.
        builder.Append(ClientOrderId);
        builder.Append(", Side = ");
        builder.Append(Side.ToString());
        builder.Append(", Type = ");
        builder.Append(Type.ToString());
        builder.Append(", TimeInForce = ");
        builder.Append(TimeInForce.ToString());
        builder.Append(", Quantity = ");
        // Decimal and DateTime values are formatted with the current culture, so 1.5 may print as
        // 1,5.
        builder.Append(Quantity.ToString());
        builder.Append(", Price = ");
        builder.Append(Price.ToString());
        builder.Append(", StopPrice = ");
        builder.Append(StopPrice.ToString());
        builder.Append(", Status = ");
        builder.Append(Status.ToString());
        builder.Append(", OrderId = ");
        builder.Append(OrderId.ToString());
        builder.Append(", Fee = ");
        builder.Append(Fee.ToString());
        builder.Append(", UpdateTime = ");
        builder.Append(UpdateTime.ToString());
        builder.Append(", ClosePosition = ");
        builder.Append(ClosePosition.ToString());
        builder.Append(", RejectReason = ");
        builder.Append(RejectReason);
        // Always returns true, so ToString, and any override that chains to this one, adds its
        // trailing space or separator.
        return true;
    }
    
    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("BinanceFuturesBaseOrderDataMessage");
        builder.Append(" { ");
        // The result looks like "BinanceFuturesBaseOrderDataMessage { Symbol = ..., RejectReason =
        // ... }". The type name is a fixed string, not the runtime type.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
}
