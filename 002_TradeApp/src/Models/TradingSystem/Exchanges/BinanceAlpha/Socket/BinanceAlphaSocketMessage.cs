/*
 * Base shape of a Binance Alpha socket payload: it holds only the event type, read from the JSON
 * "e" key, and the ticker and trade message records extend it.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket;

using Binance.Enums;
using SpanJson;
using Braroro.JSON;

// https://developers.binance.com/docs/alpha/websocket-market-streams/Individual-Symbol-Ticker-Streams
// https://developers.binance.com/docs/alpha/websocket-market-streams/Aggregate-Trade-Streams
[Serializable]
[System.Runtime.Serialization.DataContract]
internal record BinanceAlphaSocketMessage
{
    /// <summary>
    /// The "e" value arrives as a JSON string and the custom converter maps it onto
    /// BinanceSocketEventType instead of reading it as a number.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "e")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceSocketEventType>))]
    public BinanceSocketEventType EventType { get; set; }
}
