/*
 * Holds one kline's values as raw strings, and SpanJson reads and writes it through the custom
 * converter named in the attribute instead of by property names.
 */
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Bitget.Converters;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;

/// <summary>
/// Represents the base data of a structural unit such as a bar or point
/// </summary>
[JsonCustomSerializer(typeof(BitgetSpotKlineConverter))]
sealed record BitgetKline
{
    /// <summary>
    /// Arguments come in the order start time, open, high, low, close, base volume, quote volume;
    /// startTime is stored as OpenTime and volume as BaseVolume.
    /// </summary>
    public BitgetKline(
        string startTime,
        string openPrice,
        string highPrice,
        string lowPrice,
        string closePrice,
        string volume,
        string quoteVolume)
    {
        OpenTime = startTime;
        OpenPrice = openPrice;
        HighPrice = highPrice;
        LowPrice = lowPrice;
        ClosePrice = closePrice;
        BaseVolume = volume;
        QuoteVolume = quoteVolume;
    }

    /// <summary>
    /// No numeric or time parsing happens here, so callers must convert these strings themselves.
    /// </summary>
    public string OpenTime { get; set; }

    public string QuoteVolume { get; set; }

    public string ClosePrice { get; set; }

    public string HighPrice { get; set; }

    public string LowPrice { get; set; }

    public string OpenPrice { get; set; }

    public string BaseVolume { get; set; }
}
