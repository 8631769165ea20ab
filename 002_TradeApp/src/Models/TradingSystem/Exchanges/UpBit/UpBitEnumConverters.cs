/*
 * Converts a kline interval into a number of minutes.
 */
using Braroro.Enums;


namespace TradeApp.Models.TradingSystem.Exchanges.UpBit;

internal static class UpBitEnumConverters
{
    internal static int ConvertToMinuteKlines(KlineIntervalType intervalType)
    {
        // Example: FourHours gives 240, while any interval not listed falls back to 1.
        return intervalType switch
        {
            KlineIntervalType.FiveMinutes => 5,
            KlineIntervalType.FifteenMinutes => 15,
            KlineIntervalType.ThirtyMinutes => 30,
            KlineIntervalType.OneHour => 60,
            KlineIntervalType.FourHours => 240,
            _ => 1,
        };
    }
}
