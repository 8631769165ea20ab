/*
 * Turns a stream of trade ticks into candles and per-timeframe price clusters, and keeps finished
 * clusters on disk as LZ4-compressed MessagePack files. A single instance is created when the type
 * initializes; its constructor subscribes to the bus and starts a background loop that drains
 * TickMessages. Tick messages first update candles for each interval below 60 seconds and then the
 * open cluster of every TimeFrame. Metadata messages rebuild cluster elements from the saved files
 * plus the live cluster and pass them to the requester's EndInit. Initialize fills the interval
 * lists and the cache path, so ticks handled before it runs produce no candles or clusters.
 * Dispose stops the loop, saves the open clusters and unsubscribes.
 */
using MessagePack;
using MessagePack.Resolvers;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Cache;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Messages;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Windows.DOM.Elements.Clusters;
using EnumsNET;
using System.Threading.Channels;
using Braroro.Utils;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Cache;

/// <summary>
/// The dictionaries below are changed by the background loop and, at shutdown, by Dispose after the
/// loop has had up to five seconds to stop.
/// </summary>
internal sealed class TradeCache : ITickListener, IBusListener
{
    /// <summary>
    /// Holds the newest open candle per symbol and interval; it is replaced once a tick falls into
    /// a later interval.
    /// </summary>
    private readonly Dictionary<Symbol, Dictionary<KlineIntervalType, Kline>> _klines = new();
    private readonly Task _tickMessageTask;
    /// <summary>
    /// Holds the cluster being filled for each symbol and timeframe. An entry comes either from
    /// Preload (the newest saved file) or from the first tick in a new time bucket.
    /// </summary>
    private readonly Dictionary<Symbol, Dictionary<TimeFrame, ClusterInfo>> _currentClusters = new();
    /// <summary>
    /// Caches the saved file times for each directory path. GetSavedClusters reads the disk once
    /// per path, and SaveClusterInfo keeps the set in step afterwards.
    /// </summary>
    private readonly Dictionary<string, HashSet<long>> _savedClusters = new(StringComparer.Ordinal);
    private static readonly List<TimeFrame> _timeFrames = new(16);
    private static readonly List<KlineIntervalType> _priceIntervals = new(32);
    /// <summary>
    /// The contractless resolver lets ClusterInfo serialize without attributes. Reads and writes
    /// must use these same options, or the LZ4 data cannot be read back.
    /// </summary>
    private static readonly MessagePackSerializerOptions _options = ContractlessStandardResolver.Options.WithCompression(MessagePackCompression.Lz4BlockArray);
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Holds 0 while live and 1 once disposed. CompareExchange(ref _disposed, 1, 1) elsewhere only
    /// reads the flag, because it swaps 1 for 1.
    /// </summary>
    private int _disposed;
    private static string _clusterPath = null!;

    internal static void Initialize()
    {
        // The tick loop treats each interval's numeric value as its length in seconds, so only
        // values under 60 are kept. For example, 15 gives 15-second candles.
        _priceIntervals.AddRange(Enums.GetValues(typeof(KlineIntervalType)).Cast<KlineIntervalType>().Where(x => (int)x < 60));
        _timeFrames.AddRange(Enums.GetValues(typeof(TimeFrame)).Cast<TimeFrame>());
        // Cluster files live under CachePath/Clusters/exchange/type/symbol hash/frame, with each
        // file named by its cluster Time.
        _clusterPath = Path.Combine(ProgramCore.SavingManager.CachePath, "Clusters");
    }
    #region Singelton 

    /// <summary>
    /// Built during type initialization, so the loop is already running before Initialize is
    /// called.
    /// </summary>
    private static readonly TradeCache? _tradeCache = new();
    public static TradeCache Instance => _tradeCache!;

    #endregion

    #region Events
    public Channel<BusMessage>? Messages { get; set; }
    public Channel<Ticker>? TickerMessages { get; set; }

    #endregion

    #region TickListener Region
    public Channel<TickMessage>? TickMessages { get; set; }
    public long ConditionHash { get; set; }
    public long AdditionalConditionHash { get; set; } = long.MaxValue;

    #endregion  
    private TradeCache()
    {

        // The token source must exist before Task.Run, because the loop dereferences it with a
        // null-forgiving operator.
        _cancellationTokenSource = new CancellationTokenSource();
        ((IBusListener)this).InitListener();
        ProgramCore.BusService.Subscribe(this);
        _tickMessageTask = Task.Run(ProcessTickMessagesAsync, _cancellationTokenSource.Token);
    }

