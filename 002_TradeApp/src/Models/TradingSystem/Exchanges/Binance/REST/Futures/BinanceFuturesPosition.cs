#nullable enable
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Represents an aggregated position.
/// </summary>
[DataContract]
internal sealed record BinanceFuturesPosition
{
    /// <summary>
    /// Symbol position is associated with.
    /// </summary>
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Entry price.
    /// </summary>
    [DataMember(Name = "entryPrice"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal EntryPrice { get; set; }

    /// <summary>
    /// Unrealized PnL.
    /// </summary>
    [DataMember(Name = "unrealizedProfit"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal UnrealizedPnl { get; set; }

    /// <summary>
    /// Amount of quantity.
    /// </summary>
    [DataMember(Name = "positionAmt"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Leverage used for the position.
    /// </summary>
    [DataMember(Name = "leverage"), JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    public int? Leverage { get; set; }
}
