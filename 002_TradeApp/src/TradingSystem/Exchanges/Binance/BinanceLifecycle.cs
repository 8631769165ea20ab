/*
 * Binance lifecycle hands its owning exchange to the base lifecycle and adds a static stream URL
 * index.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Binance;

internal sealed class BinanceLifecycle : BaseExchangeLifecycle
{
    internal BinanceLifecycle(IExchange owner) : base(owner) { }
    /// <summary>
    /// Static, so every instance reads and writes one shared value.
    /// </summary>
    internal static int StreamUrlIndex { get; set; }

}
