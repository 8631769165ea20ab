using SpanJson;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;

/// <summary>
/// Candles come as parallel arrays, one per field, rather than one object per candle.
/// </summary>
[DataContract]
internal sealed record MexcFuturesKlineData
{
    /// <summary>
    /// Гарантированное время свечей, 10-значный timestamp в секундах, выдаётся 10 минут назад в первую очередь, 
    /// только если время от диапазона до сегодня достаточно длинно, выдается запрашиваемое ранее, 
    /// если также ранее не имеется, выдаётся текущее.
    /// </summary>
    [DataMember(Name = "time")] public long[] Time { get; set; }
    /// <summary>
    /// Each array holds one value per candle; the mapper reads index i from every array, so all
    /// must be at least as long as Time.
    /// </summary>
    [DataMember(Name = "open")] public decimal[] OpenPrice { get; set; }
    [DataMember(Name = "close")] public decimal[] ClosePrice { get; set; }
    [DataMember(Name = "high")] public decimal[] HighPrice { get; set; }
    [DataMember(Name = "low")] public decimal[] LowPrice { get; set; }
    [DataMember(Name = "vol")] public decimal[] Volume { get; set; }
}
