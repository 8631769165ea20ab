using TradeApp.Models.TradingSystem;

namespace TradeApp.Tests.Models;

/// <summary>
/// Candles an instrument with trading sessions has in a time range (the chart's time scale).
/// </summary>
public sealed class TradingScheduleTests
{
    private const long HourMs = 3_600_000L;
    private static readonly long Monday = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    private static TradingSchedule Weekdays(params (TimeSpan Start, TimeSpan End)[] sessions) =>
        new(from day in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday }
            from session in sessions
            select (day, session.Start, session.End));

    [Fact]
    public void CandlesAreCountedInSessionsOnly()
    {
        var schedule = Weekdays((TimeSpan.FromHours(9.5), TimeSpan.FromHours(16)));

        // 09:30-16:00 touches the hourly candles 09:00 to 15:00; Saturday and Sunday have none.
        Assert.Equal(7, schedule.Count(Monday, Monday + 24 * HourMs, HourMs));
        Assert.Equal(35, schedule.Count(Monday, Monday + 7 * 24 * HourMs, HourMs));
        Assert.Equal(0, schedule.Count(Monday + 5 * 24 * HourMs, Monday + 7 * 24 * HourMs, HourMs));
        // A range of several weeks counts as the sum of its days.
        long days = 0;
        for (var d = 0; d < 40; d++)
            days += schedule.Count(Monday + d * 24 * HourMs + 5 * HourMs, Monday + (d + 1) * 24 * HourMs + 5 * HourMs, HourMs);
        Assert.Equal(days, schedule.Count(Monday + 5 * HourMs, Monday + 40 * 24 * HourMs + 5 * HourMs, HourMs));
    }

    [Fact]
    public void ACandleSharedBySessionsCountsOnce()
    {
        var touching = Weekdays((TimeSpan.FromHours(9), TimeSpan.FromHours(12)), (TimeSpan.FromHours(12), TimeSpan.FromHours(16)));
        var shortBreak = Weekdays((TimeSpan.FromHours(9), TimeSpan.FromHours(12) + TimeSpan.FromMinutes(10)),
            (TimeSpan.FromHours(12) + TimeSpan.FromMinutes(20), TimeSpan.FromHours(16)));

        Assert.Equal(7, touching.Count(Monday, Monday + 24 * HourMs, HourMs));
        Assert.Equal(7, shortBreak.Count(Monday, Monday + 24 * HourMs, HourMs));
        // 7-minute candles do not divide a day: they are probed one by one.
        Assert.Equal(7 * 60 / 7, touching.Count(Monday + 9 * HourMs, Monday + 16 * HourMs, 7 * 60_000L));
    }
}
