using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Mappers;

/// <summary>
/// Converts spot and futures candles (open times in Unix milliseconds) to the terminal's Kline.
/// </summary>
internal static class KrakenKlineMapper
{
    public static Kline ToKline(this KrakenSpotKline kraken, KlineIntervalType intervalType)
        => new(kraken.OpenPrice, kraken.ClosePrice, kraken.OpenTime, kraken.HighPrice, kraken.LowPrice, kraken.BaseVolume, intervalType);

    public static Kline ToKline(this KrakenFuturesKline kraken, KlineIntervalType intervalType)
        => new(kraken.OpenPrice, kraken.ClosePrice, kraken.Timestamp, kraken.HighPrice, kraken.LowPrice, kraken.Volume, intervalType);
}
