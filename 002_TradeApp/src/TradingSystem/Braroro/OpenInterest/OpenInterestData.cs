/*
 * Holds one open-interest reading and values an open-interest amount in USDT from the symbol's
 * price.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Braroro.OpenInterest;

internal sealed record OpenInterestData(Symbol Symbol, decimal OpenInterest, decimal OpenInterestUsdt, DateTime Timestamp)
{
    internal static decimal GetUsdtByPrice(Symbol symbol, decimal openInterest)
    {
        // Mark price is preferred, with the last ticker price as fallback; neither positive yields
        // zero.
        var num = symbol.MarkPrice ?? symbol.LastTicker?.LastPrice;
        if (num is null || num <= 0)
        {
            return decimal.Zero;
        }
        return openInterest * symbol.GetRealPrice(num.Value);
    }
}
