/*
 * Holds one spot trade from a socket message, with its symbol, side, size, price and time each
 * bound to its JSON key.
 */
using SpanJson;
using System;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

internal sealed record KucoinSpotTradeMessage
{
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))] public string Symbol { get; set; } = string.Empty;
    [DataMember(Name = "side")] public KucoinOrderSide Side { get; set; }
    /// <summary>
    /// The JSON key size maps to Quantity and is read with the same decimal converter as Price.
    /// </summary>
    [DataMember(Name = "size"), JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal Quantity { get; set; }
    [DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal Price { get; set; }
    /// <summary>
    /// The time key is read through a custom converter into a DateTime.
    /// </summary>
    [DataMember(Name = "time"), JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))] public DateTime Timestamp { get; set; }
}
