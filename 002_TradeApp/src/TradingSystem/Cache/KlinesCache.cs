/*
 * Keeps one KlinesCacheFile per symbol and interval pair, keyed by the symbol's hash code plus the
 * interval number, and sends Get, Set and Clear to that file only when the symbol has
 * CacheSavingEnabled. Initialize starts a background loop that calls SaveToCache on every symbol's
 * Klines every 30 minutes. Dispose stops that loop, runs one last save and disposes the open
 * files. RegisterSymbolUsage and UnregisterSymbolUsage keep a reference count per symbol hash, and
 * the symbol's files for every interval are closed once that count drops to zero. TTLMap pairs
 * each interval with a retention span and a default file size.
 */
using System.Collections.Concurrent;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Cache;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Cache;

internal static class KlinesCache
{
    /// <summary>
    /// KlinesCacheMaintenance also reads this table, and counts DefaultFileSize for each matching
    /// .bin file when it estimates disk use.
    /// </summary>
    internal static readonly Dictionary<KlineIntervalType, TTLInfo> TTLMap = new()
    {
        { KlineIntervalType.OneSecond, new TTLInfo(TimeSpan.FromDays(1), 4_579_328) },
        { KlineIntervalType.FiveSeconds, new TTLInfo(TimeSpan.FromDays(1), 916_480) },
        { KlineIntervalType.FifteenSeconds, new TTLInfo(TimeSpan.FromDays(1), 306_176) },
        { KlineIntervalType.ThirtySeconds, new TTLInfo(TimeSpan.FromDays(1), 153_600) },
        { KlineIntervalType.OneMinute, new TTLInfo(TimeSpan.FromDays(30), 4_194_304) },
        { KlineIntervalType.FiveMinutes, new TTLInfo(TimeSpan.FromDays(30), 524_288) },
        { KlineIntervalType.FifteenMinutes, new TTLInfo(TimeSpan.FromDays(30), 524_288) },
        { KlineIntervalType.ThirtyMinutes, new TTLInfo(TimeSpan.FromDays(30), 524_288) },
        { KlineIntervalType.OneHour, new TTLInfo(TimeSpan.FromDays(90), 524_288) },
        { KlineIntervalType.TwoHours, new TTLInfo(TimeSpan.FromDays(90), 524_288) },
        { KlineIntervalType.FourHours, new TTLInfo(TimeSpan.FromDays(90), 524_288) },
        { KlineIntervalType.OneDay, new TTLInfo(TimeSpan.FromDays(360), 524_288) },
        { KlineIntervalType.OneWeek, new TTLInfo(TimeSpan.FromDays(1080), 524_288) },
        { KlineIntervalType.OneMonth, new TTLInfo(TimeSpan.FromDays(1080), 524_288) }
    };

    /// <summary>
    /// The key is Symbol.GetHashCode(), so two symbols with the same hash share one count.
    /// </summary>
    private static readonly ConcurrentDictionary<long, int> _symbolUsageRefCount = new();
    /// <summary>
    /// The lock makes the update, the zero check and the removal in UnregisterSymbolUsage happen as
    /// one step, which ConcurrentDictionary alone does not provide.
    /// </summary>
    private static readonly object _symbolUsageLock = new();

    private static Task _maintenanceTask;
    private static CancellationTokenSource _cts;
    /// <summary>
    /// 0 means live and 1 means disposed. Only Dispose sets it. The other methods read it with
    /// CompareExchange(ref _isDisposed, 1, 1), which returns the current value and leaves it
    /// unchanged.
    /// </summary>
    private static int _isDisposed;

    internal static string CachePath { get; private set; } = string.Empty;
    private static ConcurrentDictionary<string, KlinesCacheFile> _cache { get; set; } = new(StringComparer.Ordinal);

