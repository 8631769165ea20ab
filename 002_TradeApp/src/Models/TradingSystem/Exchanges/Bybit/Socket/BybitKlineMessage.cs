using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.JSON;
using SpanJson;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

/// <summary>
/// One candle update from the socket stream; prices and volume are read through the decimal
/// converter.
/// </summary>
internal sealed record BybitKlineMessage
{
    /// <summary>
    /// The start timestamp
    /// </summary>
    [DataMember(Name = "start")]
    public long StartTime { get; set; }

    /// <summary>
    /// The interval range of the kline
    /// </summary>
    [DataMember(Name = "interval")]
    public BybitKlineIntervalType Interval { get; set; }

    /// <summary>
    /// Open price
    /// </summary>
    [DataMember(Name = "open")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal OpenPrice { get; set; }

    /// <summary>
    /// Close price
    /// </summary>
    [DataMember(Name = "close")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal ClosePrice { get; set; }

    /// <summary>
    /// Highest price
    /// </summary>
    [DataMember(Name = "high")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal HighPrice { get; set; }

    /// <summary>
    /// Lowest price
    /// </summary>
    [DataMember(Name = "low")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LowPrice { get; set; }

    /// <summary>
    /// Trade volume
    /// </summary>
    [DataMember(Name = "volume")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Volume { get; set; }

    /// <summary>
    /// Whether the tick is ended or not
    /// </summary>
    [DataMember(Name = "confirm")]
    public bool Confirm { get; set; }
}
