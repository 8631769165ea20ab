/*
 * Holds one candle: open time, open, high, low and close prices, base volume and quote volume.
 * SpanJson reads and writes it only through BybitKlineFormatter, set on the type, so there are no
 * key-name attributes on the properties.
 */
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Bybit.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

[JsonCustomSerializer(typeof(BybitKlineFormatter))]
internal sealed record BybitKline
{
    /// <summary>
    /// The startTime argument lands in OpenTime, and the prices must come in open, high, low, close
    /// order, then volume and quote volume.
    /// </summary>
    public BybitKline(long startTime, decimal openPrice, decimal highPrice,
        decimal lowPrice, decimal closePrice, decimal volume, decimal quoteVolume)
    {
        OpenTime = startTime;
        OpenPrice = openPrice;
        HighPrice = highPrice;
        LowPrice = lowPrice;
        ClosePrice = closePrice;
        Volume = volume;
        QuoteVolume = quoteVolume;
    }

    public long OpenTime { get; set; }
    public decimal OpenPrice { get; set; }
    public decimal HighPrice { get; set; }
    public decimal LowPrice { get; set; }
    public decimal ClosePrice { get; set; }
    public decimal Volume { get; set; }
    public decimal QuoteVolume { get; set; }
}
