/*
 * Represents one futures trade pushed over the KuCoin socket: its symbol, side, size, price and
 * time.
 */
using System;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;

[DataContract]
internal sealed record KucoinFuturesTradeMessage
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "side")]
    public KucoinOrderSide Side { get; set; }

    /// <summary>
    /// Unlike Price, size has no custom converter, so it is read with SpanJson's default decimal
    /// handling.
    /// </summary>
    [DataMember(Name = "size")]
    public decimal Quantity { get; set; }

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    /// <summary>
    /// The "ts" value is a JSON integer, and a custom converter turns it into a DateTime.
    /// </summary>
    [DataMember(Name = "ts")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime Timestamp { get; set; }
}
