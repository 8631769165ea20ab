using SpanJson;
using TradeApp.TradingSystem.Exchanges.GateIo.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

/// <summary>
/// Информация по «свечке»
/// </summary>
[JsonCustomSerializer(typeof(GateIoSpotKlineFormatter))]
internal sealed record GateIoSpotKline
{
    /// <summary>
    /// Создание записи
    /// </summary>
    public GateIoSpotKline(
        long startTime, decimal openPrice, decimal highPrice, decimal lowPrice,
        decimal closePrice, decimal volume, decimal quoteVolume, bool isClose)
    {
        // OpenTime is taken from startTime as is, so it stays in whatever unit the formatter
        // supplies; the property comment calls it milliseconds, and no conversion happens here.
        OpenTime = startTime;
        OpenPrice = openPrice;
        HighPrice = highPrice;
        LowPrice = lowPrice;
        ClosePrice = closePrice;
        // The parameter named volume lands in BaseVolume, while quoteVolume is kept apart; mixing
        // them up would swap base-currency and quote-currency amounts without any error.
        BaseVolume = volume;
        QuoteVolume = quoteVolume;
        // isClose becomes Final, which marks a candle whose period has ended.
        Final = isClose;
    }

    /// <summary>
    /// Метка времени в миллисекундах открытия данной «свечки»
    /// </summary>
    public long OpenTime { get; set; }

    /// <summary>
    /// Квотируемый объём, сделанный в этот период
    /// </summary>
    public decimal QuoteVolume { get; set; }

    /// <summary>
    /// Цена по которой закрылась цена в данный период
    /// </summary>
    public decimal ClosePrice { get; set; }

    /// <summary>
    /// Самая высокая цена, разрешённая в этот процесс
    /// </summary>
    public decimal HighPrice { get; set; }

    /// <summary>
    /// Самая низкая цена, разрешённая в этот процесс
    /// </summary>
    public decimal LowPrice { get; set; }

    /// <summary>
    /// Цена, по которой открылась цена в данный период
    /// </summary>
    public decimal OpenPrice { get; set; }

    /// <summary>
    /// Базовый объём, сделанный в этот период
    /// </summary>
    public decimal BaseVolume { get; set; }

    /// <summary>
    /// Установлено, если «свечка» закрыта
    /// </summary>
    public bool Final { get; set; }
}
