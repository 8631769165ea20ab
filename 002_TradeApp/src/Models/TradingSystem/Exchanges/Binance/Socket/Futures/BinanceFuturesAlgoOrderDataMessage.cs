/*
 * Maps an algo order update onto the overridable order properties of the base order message, using
 * short JSON keys. Custom converters handle pooled strings, enums sent as text, decimals and
 * timestamps sent as numbers. Equality and hashing first compare the base state and then each of
 * the fourteen mapped properties, in the same order in both methods. ToString adds nothing beyond
 * what the base prints. The private copy constructor runs the base copy and then assigns every
 * property.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

using System.Runtime.Serialization;
using System.Text;

using Enums;

using SpanJson;

internal sealed record BinanceFuturesAlgoOrderDataMessage : BinanceFuturesBaseOrderDataMessage
{
    protected override Type EqualityContract => typeof(BinanceFuturesAlgoOrderDataMessage);

    /// <summary>
    /// The symbol text goes through a pooling string converter; it starts empty, not null.
    /// </summary>
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public override string Symbol
    {
        get => field;
        set => field = value;
    } = string.Empty; // Symbol

    [DataMember(Name = "caid")]
    public override string ClientOrderId
    {
        get => field;
        set => field = value;
    } = string.Empty;

    /// <summary>
    /// Unlike Type, TimeInForce and Status, Side has no custom converter, so it is read with the
    /// serializer's default enum handling.
    /// </summary>
    [DataMember(Name = "S")]
    public override BinanceOrderSide Side { get; set; } // Side

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<BinanceFuturesOrderType>))]
    [DataMember(Name = "o")]
    public override BinanceFuturesOrderType Type { get; set; } // OrderType

    [DataMember(Name = "f")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<BinanceTimeInForce>))]
    public override BinanceTimeInForce TimeInForce { get; set; } // TimeInForce

    /// <summary>
    /// Quantity, Price, StopPrice and Fee are decimals parsed by the decimal converter; since
    /// decimals compare by value, 1.50 and 1.5 count as equal here.
    /// </summary>
    [DataMember(Name = "q")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public override decimal Quantity { get; set; } // OrderQuantity

    [DataMember(Name = "p")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public override decimal Price { get; set; } // OrderPrice

    [DataMember(Name = "tp")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public override decimal StopPrice { get; set; }

    [DataMember(Name = "X")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<BinanceOrderStatus>))]
    public override BinanceOrderStatus Status { get; set; } // OrderStatus

    [DataMember(Name = "aid")]
    public override long OrderId { get; set; } // OrderId

    [DataMember(Name = "n")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public override decimal Fee { get; set; } // CommissionAmount

    /// <summary>
    /// Converted from a numeric timestamp to DateTime; DateTime equality compares ticks only, so
    /// Kind does not affect Equals.
    /// </summary>
    [DataMember(Name = "T")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDateTimeFromLongConverter))]
    public override DateTime UpdateTime { get; set; } // OrderTradeTime

    [DataMember(Name = "cp")]
    public override bool ClosePosition { get; set; }

    /// <summary>
    /// The only nullable property; the default comparer treats two nulls as equal and hashes null
    /// to 0.
    /// </summary>
    [DataMember(Name = "rm")]
    public override string? RejectReason { get; set; }

    public BinanceFuturesAlgoOrderDataMessage()
    {
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("BinanceFuturesAlgoOrderDataMessage");
        sb.Append(" { ");
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Delegates entirely, so ToString shows only what the base prints; no mapped field is added
    /// here.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder) => base.PrintMembers(builder);

    public override int GetHashCode()
    {
        // Each step multiplies the running hash by -1521134295 and adds the next property's hash,
        // wrapping on int overflow in the default unchecked context. When a property is added,
        // keep it in the same position here and in Equals so that equal objects still hash alike.
        return (((((((((((((base.GetHashCode() * -1521134295 +
                            EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 +
                           EqualityComparer<string>.Default.GetHashCode(ClientOrderId)) * -1521134295 +
                          EqualityComparer<BinanceOrderSide>.Default.GetHashCode(Side)) * -1521134295 +
                         EqualityComparer<BinanceFuturesOrderType>.Default.GetHashCode(Type)) * -1521134295 +
                        EqualityComparer<BinanceTimeInForce>.Default.GetHashCode(TimeInForce)) * -1521134295 +
                       EqualityComparer<decimal>.Default.GetHashCode(Quantity)) * -1521134295 +
                      EqualityComparer<decimal>.Default.GetHashCode(Price)) * -1521134295 +
                     EqualityComparer<decimal>.Default.GetHashCode(StopPrice)) * -1521134295 +
                    EqualityComparer<BinanceOrderStatus>.Default.GetHashCode(Status)) * -1521134295 +
                   EqualityComparer<long>.Default.GetHashCode(OrderId)) * -1521134295 +
                  EqualityComparer<decimal>.Default.GetHashCode(Fee)) * -1521134295 +
                 EqualityComparer<DateTime>.Default.GetHashCode(UpdateTime)) * -1521134295 +
                EqualityComparer<bool>.Default.GetHashCode(ClosePosition)) * -1521134295 +
               EqualityComparer<string?>.Default.GetHashCode(RejectReason);
    }

    public bool Equals(BinanceFuturesAlgoOrderDataMessage? other)
    {
        // base.Equals runs first, so the base state must match before any property is compared;
        // the chain stops at the first mismatch.
        return (object)this == other ||
               (base.Equals(other) && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) &&
                EqualityComparer<string>.Default.Equals(ClientOrderId, other.ClientOrderId) &&
                EqualityComparer<BinanceOrderSide>.Default.Equals(Side, other.Side) &&
                EqualityComparer<BinanceFuturesOrderType>.Default.Equals(Type, other.Type) &&
                EqualityComparer<BinanceTimeInForce>.Default.Equals(TimeInForce, other.TimeInForce) &&
                EqualityComparer<decimal>.Default.Equals(Quantity, other.Quantity) &&
                EqualityComparer<decimal>.Default.Equals(Price, other.Price) &&
                EqualityComparer<decimal>.Default.Equals(StopPrice, other.StopPrice) &&
                EqualityComparer<BinanceOrderStatus>.Default.Equals(Status, other.Status) &&
                EqualityComparer<long>.Default.Equals(OrderId, other.OrderId) &&
                EqualityComparer<decimal>.Default.Equals(Fee, other.Fee) &&
                EqualityComparer<DateTime>.Default.Equals(UpdateTime, other.UpdateTime) &&
                EqualityComparer<bool>.Default.Equals(ClosePosition, other.ClosePosition) &&
                EqualityComparer<string?>.Default.Equals(RejectReason, other.RejectReason));
    }

    private BinanceFuturesAlgoOrderDataMessage(BinanceFuturesAlgoOrderDataMessage original)
        : base(original)
    {
        // Every property here is a value type or a string, so the copy shares no mutable state
        // with the source.
        Symbol = original.Symbol;
        ClientOrderId = original.ClientOrderId;
        Side = original.Side;
        Type = original.Type;
        TimeInForce = original.TimeInForce;
        Quantity = original.Quantity;
        Price = original.Price;
        StopPrice = original.StopPrice;
        Status = original.Status;
        OrderId = original.OrderId;
        Fee = original.Fee;
        UpdateTime = original.UpdateTime;
        ClosePosition = original.ClosePosition;
        RejectReason = original.RejectReason;
    }
}
