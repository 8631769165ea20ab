/*
 * Works on lists of history dates. It merges decoded date replies without duplicates, picks the
 * dates that cover a millisecond range, and tells whether a request reaches back to the earliest
 * date or names today's server date. Ranges become calendar days through PropServerTimeConverter.
 * Every comparison goes through TryParseDate, so an entry whose text cannot be parsed is skipped
 * rather than rejected.
 */
using System.Globalization;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Prop.History;

internal static class PropHistoryDateSelector
{
    /// <summary>
    /// TryParseExact tries these formats first, and TryParseDate falls back to the looser
    /// culture-invariant parse only when none of them match.
    /// </summary>
    private static readonly string[] SupportedDateFormats =
    [
        "yyyy-MM-dd",
        "yyyyMMdd",
        "dd.MM.yyyy",
        "yyyy-MM-ddTHH:mm:ss"
    ];

    /// <summary>
    /// Keeps the first entry seen for each Date string, compared ordinally, in reply order and then
    /// payload order; a later duplicate is dropped even when its Hash differs.
    /// </summary>
    internal static PropHistoryDate[] DecodeResponses(
        IReadOnlyList<PropHistoryDataResponse> responses)
    {
        List<PropHistoryDate> result = [];
        HashSet<string> uniqueDates = new(StringComparer.Ordinal);
        foreach (PropHistoryDataResponse response in responses)
        {
            if (response.IsEmpty || response.Data.Length == 0)
            {
                continue;
            }

            foreach (PropHistoryDate historyDate in PropHistoryDateDecoder.Decode(response.Data))
            {
                if (uniqueDates.Add(historyDate.Date))
                {
                    result.Add(historyDate);
                }
            }
        }

        return [.. result];
    }

    internal static PropHistoryDate[] Select(
        IReadOnlyList<PropHistoryDate> availableDates,
        long start,
        long end)
    {
        // An empty or inverted range selects nothing.
        if (end <= start)
        {
            return [];
        }

        DateTime startDate = PropServerTimeConverter
            .FromUnixMilliseconds(start)
            .Date;
        // The end is exclusive, so one millisecond is taken off before taking the day. A range
        // from midnight of day 1 to midnight of day 3 covers days 1 and 2 only.
        DateTime endDate = PropServerTimeConverter
            .FromUnixMilliseconds(end - 1)
            .Date;
        bool hasParsableDates = false;
        List<(PropHistoryDate Date, DateTime ParsedDate, int SourceIndex)>? selected = null;
        for (int i = 0; i < availableDates.Count; i++)
        {
            PropHistoryDate availableDate = availableDates[i];
            if (!TryParseDate(availableDate.Date, out DateTime parsedDate))
            {
                continue;
            }

            hasParsableDates = true;
            if (parsedDate < startDate || parsedDate > endDate)
            {
                continue;
            }

            selected ??= [];
            selected.Add((availableDate, parsedDate, i));
        }

        // When no entry parses, the whole list is returned as a new array, since no range can be
        // applied to it.
        if (!hasParsableDates)
        {
            return [.. availableDates];
        }

        if (selected is null)
        {
            return [];
        }

        // Orders by parsed day, with the source index breaking ties so that entries for the same
        // day keep their input order; List.Sort by itself is not stable.
        selected.Sort(static (left, right) =>
        {
            int result = left.ParsedDate.CompareTo(right.ParsedDate);
            return result == 0 ? left.SourceIndex.CompareTo(right.SourceIndex) : result;
        });
        PropHistoryDate[] dates = new PropHistoryDate[selected.Count];
        for (int i = 0; i < selected.Count; i++)
        {
            dates[i] = selected[i].Date;
        }

        return dates;
    }

    internal static bool IsStartOfHistoryReached(
        IReadOnlyList<PropHistoryDate> availableDates,
        long start)
    {
        // With no dates at all there is nothing earlier to fetch, so the start counts as reached.
        if (availableDates.Count == 0)
        {
            return true;
        }

        DateTime? earliestDate = null;
        foreach (PropHistoryDate availableDate in availableDates)
        {
            if (!TryParseDate(availableDate.Date, out DateTime parsedDate))
            {
                continue;
            }

            if (!earliestDate.HasValue || parsedDate.Date < earliestDate.Value)
            {
                earliestDate = parsedDate.Date;
            }
        }

        // Dates exist but none of them parse, so the start cannot be confirmed.
        if (!earliestDate.HasValue)
        {
            return false;
        }

        DateTime requestedDate = PropServerTimeConverter
            .FromUnixMilliseconds(start);
        // The requested time is compared with midnight of the earliest day, not with its day. A
        // start later in that same day returns false, and only a start at or before that midnight
        // returns true.
        return requestedDate <= earliestDate.Value;
    }

    internal static bool IsCurrentServerDate(PropHistoryDate date)
    {
        if (!TryParseDate(date.Date, out DateTime parsedDate))
        {
            return false;
        }

        // The current UTC instant goes through the same converter as the range bounds, so the day
        // compared is the server day.
        long serverNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        DateTime serverDate = PropServerTimeConverter.FromUnixMilliseconds(serverNow).Date;
        return parsedDate.Date == serverDate;
    }

    private static bool TryParseDate(string value, out DateTime parsed)
    {
        return DateTime.TryParseExact(
                value,
                SupportedDateFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out parsed) ||
            DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out parsed);
    }
}