    #region TimeFrame 
    /// <summary>
    /// Accepts bus messages from every sender.
    /// </summary>
    public bool IsSenderReceiving(IBusSender sender)
    {
        return true;
    }
    #endregion
    #region Dispose

    internal void Dispose()
    {
        // Only the first call passes. Setting the flag also makes GetClusters, Load, Preload and
        // ProcessTick return early from then on.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }
        try
        {
            _cancellationTokenSource?.Cancel();
            bool cancelled = false;
            try
            {
                // Wait returns false on timeout. The task is then left undisposed, since disposing
                // a task that has not completed throws.
                cancelled = _tickMessageTask?.Wait(TimeSpan.FromSeconds(5)) ?? true;
            }
            catch (AggregateException ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.CacheException, ex);
                // A faulted or cancelled task surfaces here as an AggregateException. IsCompleted
                // then decides whether disposing the task is allowed.
                cancelled = _tickMessageTask?.IsCompleted ?? true;
            }
            finally
            {
                if (cancelled)
                {
                    try
                    {
                        _tickMessageTask?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.CacheException, ex);
                    }
                }
            }
            // Persists each open cluster so partial buckets survive a restart. SaveClusterInfo
            // does not check the disposed flag, so these saves still happen.
            foreach (var (symbol, _) in _currentClusters)
            {
                foreach (var frame in _timeFrames)
                {
                    if (_currentClusters[symbol].ContainsKey(frame))
                    {
                        SaveClusterInfo(symbol, frame);
                    }
                }
            }
            ProgramCore.BusService.UnSubscribe(this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, ex);
        }
    }
    #endregion

    #region Load/Save
    /// <summary>
    /// Serializes into memory first, so the file is written in a single call. Any failure is logged
    /// and not rethrown.
    /// </summary>
    private static void SaveClusterInfo(ClusterInfo cluster, string fileName)
    {
        try
        {
            using var outStream = new MemoryStream();
            MessagePackSerializer.Serialize(outStream, cluster, _options);
            File.WriteAllBytes(fileName, outStream.ToArray());
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, ex);
        }
    }

    /// <summary>
    /// Returns null silently for a missing file. Any other read or format error is logged and also
    /// returns null.
    /// </summary>
    private static ClusterInfo? LoadClusterInfo(string fileName)
    {
        try
        {
            using FileStream file = File.OpenRead(fileName);
            return MessagePackSerializer.Deserialize<ClusterInfo>(file, _options);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, ex);
            return null;
        }
    }

    /// <summary>
    /// Returns an empty list when caching is disabled globally, disabled for the symbol, or after
    /// disposal. Otherwise it loads the saved clusters in time order and merges in the live one: a
    /// saved cluster with the same Time is replaced, and if none matches the live one is appended.
    /// For example, saved 10:00 and 10:05 with live 10:05 gives 10:00 plus the live 10:05.
    /// </summary>
    private List<ClusterElements> GetClusters(Symbol symbol, TimeFrame frame, int scale, bool volumeInDollars)
    {
        if (!ProgramCore.ConfigManager.General.EnableClustersCache)
        {
            return new List<ClusterElements>();
        }
        if (!symbol.CacheSavingEnabled)
        {
            return new List<ClusterElements>();
        }
        if (Interlocked.CompareExchange(ref _disposed, 1, 1) == 1)
        {
            return new List<ClusterElements>();
        }
        var clusters = Load(symbol, frame);
        // Creates the symbol's inner map here as a side effect, so ProcessTick and Preload find it
        // later.
        if (!_currentClusters.TryGetValue(symbol, out var currentCluster))
        {
            currentCluster = new Dictionary<TimeFrame, ClusterInfo>();
            _currentClusters.Add(symbol, currentCluster);
        }
        if (currentCluster.TryGetValue(frame, out var current))
        {
            bool replaced = false;
            for (int i = 0; i < clusters.Count; i++)
            {
                if (clusters[i].Time == current.Time)
                {
                    clusters[i] = current;
                    replaced = true;
                    break;
                }
            }
            if (!replaced)
            {
                clusters.Add(current);
            }
        }
        var elements = new List<ClusterElements>(clusters.Count);
        for (int i = 0; i < clusters.Count; i++)
        {
            var cluster = clusters[i];
            if (cluster == null)
                continue;
            // A cluster with no trades on either side yields no element.
            if (cluster.Buys.Count == 0 && cluster.Sells.Count == 0)
                continue;
            // ProcessTick stores DateTime.Ticks in Time. FromBinary reads such a value back as the
            // same tick count with unspecified kind.
            var time = DateTime.FromBinary(cluster.Time);
            elements.Add(new ClusterElements(symbol, time, frame));
            var clusterElement = elements[^1];
            // Each stored price is replayed as one synthetic tick carrying the aggregated volume,
            // buys first and then sells. The price row is added before UpdateValues is called.
            var buyPrices = cluster.Buys.Keys.ToList();
            for (int j = 0; j < buyPrices.Count; j++)
            {
                long price = buyPrices[j];
                if (!clusterElement.Elements.ContainsKey(price))
                {
                    clusterElement.AddPrice(price);
                }
                var tick = new Tick(symbol, price, cluster.Buys[price], time, OrderSide.Buy);
                clusterElement.UpdateValues(tick, scale, volumeInDollars);
            }

            var sellPrices = cluster.Sells.Keys.ToList();
            for (int j = 0; j < sellPrices.Count; j++)
            {
                long price = sellPrices[j];
                if (!clusterElement.Elements.ContainsKey(price))
                {
                    clusterElement.AddPrice(price);
                }
                var tick = new Tick(symbol, price, cluster.Sells[price], time, OrderSide.Sell);
                clusterElement.UpdateValues(tick, scale, volumeInDollars);
            }
        }
        return elements;
    }

    private async Task ProcessTickMessagesAsync()
    {
        try
        {
            while (!_cancellationTokenSource!.IsCancellationRequested &&
                   (_cancellationTokenSource != null || TickMessages != null))
            {
                // Drains every message that is ready before awaiting more, and stops between
                // messages once cancellation is requested.
                while (TickMessages?.Reader.TryRead(out var message) == true &&
                       _cancellationTokenSource?.IsCancellationRequested != true)
                {
                    switch (message.Type)
                    {
                        case TickMessageType.Tick:
                            if (ProgramCore.ConfigManager.General.EnableClustersCache)
                            {
                                try
                                {
                                    foreach (var frame in _priceIntervals)
                                    {
                                        // Buckets the trade time by the interval length. For
                                        // example, 125 seconds with a 30-second interval gives 125
                                        // - 5 = 120, and then 120000 milliseconds.
                                        long startTime = DateTimeUtility.ConvertToSeconds(message.Tick.TradeTime)!.Value;
                                        startTime -= startTime % (int)frame;
                                        startTime *= 1000;
                                        if (!_klines.TryGetValue(message.Tick.Symbol, out var map))
                                        {
                                            map = new Dictionary<KlineIntervalType, Kline>();
                                            _klines.Add(message.Tick.Symbol, map);
                                        }

                                        var kline = map.TryGetValue(frame, out var exKline)
                                                        ? exKline
                                                        : null;
                                        // The first tick for a symbol and interval opens a candle
                                        // whose four prices all equal the tick price.
                                        if (kline == null)
                                        {
                                            decimal price = message.Tick.Symbol.GetRealPrice(message.Tick.Price);
                                            kline = new Kline
                                            {
                                                OpenPrice = price,
                                                LowPrice = price,
                                                HighPrice = price,
                                                ClosePrice = price,
                                                StartTime = startTime,
                                                IntervalType = frame,
                                                IsClosed = false
                                            };
                                        }

                                        // Fills gaps with flat candles. With a candle at 120000, a
                                        // 30000 ms interval and a tick bucket of 210000: it closes
                                        // 120000, adds flat 150000 and 180000 at the previous
                                        // close (each closed and added in turn), then opens 210000
                                        // at the tick price. A tick older than the open candle
                                        // skips this loop.
                                        if (kline.StartTime != startTime)
                                        {
                                            long interval = (int)frame * 1000L;
                                            while (startTime > kline.StartTime)
                                            {
                                                kline.IsClosed = true;
                                                message.Tick.Symbol.Klines.Add(kline);
                                                long nextStart = kline.StartTime + interval;
                                                decimal closePrice = message.Tick.Symbol.GetRealPrice(message.Tick.Price);
                                                kline = new Kline
                                                {
                                                    OpenPrice = nextStart == startTime ? closePrice : kline.ClosePrice,
                                                    LowPrice = nextStart == startTime ? closePrice : kline.ClosePrice,
                                                    HighPrice = nextStart == startTime ? closePrice : kline.ClosePrice,
                                                    ClosePrice = nextStart == startTime ? closePrice : kline.ClosePrice,
                                                    StartTime = nextStart,
                                                    IntervalType = frame,
                                                    IsClosed = false
                                                };
                                            }
                                        }

                                        kline.UpdateFromTick(message.Tick);

                                        // Stores the candle back into the map, because the gap
                                        // loop or first-tick branch may have created a new object.
                                        if (!map.TryAdd(frame, kline))
                                        {
                                            map[frame] = kline;
                                        }

                                        // The open candle is added to the symbol's collection
                                        // after every tick, in addition to the closed ones added
                                        // above.
                                        message.Tick.Symbol.Klines.Add(kline);
                                    }
                                    // Clusters are updated after all candle intervals, once per
                                    // tick, for every TimeFrame.
                                    ProcessTick(message.Tick);
                                }
                                catch (Exception ex)
                                {
                                    ProgramCore.LogManager.Logging(AppNotification.MessagesCacheException, ex);
                                }
                            }

                            break;
                        case TickMessageType.Metadata:
                            if (message.Metadata != null)
                            {
                                ProcessMetadata(message.Metadata.Value);
                            }
                            break;
                    }
                }

                // WaitToReadAsync returns false once the channel is completed, which ends the
                // loop. Cancellation throws instead and is swallowed below.
                if (_cancellationTokenSource != null && TickMessages != null &&
                    !await TickMessages.Reader.WaitToReadAsync(_cancellationTokenSource!.Token).ConfigureAwait(false))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, ex);
        }
    }
    /// <summary>
    /// Returns the saved clusters in ascending file-name order, which is chronological because
    /// files are named by Time. Unreadable files are skipped.
    /// </summary>
    private List<ClusterInfo> Load(Symbol symbol, TimeFrame frame)
    {
        var output = new List<ClusterInfo>();
        if (Interlocked.CompareExchange(ref _disposed, 1, 1) == 1)
        {
            return output;
        }
        // This path layout must match Preload and SaveClusterInfo, or saved files are not found.
        string dir = Path.Combine(_clusterPath, symbol.Exchange.ToString(), symbol.Type.GetDescription()!, symbol.GetHashCode().ToString(), frame.GetDescription()!);
        var files = GetSavedClusters(dir);
        if (files.Count > 0)
        {
            foreach (long file in files.Order())
            {
                var info = LoadClusterInfo(Path.Combine(dir, $"{file}{".bin"}"));
                if (info != null)
                {
                    output.Add(info);
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Seeds the current cluster for a frame with the newest saved file, so a restart can continue
    /// that bucket. A newer in-memory cluster is kept instead.
    /// </summary>
    private void Preload(Symbol symbol, TimeFrame frame)
    {
        if (!symbol.CacheSavingEnabled)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _disposed, 1, 1) == 1)
        {
            return;
        }
        string dir = Path.Combine(_clusterPath, symbol.Exchange.ToString(), symbol.Type.GetDescription()!, symbol.GetHashCode().ToString(), frame.GetDescription()!);
        var files = GetSavedClusters(dir);
        if (files.Count == 0)
        {
            return;
        }
        var cluster = LoadClusterInfo(Path.Combine(dir, $"{files.Max()}{".bin"}"));
        if (cluster == null)
            return;
        if (!_currentClusters.TryGetValue(symbol, out var clusters))
        {
            clusters = new Dictionary<TimeFrame, ClusterInfo>();
            _currentClusters.Add(symbol, clusters);
        }
        if (clusters.TryGetValue(frame, out var value) && value != null)
        {
            if (value.Time > cluster.Time)
            {
                return;
            }
        }
        clusters.Add(frame, cluster);
    }

    /// <summary>
    /// For each timeframe, the trade time rounded to the frame picks the bucket. A change of bucket
    /// saves the old cluster and starts a new one before the tick is added.
    /// </summary>
    private void ProcessTick(Tick tick)
    {
        if (Interlocked.CompareExchange(ref _disposed, 1, 1) == 1)
        {
            return;
        }
        if (!_currentClusters.TryGetValue(tick.Symbol, out var clusters))
        {
            clusters = new Dictionary<TimeFrame, ClusterInfo>();
            _currentClusters.Add(tick.Symbol, clusters);
        }
        try
        {
            foreach (var frame in _timeFrames)
            {
                if (!clusters.ContainsKey(frame))
                {
                    // Runs only while the frame has no entry, so at most one disk read per symbol
                    // and frame until an entry exists.
                    Preload(tick.Symbol, frame);
                }
                long time = tick.TradeTime.Round(frame).Ticks;
                if (!clusters.TryGetValue(frame, out var current))
                {
                    current = new ClusterInfo { Time = time };
                    clusters.Add(frame, current);
                }
                if (current == null)
                {
                    current = new ClusterInfo { Time = time };
                    clusters[frame] = current;
                }
                if (current.Time != time)
                {
                    // Must run before the replacement, because SaveClusterInfo reads the cluster
                    // from the map rather than from a parameter.
                    SaveClusterInfo(tick.Symbol, frame);
                    current = new ClusterInfo { Time = time };
                    clusters[frame] = current;
                }

                current.Add(tick);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, ex);
        }
    }
    /// <summary>
    /// Saves only when both the buy and sell sides hold data. Before writing, it deletes files
    /// whose time is at or after this cluster's Time, or older than 100 frame lengths (as given by
    /// FrameToTicks) before it.
    /// </summary>
    private void SaveClusterInfo(Symbol symbol, TimeFrame frame)
    {
        if (!symbol.CacheSavingEnabled)
        {
            return;
        }
        if (!_currentClusters.TryGetValue(symbol, out var clusters))
        {
            return;
        }
        if (!clusters.TryGetValue(frame, out var cluster) || cluster == null || cluster.Buys.Count == 0 ||
            cluster.Sells.Count == 0)
        {
            return;
        }
        try
        {
            long limit = cluster.Time - 100 * DateTimeUtility.FrameToTicks(frame);
            string dir = Path.Combine(_clusterPath, symbol.Exchange.ToString(), symbol.Type.GetDescription()!, symbol.GetHashCode().ToString(), frame.GetDescription()!);
            var files = GetSavedClusters(dir);
            var toDelete = new List<long>();
            foreach (long file in files)
            {
                // Failed deletes are ignored, and the file's time stays in the cached set.
                if (file >= cluster.Time || file < limit)
                {
                    try
                    {
                        File.Delete(Path.Combine(dir, $"{file}{".bin"}"));
                        toDelete.Add(file);
                    }
                    catch
                    {
                    }
                }
            }
            foreach (long file in toDelete)
            {
                files.Remove(file);
            }
            // Naming the file by Time is what lets Load sort the files chronologically and Preload
            // pick the newest with Max.
            SaveClusterInfo(cluster, Path.Combine(dir, $"{cluster.Time}{".bin"}"));
            files.Add(cluster.Time);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CacheException, ex);
        }
    }
    /// <summary>
    /// Only file names that parse as long are recorded. A missing directory is created so later
    /// writes succeed. The returned set is the cached instance, and callers change it in place.
    /// </summary>
    private HashSet<long> GetSavedClusters(string path)
    {
        if (!_savedClusters.TryGetValue(path, out var savedClusters))
        {
            savedClusters = [];
            if (Directory.Exists(path))
            {
                foreach (string file in Directory.EnumerateFiles(path))
                {
                    if (long.TryParse(Path.GetFileNameWithoutExtension(file), out long fileName))
                    {
                        savedClusters.Add(fileName);
                    }
                }
            }
            else
            {
                Directory.CreateDirectory(path);
            }
            _savedClusters[path] = savedClusters;
        }
        return savedClusters;
    }

    /// <summary>
    /// EndInit is called even for metadata without a symbol, so the requester always gets a list,
    /// possibly empty.
    /// </summary>
    private void ProcessMetadata(TickMetadata metadata)
    {
        var clusters = metadata.Symbol != null
                           ? GetClusters(metadata.Symbol, metadata.Frame, metadata.ScalePrice, metadata.VolumeInDollars)
                           : new List<ClusterElements>();
        metadata.ClustersElements.EndInit(clusters);
    }
    #endregion
}