    internal static void Initialize()
    {
        CachePath = Path.Combine(ProgramCore.SavingManager.CachePath, "Klines");
        _cts = new CancellationTokenSource();

        // The token is also given to Task.Run, so a cancel that comes before the task starts keeps
        // the delegate from running at all.
        _maintenanceTask = Task.Run(async () =>
        {
            try
            {
                while (_cts is not null)
                {
                    // When cancelled, Delay throws TaskCanceledException, which the first catch
                    // swallows to end the loop quietly.
                    await Task.Delay(TimeSpan.FromMinutes(30), _cts.Token).ConfigureAwait(false);

                    // The pattern is true when _cts is null or cancellation has been requested.
                    // The same check between symbols and exchanges lets a long save pass stop
                    // early.
                    if (_cts is not { IsCancellationRequested: false })
                        break;

                    foreach (var exchange in TradingCore.ExchangeStorage)
                    {
                        foreach (var symbol in exchange.SymbolStorage.GetSymbols(true))
                        {
                            if (_cts is not { IsCancellationRequested: false })
                                break;

                            symbol.Klines.SaveToCache();
                        }

                        if (_cts is not { IsCancellationRequested: false })
                            break;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // ignore - cancellation is expected
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.CacheException, e);
            }
            finally
            {
                // _cts is set to null before it is disposed, so the loop checks and Dispose's
                // _cts?.Cancel() see null instead of a disposed source.
                var toDispose = _cts;
                _cts = null;
                toDispose?.Dispose();
            }
        }, _cts.Token);
    }

    internal static void Dispose()
    {
        // Exchange returns the old value, so only the first call goes on. Later calls return at
        // once.
        if (Interlocked.Exchange(ref _isDisposed, 1) == 1)
            return;

        try
        {
            _cts?.Cancel();

            try
            {
                // Waits at most five seconds. If the wait times out, the method continues with no
                // error.
                _maintenanceTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.CacheException, ex);
            }
            finally
            {
                try
                {
                    // Disposing a Task that has not finished throws InvalidOperationException,
                    // which is caught and logged here so the final save still runs.
                    _maintenanceTask?.Dispose();
                }
                catch (Exception e)
                {
                    ProgramCore.LogManager.Logging(AppNotification.CacheException, e);
                }
            }

            // This last save runs whether or not the maintenance loop has already stopped.
            foreach (var exchange in TradingCore.ExchangeStorage)
                foreach (var symbol in exchange.SymbolStorage.GetSymbols(true))
                    symbol.Klines.SaveToCache();

            // The disposed files are left in _cache. Later calls do nothing, because the
            // _isDisposed flag is now set.
            foreach (var cacheFile in _cache)
                cacheFile.Value.Dispose();
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, e);
        }
    }

    internal static void RegisterSymbolUsage(Symbol symbol)
    {
        if (symbol is null || Interlocked.CompareExchange(ref _isDisposed, 1, 1) == 1)
            return;

        var symbolHash = symbol.GetHashCode();
        lock (_symbolUsageLock)
            _symbolUsageRefCount.AddOrUpdate(symbolHash, 1, (_, current) => current + 1);
    }

    internal static void UnregisterSymbolUsage(Symbol symbol)
    {
        if (symbol is null || Interlocked.CompareExchange(ref _isDisposed, 1, 1) == 1)
            return;

        var symbolHash = symbol.GetHashCode();
        lock (_symbolUsageLock)
        {
        // A symbol that was never registered is added with 0. It then goes straight on to removal,
        // because 0 is not above 0. Example: two registrations give 2, one unregister gives 1 and
        // returns, and a second unregister gives 0, which removes the count and closes the files.
        _symbolUsageRefCount.AddOrUpdate(symbolHash, 0, (_, current) => current - 1);

        if (!_symbolUsageRefCount.TryGetValue(symbolHash, out var refCount) || refCount > 0)
            return;

        _symbolUsageRefCount.TryRemove(symbolHash, out _);

        // Every enum value is tried, and intervals with no open file are skipped.
        foreach (var interval in Enum.GetValues<KlineIntervalType>())
        {
            var key = GetCacheKey(symbol, interval);

            if (!_cache.TryGetValue(key, out var cacheFile))
                continue;

            // The file is disposed before its entry is removed.
            cacheFile.Dispose();
            _cache.TryRemove(key, out _);
        }
        }
    }

    /// <summary>
    /// Returns what ReadFirstKline gives for startTimeCondition, or an empty list when saving is
    /// disabled or the cache is disposed. A null symbol throws when CacheSavingEnabled is read.
    /// </summary>
    internal static List<Kline> Get(Symbol symbol, KlineIntervalType intervalType, long startTimeCondition)
    {
        if (!symbol.CacheSavingEnabled)
            return [];

        if (Interlocked.CompareExchange(ref _isDisposed, 1, 1) == 1)
            return [];

        // A read also creates the file entry when it does not exist yet.
        var cacheFile = GetOrCreateCacheFile(symbol, intervalType);

        return cacheFile.ReadFirstKline(startTimeCondition);
    }

    internal static List<Kline> Get(
        Symbol symbol,
        KlineIntervalType intervalType,
        long startTimeCondition,
        long endTimeCondition)
    {
        if (!symbol.CacheSavingEnabled)
            return [];

        if (Interlocked.CompareExchange(ref _isDisposed, 1, 1) == 1)
            return [];

        var cacheFile = GetOrCreateCacheFile(symbol, intervalType);

        // Reads the klines between the two time conditions from the symbol and interval's file.
        return cacheFile.ReadKlines(startTimeCondition, endTimeCondition);
    }

    /// <summary>
    /// Clears only a file that is already open and never creates one. Unlike Get and Set, it does
    /// not check the disposed flag.
    /// </summary>
    internal static void Clear(Symbol symbol, KlineIntervalType interval)
    {
        if (!symbol.CacheSavingEnabled)
            return;

        GetCacheFile(symbol, interval)?.Clear();
    }

    internal static void Set(Symbol symbol, KlineIntervalType intervalType, ICollection<Kline> klines)
    {
        if (!symbol.CacheSavingEnabled)
            return;

        // An empty collection returns before any file is created.
        if (klines.Count == 0)
            return;

        var cacheFile = GetOrCreateCacheFile(symbol, intervalType);

        cacheFile.WriteKlines(klines);
    }

    private static KlinesCacheFile GetOrCreateCacheFile(Symbol symbol, KlineIntervalType intervalType)
    {
        // ConcurrentDictionary.GetOrAdd may run the factory more than once when calls race, but
        // only one KlinesCacheFile is stored and returned.
        return _cache.GetOrAdd(
            GetCacheKey(symbol, intervalType),
            _ => new KlinesCacheFile(symbol, intervalType)
        );
    }

    private static KlinesCacheFile GetCacheFile(Symbol symbol, KlineIntervalType intervalType)
    {
        return _cache.TryGetValue(GetCacheKey(symbol, intervalType), out var cacheFile)
            ? cacheFile
            : null;
    }

    private static string GetCacheKey(Symbol symbol, KlineIntervalType intervalType)
    {
        // Example: hash 12345 with interval value 4 gives the key "12345.4".
        return $"{symbol.GetHashCode()}.{(int)intervalType}";
    }

    /// <summary>
    /// TTL is the retention span for an interval, and DefaultFileSize is the size the maintenance
    /// estimate counts for each of that interval's files.
    /// </summary>
    internal readonly struct TTLInfo(TimeSpan ttl, int defaultFileSize)
    {
        internal readonly TimeSpan TTL = ttl;
        internal readonly int DefaultFileSize = defaultFileSize;
    }
}
