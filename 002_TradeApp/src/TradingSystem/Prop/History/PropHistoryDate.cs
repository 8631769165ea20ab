/*
 * Pairs a history date string with its hash, as read from a date-list payload.
 */
namespace TradeApp.TradingSystem.Prop.History;

internal readonly record struct PropHistoryDate
{
    internal PropHistoryDate(string date, string hash)
    {
        Date = date;
        Hash = hash;
    }

    internal string Date { get; }

    internal string Hash { get; }
}
