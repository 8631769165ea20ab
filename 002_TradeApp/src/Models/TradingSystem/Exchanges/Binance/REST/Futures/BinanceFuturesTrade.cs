using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using Braroro;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Futures trade event
/// </summary>
internal sealed record BinanceFuturesTrade : BinanceSocketMessage
{
    /// <summary>
    /// Trading pair symbol
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public required string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Price level
    /// </summary>
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    [DataMember(Name = "p")]
    public required RawDecimal Price { get; set; }

    /// <summary>
    /// Trade quantity
    /// </summary>
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    [DataMember(Name = "q")]
    public required RawDecimal Quantity { get; set; }

    /// <summary>
    /// Trade timestamp
    /// </summary>
    [DataMember(Name = "T")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime TradeTime { get; set; }

    /// <summary>
    /// Indicates if buyer is the market maker
    /// </summary>
    [DataMember(Name = "m")]
    public bool IsBuyerMarketMaker { get; set; }
}
