/*
 * Caches candles in fixed-size pages indexed by their time distance from an origin, so any
 * candle's slot is found by arithmetic, not by searching. Initialize fixes the timeframe and
 * symbol and clears the cache. AddValues and Add insert candles, and the readers fetch by start
 * and count, by exact timestamps, or the latest candle. Public members that touch the cache take
 * the one SemaphoreSlim, and the *Core helpers expect it to be held already. A stored page array
 * is never written after insertion: changes clone it and replace it. _timeScaleVersion is bumped
 * whenever occupied slots may have changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Braroro.Enums;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;

namespace TradeApp.ViewModels.Docking.Documents
{
    /// <summary>
    /// Страницы кэширования данных для графиков (klines). Поддерживает потокобезопасный доступ.
    /// </summary>
    internal sealed class KlinesPages
    {
        /// <summary>
        /// Number of slots per page.
        /// </summary>
        private readonly long _pageSize;
        private readonly ConcurrentDictionary<long, Kline[]> _pages;
        private readonly SemaphoreSlim _lock;
        private long _timeScaleVersion;
        /// <summary>
        /// Result of the last GetVisibleKlines call; any add, remove or reinitialize nulls it so
        /// stale data is not returned.
        /// </summary>
        private Kline[] _visibleCache;
        private long _visibleStart;
        /// <summary>
        /// Null when the cache was filled by the start/count overload, non-null when it was filled
        /// by the timestamp overload; this keeps the two overloads from reusing each other's
        /// result.
        /// </summary>
        private long[] _visibleTimes;
        /// <summary>
        /// Origin for non-monthly distances, in milliseconds.
        /// </summary>
        private long _startOffset;
        /// <summary>
        /// Width of one page in distance units (_pageSize * _slotSize) and the step between page
        /// keys. Zero means not initialized, and readers then return empty results.
        /// </summary>
        private long _pageSpan;
        private long _timeframeMs;
        /// <summary>
        /// Timeframe in milliseconds, or 1 for monthly, where the distance is already a count of
        /// month slots.
        /// </summary>
        private long _slotSize;
        private bool _isMonthly;
        private long _lastDate;
        private long _firstDate;
        /// <summary>
        /// Earliest date history has been requested from; long.MaxValue after Initialize means
        /// nothing has been requested yet.
        /// </summary>
        private long _firstRequestedDate;
        private bool _allLoaded;
        private bool _historyLoaded;
        private Symbol _symbol;
        private ChartViewModelNew _owner;
        private bool _isLoading;
        
        /// <summary>
        /// Создает новый экземпляр страниц кэширования данных для графиков (klines).
        /// </summary>
        internal KlinesPages(ChartViewModelNew owner)
        {
            _pageSize = 128;
            _pages = new ConcurrentDictionary<long, Kline[]>();
            _lock = new SemaphoreSlim(1, 1);
            _startOffset = 259_200_000;
            _owner = owner;
        }

        public long FirstDate
        {
            get
            {
                _lock.Wait();
                try { return _firstDate; }
                finally { _lock.Release(); }
            }
            private set => _firstDate = value;
        }

        public long LastDate
        {
            get
            {
                _lock.Wait();
                try { return _lastDate; }
                finally { _lock.Release(); }
            }
        }

        public long FirstRequestedDate
        {
            get
            {
                _lock.Wait();
                try { return _firstRequestedDate; }
                finally { _lock.Release(); }
            }
            set
            {
                _lock.Wait();
                try
                {
                    _firstRequestedDate = value;
                }
                finally
                {
                    _lock.Release();
                }
            }
        }

        public bool AllLoaded { get
            {
                _lock.Wait();
                try
                {
                    return _allLoaded;
                }
                finally
                {
                    _lock.Release();
                }
            }
            set => _allLoaded = value; }

        public bool IsLoading { get => _isLoading; set => _isLoading = value; }
        public bool HistotyLoaded { 
            get
            {
                _lock.Wait();
                try
                {
                    return _historyLoaded;
                }
                finally
                {
                    _lock.Release();
                }
            }
            set => _historyLoaded = value; }

        /// <summary>
        /// Read atomically without the lock, so a renderer can detect layout changes cheaply.
        /// </summary>
        internal long TimeScaleVersion => Interlocked.Read(ref _timeScaleVersion);

        /// <summary>
        /// Given an empty history response [start, end] lying before previousFirst, returns where
        /// an earlier request should begin, or null if the range is invalid. Example: start=1000,
        /// end=1100 gives width 100, which is not above 500, so the result is 800. Example:
        /// start=150, end=250 gives width 100, which is above 75, so the result is 0.
        /// </summary>
        internal static long? GetEmptyHistoryStart(long start, long end, long previousFirst)
        {
            if (previousFirst <= 0 || start <= 0 || start >= previousFirst || end > previousFirst || end <= start)
                return null;
            var width = end - start;
            return width > start / 2 ? 0 : start - 2 * width;
        }

        /// <summary>
        /// Finds the latest hourly candle strictly before `before` and returns its start and an end
        /// capped at `before`. Example: starts 0 and 3_600_000 with before=5_000_000 give
        /// (3_600_000, 5_000_000). With no match the result is null.
        /// </summary>
        internal static (long time, long end)? GetLastHour(IEnumerable<Kline> hourly, long before)
        {
            var last = long.MinValue;
            foreach (var kline in hourly)
            {
                if (kline != null && kline.StartTime < before && kline.StartTime > last)
                    last = kline.StartTime;
            }

            return last != long.MinValue ? (last, Math.Min(before, last + 3_600_000)) : null;
        }

        /// <summary>
        /// Dictionary enumeration order is unspecified, so all pages are scanned and the collected
        /// times are sorted.
        /// </summary>
        internal long[] GetTimes()
        {
            _lock.Wait();
            try
            {
                var times = new List<long>();
                foreach (var page in _pages.Values)
                {
                    foreach (var kline in page)
                    {
                        if (kline != null)
                            times.Add(kline.StartTime);
                    }
                }

                times.Sort();
                return times.ToArray();
            }
            finally
            {
                _lock.Release();
            }
        }

        internal Kline[] GetKlines(long[] times)
        {
            _lock.Wait();
            try
            {
                return GetKlinesByTimes(times);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Returns the cached array only when the previous call used this overload with the same
        /// start and count.
        /// </summary>
        internal Kline[] GetVisibleKlines(long start, int count)
        {
            _lock.Wait();
            try
            {
                if (_visibleTimes == null && _visibleStart == start)
                {
                    if (_visibleCache is not null && _visibleCache.Length == count)
                        return _visibleCache;
                }

                var result = GetKlinesCore(start, count);
                _visibleTimes = null;
                _visibleStart = start;
                return _visibleCache = result;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// The times are cloned, so a caller that later changes its array does not corrupt the next
        /// equality check.
        /// </summary>
        internal Kline[] GetVisibleKlines(long[] times)
        {
            _lock.Wait();
            try
            {
                var sameTimes = _visibleTimes != null && times.AsSpan().SequenceEqual(_visibleTimes);
                if (sameTimes && _visibleCache != null)
                    return _visibleCache;

                var result = GetKlinesByTimes(times);
                if (!sameTimes)
                    _visibleTimes = (long[])times.Clone();
                return _visibleCache = result;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Returns true only when a new, valid timeframe and symbol were set up. It returns false
        /// when the input is unchanged, which leaves the cache intact, and also when the symbol is
        /// null or the timeframe is zero, after the cache has been cleared.
        /// </summary>
        internal bool Initialize(KlineIntervalType timeFrame, Symbol symbol)
        {
            _lock.Wait();
            try
            {
                return InitializeCore(timeFrame, symbol);
            }
            finally
            {
                _lock.Release();
            }
        }

        internal void AddValues(IEnumerable<Kline> values, long firstDate)
        {
            // The values are materialized before taking the lock, so a lazy sequence is not
            // enumerated while the lock is held.
            var array = values as Kline[] ?? values.ToArray();
            _lock.Wait();
            try
            {
                AddValuesCore(array, firstDate);
                _owner?.SetUpdate();
            }
            finally
            {
                _lock.Release();
            }
        }

        internal void MarkHistoryRequestedFrom(long firstDate)
        {
            _lock.Wait();
            try
            {
                // Only ever moves the requested boundary earlier.
                _firstRequestedDate = Math.Min(_firstRequestedDate, firstDate);
            }
            finally
            {
                _lock.Release();
            }
        }

        internal Kline[] GetKlines(long start, int count)
        {
            _lock.Wait();
            try
            {
                return GetKlinesCore(start, count);
            }
            finally
            {
                _lock.Release();
            }
        }

        internal Kline GetLast()
        {
            _lock.Wait();
            try
            {
                return GetLastCore();
            }
            finally
            {
                _lock.Release();
            }
        }

        internal void Add(Kline kline)
        {
            _lock.Wait();
            try
            {
                AddCore(kline);
            }
            finally
            {
                _lock.Release();
            }
        }

        internal Kline GetOnDate(long timeIndex)
        {
            _lock.Wait();
            try
            {
                return GetOnDateCore(timeIndex);
            }
            finally
            {
                _lock.Release();
            }
        }

        internal decimal GetVolume(long start, long count)
        {
            _lock.Wait();
            try
            {
                var klines = GetKlinesCore(start, (int)count);
                if (klines == null || klines.Length == 0)
                    return decimal.Zero;
                var volume = default(decimal);
                for (var i = 0; i < klines.Length; i++)
                {
                    var item = klines[i];
                    if (item != null)
                        volume += item.Volume;
                }
                return volume;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Both bounds are inclusive; every page is scanned because the range is given in times,
        /// not slots.
        /// </summary>
        internal decimal GetVolumeInRange(long from, long to)
        {
            _lock.Wait();
            try
            {
                var volume = default(decimal);
                foreach (var page in _pages.Values)
                {
                    foreach (var item in page)
                    {
                        if (item != null && item.StartTime >= from && item.StartTime <= to)
                            volume += item.Volume;
                    }
                }
                return volume;
            }
            finally
            {
                _lock.Release();
            }
        }

        internal Kline RemoveAfter(long trueTime)
        {
            _lock.Wait();
            try
            {
                return RemoveAfterCore(trueTime);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Keeps the slot at `time`, clears the later slots of its page and drops every later page;
        /// this works because page keys grow with time. _lastDate becomes the kept candle's time,
        /// or `time` if that slot is empty. The version is bumped even if nothing was removed.
        /// </summary>
        private Kline RemoveAfterCore(long time)
        {
            _visibleCache = null;
            Interlocked.Increment(ref _timeScaleVersion);
            if (_pageSpan == 0)
                return null;

            var (pageIndex, arrayIndex) = GetPosition(time);
            Kline result = null;

            if (_pages.TryGetValue(pageIndex, out var page))
            {
                var cleanedPage = (Kline[])page.Clone();
                for (int j = arrayIndex + 1; j < cleanedPage.Length; j++)
                    cleanedPage[j] = null;

                result = cleanedPage[arrayIndex];
                _pages[pageIndex] = cleanedPage;
            }

            var pagesToRemove = new List<long>();
            foreach (var storedPageIndex in _pages.Keys)
            {
                if (storedPageIndex > pageIndex)
                    pagesToRemove.Add(storedPageIndex);
            }
            foreach (var pi in pagesToRemove)
            {
                _pages.TryRemove(pi, out _);
            }

            _lastDate = result?.StartTime ?? time;

            return result;
        }

        private Kline GetOnDateCore(long timeIndex)
        {
            if (_pageSpan == 0)
                return null;

            var (pageIndex, arrayIndex) = GetPosition(timeIndex);
            // An empty slot falls back to the latest candle, so callers always get the newest data
            // at or past the end.
            if (!_pages.TryGetValue(pageIndex, out var page) || page[arrayIndex] == null)
                return GetLastCore();

            return page[arrayIndex];
        }

        private Kline[] GetKlinesByTimes(long[] times)
        {
            var result = new Kline[times.Length];
            if (_pageSpan == 0)
                return result;

            for (int i = 0; i < times.Length; i++)
            {
                var (pageIndex, arrayIndex) = GetPosition(times[i]);
                if (_pages.TryGetValue(pageIndex, out var page))
                {
                    var kline = page[arrayIndex];
                    // Requires an exact StartTime match, so a candle that merely shares the slot
                    // is not returned; unmatched times stay null.
                    if (kline != null && kline.StartTime == times[i])
                        result[i] = kline;
                }
            }

            return result;
        }

        /// <summary>
        /// The version rises only when a page is created or a slot gains a different start time;
        /// replacing a candle with one of the same start time, as a live update does, leaves it
        /// unchanged.
        /// </summary>
        private void AddCore(Kline kline)
        {
            _visibleCache = null;

            if (_firstDate > kline.StartTime)
                _firstDate = kline.StartTime;

            if (_lastDate < kline.StartTime)
                _lastDate = kline.StartTime;

            var (pageOffset, arrayIndex) = GetPosition(kline.StartTime);
            _pages.AddOrUpdate(
                pageOffset,
                _ =>
                {
                    var page = new Kline[_pageSize];
                    page[arrayIndex] = kline;
                    Interlocked.Increment(ref _timeScaleVersion);
                    return page;
                },
                (_, oldPage) =>
                {
                    if (oldPage[arrayIndex] == null || oldPage[arrayIndex].StartTime != kline.StartTime)
                        Interlocked.Increment(ref _timeScaleVersion);
                    var page = (Kline[])oldPage.Clone();
                    page[arrayIndex] = kline;
                    return page;
                });
        }

        private bool InitializeCore(KlineIntervalType timeframe, Symbol symbol)
        {
            if (_timeframeMs == (int)timeframe * 1000L && Equals(symbol, _symbol))
                return false;

            if (symbol != null)
            {
                _startOffset = timeframe == KlineIntervalType.OneWeek
                    ? symbol.Owner.StartWeekTimeframe(symbol)
                    : symbol.Owner.StartDayTimeframe(symbol);
                _startOffset = 1000;
            }

            _allLoaded = false;
            _historyLoaded = false;
            _lastDate = long.MinValue;
            _timeframeMs = (int)timeframe * 1000L;
            _isMonthly = timeframe == KlineIntervalType.OneMonth;
            // Monthly distances come as month counts, so each slot is one unit wide.
            _slotSize = _isMonthly ? 1 : _timeframeMs;
            _pageSpan = _pageSize * _slotSize;
            _pages.Clear();
            _visibleCache = null;
            _visibleTimes = null;
            Interlocked.Increment(ref _timeScaleVersion);

            // Sentinels so the first real date wins the min comparisons in AddValuesCore and
            // AddCore.
            _firstRequestedDate = _firstDate = long.MaxValue;

            if (symbol == null || _timeframeMs == 0)
                return false;

            _symbol = symbol;
            return true;
        }

        private void AddValuesCore(Kline[] klines, long firstDate)
        {
            // An empty batch for a range earlier than anything requested before means no older
            // history exists.
            if (klines.Length == 0)
            {
                if (firstDate < _firstRequestedDate)
                    _allLoaded = true;

                return;
            }

            // For non-prop symbols, a single-candle reply to a request at or before the earliest
            // requested date, when the stored first date equals that date, is treated as the end
            // of history.
            if (_symbol?.Exchange != ExchangeType.Prop
                && _firstRequestedDate != long.MaxValue
                && klines.Length == 1
                && firstDate <= _firstRequestedDate
                && _firstDate == _firstRequestedDate)
            {
                _allLoaded = true;
            }

            var first = klines[0];
            var last = klines[klines.Length - 1];
            if (first.StartTime >= last.StartTime && _allLoaded)
                return;

            if (_firstRequestedDate > firstDate)
                _firstRequestedDate = firstDate;

            // Uses the requested firstDate, not the first candle's time, so the requested span
            // counts as covered even where no candles exist.
            if (_firstDate > firstDate)
                _firstDate = firstDate;

            if (_lastDate < last.StartTime)
                _lastDate = last.StartTime;

            for (int i = 0; i < klines.Length; i++)
                AddCore(klines[i]);
        }

        /// <summary>
        /// Walks the pages from the start slot, copying runs of slots. A missing page leaves nulls
        /// and skips the rest of that page. Example: with 128 slots and a start at index 100 for 50
        /// candles, 28 come from the first page and 22 from the next; if the first page is missing,
        /// i jumps by 28 instead.
        /// </summary>
        private Kline[] GetKlinesCore(long start, int count)
        {
            var result = new Kline[count];
            if (count <= 0 || _pageSpan == 0)
                return result;

            var pageStep = _pageSpan;
            var (pageIndex, arrayIndex) = GetPosition(start);

            int i = 0;
            while (i < count)
            {
                if (!_pages.TryGetValue(pageIndex, out var page))
                {
                    var skipped = _pageSize - arrayIndex;
                    i += (int)skipped;
                    pageIndex += pageStep;
                    arrayIndex = 0;
                    continue;
                }

                var remainingPage = page.Length - arrayIndex;
                var remainingNeeded = count - i;
                var take = Math.Min(remainingPage, remainingNeeded);
                Array.Copy(page, arrayIndex, result, i, take);
                
                i += take;
                pageIndex += pageStep;
                arrayIndex = 0;
            }

            return result;
        }

        private Kline GetLastCore()
        {
            var time = _lastDate;
            // Returns null if not initialized, empty, or if the last date lies before the origin
            // for non-monthly timeframes.
            if (_pageSpan == 0 || time == long.MinValue || (!_isMonthly && time < _startOffset))
                return null;

            var (pageIndex, arrayIndex) = GetPosition(time);

            if (!_pages.TryGetValue(pageIndex, out var page))
                return null;

            return page[arrayIndex];
        }

        private long GetDistance(long time)
        {
            return _isMonthly
                ? KlineIntervalTypeUtility.GetSlotDistance(KlineIntervalType.OneMonth, 0, time)
                : time - _startOffset;
        }

        /// <summary>
        /// The page key is the distance rounded down to a multiple of _pageSpan, and the index is
        /// the remainder divided by the slot size. Example: 60_000 ms slots, origin 1000, time
        /// 8_001_000 give distance 8_000_000, page 7_680_000 and index 5. Monthly example: distance
        /// 300 gives page 256 and index 44.
        /// </summary>
        private (long pageIndex, int arrayIndex) GetPosition(long time)
        {
            var distance = GetDistance(time);
            var pageIndex = distance / _pageSpan * _pageSpan;
            var arrayIndex = (int)((distance - pageIndex) / _slotSize);
            return (pageIndex, arrayIndex);
        }

    }
}
