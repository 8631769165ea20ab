/*
 * Turns bar-data reply parts into Kline objects and appends them to the caller's list, keeping
 * bars whose server time lies in the half-open range from start to end. Times go from Unix
 * milliseconds to server time for the filter, and back to UTC milliseconds for each Kline.
 */
using System.Globalization;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Prop.History;

internal static class PropHistoryKlineMapper
{
    internal static void Append(
        IReadOnlyList<PropHistoryDataResponse> responses,
        KlineIntervalType intervalType,
        long start,
        long end,
        List<Kline> destination)
    {
        // The interval enum value is taken as seconds, so a value of 60 gives 60000 ms; checked
        // makes an overflow throw instead of wrapping.
        long intervalMilliseconds = checked((int)intervalType * 1_000L);
        long serverNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        DateTime lowerBound = PropServerTimeConverter.FromUnixMilliseconds(start);
        DateTime upperBound = PropServerTimeConverter.FromUnixMilliseconds(end);
        foreach (PropHistoryDataResponse response in responses)
        {
            if (response.IsEmpty || response.Data.Length == 0)
            {
                continue;
            }

            IReadOnlyList<PropHistoryBar> bars = PropHistoryBarDecoder.Decode(
                response.Data,
                serverTime => serverTime >= lowerBound && serverTime < upperBound);
            destination.EnsureCapacity(checked(destination.Count + bars.Count));
            foreach (PropHistoryBar bar in bars)
            {
                long time = new DateTimeOffset(
                        PropServerTimeConverter.ToUtc(bar.Time))
                    .ToUnixTimeMilliseconds();
                // Bar prices are scaled by Step: an open of 12345 with a step of 0.01 gives
                // 123.45.
                decimal digitFactor = Convert.ToDecimal(
                    bar.Step,
                    CultureInfo.InvariantCulture);
                // Volume adds Bid and Ask. A bar counts as closed once its whole interval has
                // passed, so a bar starting at 10:00 with a 60 s interval is closed when now
                // reaches 10:01.
                destination.Add(new Kline
                {
                    StartTime = time,
                    OpenPrice = (decimal)bar.Open * digitFactor,
                    HighPrice = (decimal)bar.High * digitFactor,
                    LowPrice = (decimal)bar.Low * digitFactor,
                    ClosePrice = (decimal)bar.Close * digitFactor,
                    Volume = (decimal)bar.Bid + (decimal)bar.Ask,
                    IsClosed = time + intervalMilliseconds <= serverNow,
                    IntervalType = intervalType
                });
            }
        }
    }
}
