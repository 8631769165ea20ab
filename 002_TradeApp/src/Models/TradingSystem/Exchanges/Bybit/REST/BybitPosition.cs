/*
 * Holds one position entry from Bybit's position endpoint as SpanJson deserializes it. DataMember
 * names map the exchange's JSON keys onto typed properties, and per-field converters parse the
 * quantity, prices, PnL and leverage into decimals. The symbol goes through a string pool
 * converter. EntryPrice has no storage of its own and shares AveragePrice, so either key fills the
 * same value.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

/// <summary>
/// https://bybit-exchange.github.io/docs/v5/position
/// </summary>
internal sealed record class BybitPosition
{
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol
    {
        get; set;
    } = string.Empty;
    
    [DataMember(Name = "side"), JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<BybitPositionSide?>))]
    public BybitPositionSide? Side
    {
        get; set;
    }

    /// <summary>
    /// The number of contracts held
    /// </summary>
    [DataMember(Name = "size"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity
    {
        get; set;
    }

    /// <summary>
    /// Average entry price
    /// </summary>
    [DataMember(Name = "avgPrice"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? AveragePrice
    {
        get; set;
    }
    
    /// <summary>
    /// Unrealised PnL and it is based on entry price and mark price
    /// </summary>
    [DataMember(Name = "unrealisedPnl"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? UnrealizedPnl
    {
        get; set;
    }
    
    [DataMember(Name = "entryPrice"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? EntryPrice
    {
        // Reads and writes pass through to AveragePrice. If a payload carries both avgPrice and
        // entryPrice, whichever the deserializer sets last is the value that remains.
        get => AveragePrice;
        set => AveragePrice = value;
    }
    
    [DataMember(Name = "leverage"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Leverage
    {
        get; set;
    }

    /// <summary>
    /// No custom converter is attached, so this field relies on SpanJson's default byte handling
    /// rather than the span converters used above.
    /// </summary>
    [DataMember(Name = "adlRankIndicator")]
    public byte? AdlRankIndicator
    {
        get; set;
    }
}
