/*
 * Holds one recent trade from Bybit's market trade endpoint. SpanJson DataMember names map its
 * JSON keys to typed fields, and per-field converters handle the time, symbol, size and price.
 */
using System;
using System.Runtime.Serialization;
using Destructurama.Attributed;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

/// <summary>
/// https://bybit-exchange.github.io/docs/v5/market/recent-trade
/// </summary>
internal sealed record class BybitTrade
{
    [DataMember(Name = "time"), JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime Timestamp
    {
        get; set;
    }

    /// <summary>
    /// LogAsScalar makes Destructurama log the symbol as a plain value rather than destructuring
    /// it.
    /// </summary>
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [LogAsScalar]
    public string Symbol
    {
        get; set;
    } = string.Empty;

    [DataMember(Name = "side")]
    public BybitOrderSide Side
    {
        get; set;
    }
    
    [DataMember(Name = "size"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity
    {
        get; set;
    }

    [DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price
    {
        get; set;
    }

    /// <summary>
    /// Trade Id
    /// </summary>
    [DataMember(Name = "execId")]
    public string TradeId
    {
        get; set;
    } = string.Empty;

    /// <summary>
    /// Nullable, so a reply without this key leaves it null instead of false.
    /// </summary>
    [DataMember(Name = "isBlockTrade")]
    public bool? IsBlockTrade
    {
        get; set;
    }
}
