using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Represents a user trade on Binance Futures.
/// </summary>
internal sealed record BinanceFuturesUserTrade
{
    /// <summary>
    /// Gets or sets the commission charged for the trade.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "commission")]
    public decimal Commission { get; set; }

    /// <summary>
    /// Gets or sets the price at which the trade was executed.
    /// </summary>
    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    /// <summary>
    /// Gets or sets the quantity of the asset traded.
    /// </summary>
    [DataMember(Name = "qty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Qty { get; set; }

    /// <summary>
    /// Gets or sets the order side of the trade.
    /// </summary>
    [DataMember(Name = "side")]
    public BinanceOrderSide Side { get; set; }

    /// <summary>
    /// Gets or sets the symbol of the traded asset.
    /// </summary>
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the date and time of the trade.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember(Name = "time")]
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Gets or sets the unique identifier for the trade.
    /// </summary>
    [DataMember(Name = "id")]
    public long? TradeId { get; set; }
}
