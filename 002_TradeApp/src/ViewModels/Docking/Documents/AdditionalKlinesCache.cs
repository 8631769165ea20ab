/*
 * Copies live kline lists into arrays and collects them in a dictionary keyed by symbol hash and
 * interval, copying a list again only when it is new or looks changed. Each call increments a
 * version and stamps every entry it visits. If nothing was copied and the entry count matches, the
 * previous dictionary is returned as is. Otherwise a new dictionary is built, and entries that
 * were not stamped are dropped. After an exception the stored snapshot is cleared, so the next
 * call rebuilds it.
 */
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed class AdditionalKlinesCache<TSymbol>
{
    /// <summary>
    /// Keyed by list identity rather than content, so each distinct List instance gets its own
    /// entry even if two lists hold equal klines.
    /// </summary>
    private readonly Dictionary<List<Kline>, Entry> liveSeriesCaches_ = new(ReferenceEqualityComparer.Instance);

    private Dictionary<string, Kline[]>? snapshot_;
    private int snapshotVersion_;
    private int copiedSeries_;

    internal int CopiedSeries
    {
        get => copiedSeries_;
        private set => copiedSeries_ = value;
    }

    internal Dictionary<string, Kline[]> GetSnapshot(Dictionary<TSymbol, Dictionary<KlineIntervalType, List<Kline>>> series)
    {
        try
        {
            return GetSnapshotImpl(series);
        }
        catch
        {
            // Clearing the snapshot forces a full rebuild next time, so a pass that failed partway
            // cannot leave a stale snapshot to be reused.
            snapshot_ = null;

            throw;
        }
    }

    private Dictionary<string, Kline[]> GetSnapshotImpl(Dictionary<TSymbol, Dictionary<KlineIntervalType, List<Kline>>> series)
    {
        var snapshotVersion = snapshotVersion_ + 1;
        snapshotVersion_ = snapshotVersion;

        var rebuild = snapshot_ == null;
        var seriesCount = 0;
        foreach (var (symbol, intervals) in series)
        {
            foreach (var (intervalKind, liveSeries) in intervals)
            {
                // An entry is reused only if ReferenceMatches passes. That check compares the
                // count and the first and last element references, not every element.
                if (!liveSeriesCaches_.TryGetValue(liveSeries, out var entry) || !entry.ReferenceMatches(liveSeries))
                {
                    var key = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{symbol!.GetHashCode()}{intervalKind}");
                    entry = new(key, liveSeries);
                    liveSeriesCaches_[liveSeries] = entry;

                    rebuild = true;
                    CopiedSeries++;
                }

                entry.SnapshotVersion = snapshotVersion;

                seriesCount++;
            }
        }

        // snapshot_ is non-null here because rebuild would be true otherwise. The count check
        // catches series removed from the input, which add no new entries but shrink seriesCount.
        if (!rebuild && seriesCount == snapshot_!.Count)
            return snapshot_;

        var snapshot = new Dictionary<string, Kline[]>(seriesCount, StringComparer.Ordinal);
        // Entries whose version was not stamped this pass belong to series that are no longer in
        // the input, so they are removed here.
        foreach (var (liveSeries, entry) in liveSeriesCaches_)
        {
            if (entry.SnapshotVersion != snapshotVersion)
            {
                liveSeriesCaches_.Remove(liveSeries);
                continue;
            }

            snapshot[entry.Key] = entry.Klines;
        }

        return snapshot_ = snapshot;
    }

    private sealed class Entry
    {
        public string Key { get; }
        public Kline[] Klines { get; }
        public int SnapshotVersion { get; set; }

        public Entry(string key, List<Kline> series)
        {
            Key = key;
            Klines = series.ToArray();
        }

        /// <summary>
        /// Example: a cached 3-kline array matches a list that still has those same first and last
        /// objects. Appending one kline makes the counts 4 and 3, so the list is copied again.
        /// </summary>
        public bool ReferenceMatches(List<Kline> series)
        {
            if (series.Count != Klines.Length)
                return false;

            return Klines.Length == 0
                || (ReferenceEquals(series[0], Klines[0]) && ReferenceEquals(series[^1], Klines[^1]));
        }
    }
}
