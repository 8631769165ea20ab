/*
 * Reads only the "e" key, turning its string into BinanceSocketEventType through
 * SpanEnumFromStringConverter rather than default enum handling.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;

internal record BinanceSocketEvent
{
    [DataMember(Name = "e")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceSocketEventType>))]
    public BinanceSocketEventType EventType { get; set; }
}
