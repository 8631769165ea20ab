/*
 * Holds one candle from a kline socket payload, with each property bound to a single-letter JSON
 * key through DataMember.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;

internal sealed record BinanceKlineMessage
{
    /// <summary>
    /// Kept as the raw long from the payload, with no conversion to a date type.
    /// </summary>
    [DataMember(Name = "t")]
    public long StartTime { get; set; }

    /// <summary>
    /// Uses the serializer's default enum handling, unlike BinanceSocketEvent, whose event type
    /// goes through a string-to-enum converter.
    /// </summary>
    [DataMember(Name = "i")]
    public BinanceKlineIntervalType IntervalType { get; set; }

    /// <summary>
    /// Each price and the volume go through SpanDecimalConverter rather than the default decimal
    /// path.
    /// </summary>
    [DataMember(Name = "o")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal OpenPrice { get; set; }

    [DataMember(Name = "c")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal ClosePrice { get; set; }

    [DataMember(Name = "h")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal HighPrice { get; set; }

    [DataMember(Name = "l")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LowPrice { get; set; }

    [DataMember(Name = "v")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal BaseAssetVolume { get; set; }

    [DataMember(Name = "x")]
    public bool IsClosed { get; set; }
}
