using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;

/// <summary>
/// Futures market order after a transaction.
/// </summary>
internal sealed record BitgetFuturesFillMessage : BitgetFillMessage
{
    /// <summary>
    /// Trading fees. 
    /// </summary>
    [DataMember(Name = "feeDetail")]
    public BitgetFeeDetailMessage[]? FeeDetails { get; set; }

    /// <summary>
    /// Futures trade type.
    /// </summary>
    [DataMember(Name = "tradeSide"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetTradeType>))]
    public BitgetTradeType TradeType { get; set; }

    /// <summary>
    /// Oder ID.
    /// </summary>
    [DataMember(Name = "orderId")]
    public override string? OrderID { get; set; } = string.Empty;

    /// <summary>
    /// Trade ID.
    /// </summary>
    [DataMember(Name = "tradeId")]
    public override string? TradeID { get; set; } = string.Empty;

    /// <summary>
    /// Currency pair.
    /// Example: BTCUSDT
    /// </summary>
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public override string? Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Order type.
    /// </summary>
    [DataMember(Name = "orderType")]
    public override string OrderType { get; set; } = string.Empty;

    /// <summary>
    /// Order price.
    /// </summary>
    [DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public override decimal Price { get; set; } = 0;

    /// <summary>
    /// Order direction.
    /// </summary>
    [DataMember(Name = "side")]
    public override BitgetOrderSide Side { get; set; }

    /// <summary>
    /// Size of executed trade.
    /// </summary>
    [DataMember(Name = "baseVolume"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public override decimal Quantity { get; set; } = 0;

    /// <summary>
    /// Time of execution.
    /// </summary>
    [DataMember(Name = "cTime"), JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public override DateTime CreateTime { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Exposes only the first entry of the "feeDetail" array as the single fee the base fill type
    /// reports; any further entries are ignored here and stay reachable only through FeeDetails.
    /// The result is null both when the message carries no "feeDetail" field, because the
    /// null-conditional stops before FirstOrDefault runs, and when the array arrives empty, because
    /// FirstOrDefault then yields the default of a reference type. Callers must therefore handle a
    /// missing fee rather than assume a zero fee.
    /// </summary>
    public override BitgetFeeDetailMessage? FeeDetail => FeeDetails?.FirstOrDefault();
}
