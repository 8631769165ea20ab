/*
 * Carries one candle from a Kraken Futures chart reply, mapped by its DataMember names, so
 * property order does not matter.
 */
using SpanJson;
using Braroro.JSON;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;

internal sealed record KrakenFuturesKline
{
    /// <summary>
    /// The five price and volume values go through SpanDecimalConverter instead of SpanJson's
    /// default decimal reading.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "high")]
    public decimal HighPrice { get; set; }

    [DataMember(Name = "low")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LowPrice { get; set; }

    [DataMember(Name = "close")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal ClosePrice { get; set; }

    [DataMember(Name = "open")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal OpenPrice { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "volume")]
    public decimal Volume { get; set; }

    /// <summary>
    /// Unlike the prices, the time value has no custom converter and is read as a plain integer.
    /// </summary>
    [DataMember(Name = "time")]
    public long Timestamp { get; set; }
}
