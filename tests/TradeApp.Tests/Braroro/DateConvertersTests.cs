using System.Runtime.Serialization;
using System.Text;
using Braroro.JSON;
using Braroro.Utils;
using SpanJson;
using TradeApp.Core.Enums;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Tests.BraroroJson;

/// <summary>
/// Dates as exchanges and the account server send them (unix numbers in any unit, quoted numbers,
/// date text), read by the converters of Braroro/JSON through DateTimeUtility.
/// </summary>
public class DateConvertersTests
{
    internal sealed class Stamps
    {
        [DataMember(Name = "l"), JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
        public DateTime FromLong { get; set; }

        [DataMember(Name = "nl"), JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
        public DateTime? NullableFromLong { get; set; } = DateTime.MaxValue;

        [DataMember(Name = "d"), JsonCustomSerializer(typeof(SpanDateTimeFromDoubleConverter))]
        public DateTime FromDouble { get; set; }

        [DataMember(Name = "nd"), JsonCustomSerializer(typeof(SpanNullableDateTimeFromDoubleConverter))]
        public DateTime? NullableFromDouble { get; set; } = DateTime.MaxValue;

        [DataMember(Name = "s"), JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
        public DateTime FromString { get; set; }

        [DataMember(Name = "ns"), JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
        public DateTime? NullableFromString { get; set; } = DateTime.MaxValue;
    }

    private static readonly DateTime Base = new(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc); // 1 700 000 000 s

    private static T Read<T>(string json) => JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void AccountServerMessagesKeepTheirCreationTime()
    {
        // GET /v2/messages/, read by BraroroMessagesService into the model the header shows.
        var response = Read<BraroroMessagesResponse>("""
            {"messages":[{"id":"6c3f1a52-8f7e-4d0b-9a57-2f1d3c4b5a69","record_created":"2026-12-13T10:15:30.1234567+03:00",
                          "content":"Welcome","level":"WARNING"}]}
            """);

        var message = Assert.Single(response.Messsages);
        // The +03:00 offset is moved to UTC (10:15 becomes 07:15), and the seven fraction digits
        // stay as 1234567 ticks.
        Assert.Equal(new DateTime(2026, 12, 13, 7, 15, 30, DateTimeKind.Utc).AddTicks(1234567), message.Timestamp);
        Assert.Equal(DateTimeKind.Utc, message.Timestamp.Kind);
        Assert.Equal(BraroroMessageLevel.WARNING, message.Level);
        Assert.Equal("Welcome", message.Content);
    }

    [Fact]
    public void UnixNumbersAreReadInTheUnitTheirSizeSays()
    {
        // The digit count picks the unit: 13 digits are ms, 16 µs, 19 ns. A double with a fraction
        // is seconds.
        var stamps = Read<Stamps>("""
            {"l":1700000000123,"nl":1700000000123456,"d":1700000000.25,"s":"1700000000123456789","ns":"1700000000.5"}
            """);

        Assert.Equal(Base.AddMilliseconds(123), stamps.FromLong);
        // 123456 µs is 1234560 ticks.
        Assert.Equal(Base.AddTicks(1234560), stamps.NullableFromLong);
        Assert.Equal(Base.AddMilliseconds(250), stamps.FromDouble);
        // 789 ns is 7.89 ticks: rounded to 8.
        Assert.Equal(Base.AddTicks(1234568), stamps.FromString);
        Assert.Equal(Base.AddMilliseconds(500), stamps.NullableFromString);
        // 10 digits read as seconds, and a 13-digit double as milliseconds.
        Assert.Equal(Base, DateTimeUtility.ConvertNixDateTime(1_700_000_000L));
        Assert.Equal(Base.AddMilliseconds(1), DateTimeUtility.ConvertNixDateTime(1_700_000_000_001d));
    }

    [Fact]
    public void NoTimeReadsAsNullOrMinValueAndTextThatIsNoDateIsRefused()
    {
        // 0 and "" give MinValue or null, and so does the string "0".
        var empty = Read<Stamps>("""{"l":0,"nl":0,"s":"","ns":"0"}""");
        Assert.Equal(DateTime.MinValue, empty.FromLong);
        Assert.Null(empty.NullableFromLong);
        Assert.Equal(DateTime.MinValue, empty.FromString);
        Assert.Null(empty.NullableFromString);

        var text = Read<Stamps>("""{"nl":null,"s":"2024-02-29 23:59:59","ns":"soon"}""");
        Assert.Null(text.NullableFromLong);
        // Date text without an offset is read as UTC.
        Assert.Equal(new DateTime(2024, 2, 29, 23, 59, 59, DateTimeKind.Utc), text.FromString);
        Assert.Null(text.NullableFromString);

        // Unreadable text gives null in the nullable converter, as "soon" did above, but throws in
        // the plain one.
        Assert.Throws<FormatException>(() => Read<Stamps>("""{"s":"12:xx"}"""));
        // A negative number reads as no time.
        Assert.Equal(DateTime.MinValue, DateTimeUtility.ConvertNixDateTime(-1L));
    }

    [Fact]
    public void ANullUnixNumberReadsAsNoTime()
    {
        // A timestamp sent as JSON null, as GateIoFuturesOrderMessage's finish_time may be.
        var open = Read<Stamps>("""{"nd":null,"d":1700000000.25}""");
        Assert.Null(open.NullableFromDouble);
        Assert.Equal(Base.AddMilliseconds(250), open.FromDouble);

        Assert.Equal(Base.AddMilliseconds(250), Read<Stamps>("""{"nd":1700000000.25}""").NullableFromDouble);
    }

    [Fact]
    public void CandleStartsAndFormatsFollowTheTimeFrame()
    {
        var time = new DateTime(2024, 3, 6, 10, 37, 12, 345);

        // 10:37 falls in the quarter from 10:30; four-hour candles count from midnight, so it
        // starts at 08:00.
        Assert.Equal(new DateTime(2024, 3, 6, 10, 30, 0), DateTimeUtility.Round(time, TimeFrame.FifteenMinutes));
        Assert.Equal(new DateTime(2024, 3, 6, 8, 0, 0), DateTimeUtility.Round(time, TimeFrame.FourHours));
        Assert.Equal("HH:mm:ss", DateTimeUtility.FrameToFormat(TimeFrame.FifteenSeconds));
        Assert.Equal("HH:mm", DateTimeUtility.FrameToFormat(TimeFrame.FourHours));
        // 1234567 ticks give 123456 µs, and the last tick is dropped.
        Assert.Equal(1_700_000_000_123_456L, DateTimeUtility.ConvertToMicroseconds(Base.AddTicks(1234567)));
        // Nanoseconds are ticks × 100. Week: (1 700 000 000 − 345 600) / 604 800 floors to 2810,
        // and 2810 × 604 800 + 345 600 = 1 699 833 600.
        Assert.Equal(1_700_000_000_123_456_700L, DateTimeUtility.ConvertToNanoseconds(Base.AddTicks(1234567)));
        // Weeks on a grid shifted by 4 days start on Monday (1970-01-05).
        Assert.Equal(1_699_833_600L, DateTimeUtility.GetStartOfWeekSeconds(1_700_000_000L, 345_600L));
    }

    [Fact]
    public void TableDateFiltersStartTodayOrOnMonday()
    {
        var today = DateTime.UtcNow.Date;
        // Days since Monday: Sunday (0) gives 6, Monday (1) gives 0.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));

        Assert.True(DateTimeUtility.IsFiltered(DateFilterType.Today, today.AddHours(1)));
        // The filter starts at the start of today or of Monday in UTC, inclusive; one tick earlier
        // is out.
        Assert.False(DateTimeUtility.IsFiltered(DateFilterType.Today, today.AddTicks(-1)));
        Assert.True(DateTimeUtility.IsFiltered(DateFilterType.Week, monday));
        Assert.False(DateTimeUtility.IsFiltered(DateFilterType.Week, monday.AddTicks(-1)));
    }
}
