/*
 * Supplies Hyperliquid market data for one symbol type, using a REST service for server time and
 * candle history and WebSocket wrappers for order books, trades and tickers. ConnectAsync builds
 * the REST service, probes server time, loads symbols once, marks the provider Connected and
 * starts a 20-second clock-sync loop. The offset from that loop later turns message timestamps
 * into latency samples. Subscriptions go either to combined sockets, each created for one owner
 * symbol, or to watchlist sockets that carry ticker batches of up to 300 streams, and _syncRoot
 * guards every socket list. Every incoming socket message passes through ProcessingSocketData,
 * which routes it by channel name to a parser that updates the matching Symbol; DisconnectAsync
 * stops the sync loop, disconnects all sockets, clears the lists and disposes the REST service.
 */
using EnumsNET;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.GoldRush;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

/// <summary>
/// Derived classes supply GetSymbolsInfoAsync; the protected SymbolType decides which symbols
/// AddSymbols keeps and under which type socket messages look up their symbols in storage.
/// </summary>
internal abstract class HyperliquidBaseMarketDataByTypeProvider : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Ticker sockets opened by SubscribeWatchlist, each created with one batch of at most
    /// MaxSymbolSubscribedCount subscribe requests; UnsubscribeWatchlist removes and disposes a
    /// socket once its subscription count drops to zero.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _watchlistWebSockets;
    /// <summary>
    /// Sockets opened by SubscribeToSymbol, each created with the owning symbol's GetHashCode as
    /// OwnerHash; UnsubscribeSymbol removes one when it has no subscription left.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _combinedWebSockets;
    private readonly List<ListingWebSocketWrapper> _listingSockets;
    /// <summary>
    /// Taken around each access to the three socket lists; methods that must await, such as
    /// UnsubscribeAllAsync and the type-wide ResubscribeOrderBookAsync, copy what they need under
    /// it and do the awaited work outside.
    /// </summary>
    private readonly Lock _syncRoot;
    /// <summary>
    /// Optional handler passed to HttpUtility.Create; when it is set, or a proxy is in effect, the
    /// REST service receives true as its third constructor argument.
    /// </summary>
    private readonly HttpMessageHandler? _handler;

    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private bool _isBanned;
    /// <summary>
    /// Set by StartServerTimeSync; StopServerTimeSync cancels and disposes the source and drops the
    /// task reference.
    /// </summary>
    private CancellationTokenSource? _serverTimeSyncCts;
    private Task? _serverTimeSyncTask;
    /// <summary>
    /// Set after the first successful symbol load and never reset, so later reconnects of this
    /// instance skip that load step.
    /// </summary>
    private bool _symbolsLoaded;

    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;
    public event EventHandler<ConnectionStatus>? OnStatusChanged;
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    public abstract Task<List<Symbol>?> GetSymbolsInfoAsync (CancellationTokenSource? cancellationTokenSource = null);

    protected HyperliquidBaseMarketDataByTypeProvider (
        MarketDataProviderType type,
        IExchange exchange,
        HttpMessageHandler? handler = null
    )
    {
        _watchlistWebSockets = [];
        _combinedWebSockets = [];
        _listingSockets = [];
        _syncRoot = new Lock();
        TimeSyncer = new ServerTimeSyncer();

        Type = type;
        Exchange = exchange;
        Credential = null;

        _handler = handler;
    }

    /// <summary>
    /// A proxy applies only when the exchange's ProxyType is All; any other mode yields null for
    /// both REST and socket connections.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType != ProxyType.All ? null : Exchange.Proxy;
    /// <summary>
    /// Clock-offset estimator fed by GetServerTimeAsync and read by the order book handlers for
    /// latency and by the ticker handler for funding time.
    /// </summary>
    public ServerTimeSyncer TimeSyncer { get; }
    public ExchangeCredential? Credential { get; set; }

    public IExchange Exchange { get; private set; }
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

    /// <summary>
    /// MarketDataProviderType.
    /// </summary>
    public MarketDataProviderType Type { get; }

    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            // Raises OnStatusChanged only on a real change; assigning the current value does
            // nothing.
            if (value == _status) return;
            _status = value;
            OnStatusChanged?.Invoke(this, _status);
        }
    }

    /// <summary>
    /// Collapses the detailed status into three states: None, Disconnected and Disposed read as
    /// Disconnected, and the three transitional states read as InProgress. Any other value,
    /// Disabled included, throws.
    /// </summary>
    public ExchangeStatus ShortStatus =>
        Status switch
        {
            ConnectionStatus.None => ExchangeStatus.Disconnected,
            ConnectionStatus.Disconnected => ExchangeStatus.Disconnected,
            ConnectionStatus.Disposed => ExchangeStatus.Disconnected,
            ConnectionStatus.Connected => ExchangeStatus.Connected,
            ConnectionStatus.Connecting => ExchangeStatus.InProgress,
            ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
            ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
            _ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
        };

    /// <summary>
    /// Size limit of one watchlist batch; SubscribeWatchlist opens a new socket each time a batch
    /// reaches this count.
    /// </summary>
    public int MaxSymbolSubscribedCount => 300;
    /// <summary>
    /// Look-back depth in candles used by RequestKlines, which requests no history older than 4950
    /// intervals before now. For an interval value of 60, which RequestKlines treats as seconds,
    /// that is 4950 × 60 000 ms = 297 000 000 ms, or 82.5 hours.
    /// </summary>
    public int MaxCountKlins => 5000 - 50;
    /// <summary>
    /// Within this class only LoadKlinesAsync writes the flag, clearing it after any successful
    /// reply. While the flag is true, RequestKlines returns an empty result.
    /// </summary>
    public bool IsBanned
    {
        get => _isBanned;
        set
        {
            if (_isBanned == value) return;
            _isBanned = value;
        }
    }

    public bool KlinesHasCloseState => false;
    public bool CacheSavingEnabled => false;
    public bool HasCombinedDepth => false;
    public string DefaultAsset => "USDC";

    /// <summary>
    /// Routes to the exchange's provider for another symbol type; the three-argument
    /// KlineIntervalEquals goes through this indexer.
    /// </summary>
    public virtual IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    protected SymbolType SymbolType { get; set; }
    protected HyperliquidRestService? RestService { get; private set; }

    /// <summary>
    /// Candle count per REST request; RequestKlines multiplies it by the interval to size the time
    /// span of each chunk.
    /// </summary>
    public int KlinesCountLimit (KlineIntervalType interval) => 5000;

    #region Initialization

    /// <summary>
    /// Both timeframe starts return 0 for every symbol.
    /// </summary>
    public int StartDayTimeframe (Symbol symbol) => default;

    public long StartWeekTimeframe (Symbol symbol) => default;

    public OrderBook CreateOrderBook (Symbol symbol) => new HyperliquidOrderBook(symbol);

    /// <summary>
    /// Works in two passes. The first counts symbols of this provider's SymbolType so the array is
    /// sized exactly. The second builds a fresh Symbol for each match, stamped with this exchange's
    /// type and bound to this provider through Initialize, and the whole batch is then inserted
    /// with the given mode. Symbols of other types are ignored, and if none match, storage is left
    /// untouched.
    /// </summary>
    public void AddSymbols (List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        int count = 0;

        foreach (Symbol symbol in addList)
        {
            if (symbol.Type == SymbolType)
                count++;
        }

        if (count == 0)
            return;

        Symbol[] symbols = new Symbol[count];
        int index = 0;

        for (int i = 0; i < addList.Count; i++)
        {
            Symbol symbol = addList[i];
            if (symbol.Type != SymbolType) continue;
            // Only the new instance, filled through symbol.Map, goes into storage.
            var newSymbol = new Symbol(symbol.Name, Exchange.Type, symbol.Type);
            symbol.Map(newSymbol);
            newSymbol.Initialize(this);
            symbols[index++] = newSymbol;
        }

        Storage.AddRange(symbols, SymbolType, insertMode);
    }

    /// <summary>
    /// Removes each stored symbol whose ServerHashCode equals that of any entry in removeList,
    /// walking the array from GetSymbols(false) rather than the storage itself. The cost grows with
    /// the number of stored symbols times the number requested.
    /// </summary>
    public void RemoveSymbols (List<Symbol> removeList)
    {
        Symbol[] symbols = Storage.GetSymbols(false);
        for (int i = 0; i < symbols.Length; i++)
        {
            Symbol symbol = symbols[i];
            if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
                Storage.Remove(symbol);
        }
    }

    public async Task<bool> ConnectAsync (CancellationTokenSource? cancellationTokenSource = null)
    {
        // Returns false at once when the provider is already Connected or Disabled. After that,
        // each failing step (REST service creation, server-time probe, first symbol load) sets
        // Disconnected and returns false.
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
            return false;
        Status = ConnectionStatus.Connecting;

        try
        {
            // Any previous REST service is disposed before a new one is built, so a reconnect
            // never keeps an old client.
            RestService?.Dispose();
            RestService = CreateRestService();
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(
                Exchange.Type,
                SymbolType,
                out _
            );
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.MarketDataProviderConnectionError,
                Type,
                SymbolType,
                ex
            );
            Status = ConnectionStatus.Disconnected;
            return false;
        }

        // The server-time call serves as the connectivity check and also seeds TimeSyncer with its
        // first sample. A null result means the REST service was missing or the request failed,
        // and either one ends the attempt.
        long? time = await GetServerTimeAsync().ConfigureAwait(false);
        if (time == null)
        {
            Status = ConnectionStatus.Disconnected;
            return false;
        }

        // Symbols are fetched here only when neither gRPC nor an earlier connect of this instance
        // has loaded them.
        if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_symbolsLoaded)
        {
            bool load = await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource)
                .ConfigureAwait(false);
            if (!load)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            _symbolsLoaded = true;
        }

        // From this point the provider is Connected and OnConnect has fired, even if the final
        // symbol check below returns false.
        OnConnectionOpened();

        // Restarts the 20-second clock-sync loop; the probe above has already supplied the first
        // sample.
        await StartServerTimeSync().ConfigureAwait(false);
        SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

        // Returns true when the symbols manager already reports Connected; otherwise the result of
        // one more symbol fetch becomes the return value.
        return TradingCore.SymbolsManager.State == ConnectionStatus.Connected ||
               await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
    }

    public async Task<bool> DisconnectAsync ()
    {
        // Returns false without doing anything when the provider is already Disconnected. The sync
        // loop stops first, then every socket disconnects, then the lists are cleared, and the
        // REST service is disposed last.
        if (Status == ConnectionStatus.Disconnected)
            return false;
        Status = ConnectionStatus.Disconnecting;

        try
        {
            await StopServerTimeSync().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);

            //Очистка_Ресурсов 
            using (_syncRoot.EnterScope())
            {
                _combinedWebSockets.Clear();
                _watchlistWebSockets.Clear();
                _listingSockets.Clear();
            }
            
            RestService?.Dispose();
        }
        catch (Exception ex)
        {
            // On any exception the status stays Disconnecting, OnDisconnect is not raised, and the
            // caller gets false.
            ProgramCore.LogManager.Logging(
                AppNotification.MarketDataProviderDisconnectionError,
                SymbolType,
                Type,
                ex
            );
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public async ValueTask DisposeAsync ()
    {
        // Disposing simply disconnects, so a provider that is already Disconnected does nothing
        // here.
        await DisconnectAsync().ConfigureAwait(false);
    }

    private HyperliquidRestService CreateRestService ()
    {
        try
        {
            // The third argument is true whenever a custom handler or a proxy is in play.
            var client = HttpUtility.Create(_handler, Proxy);
            return new HyperliquidRestService(
                client,
                HyperliquidConsts.DefaultBaseRESTUrl,
                Proxy != null || _handler != null
            );
        }
        catch (Exception)
        {
            throw;
        }
    }

    private void OnConnectionOpened ()
    {
        Status = ConnectionStatus.Connected;
        OnConnect?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Ping Thread

    /// <summary>
    /// Метод для получения серверного timestamp.
    /// Вычисляет-и-сохраняет смещение часов относительно сервера
    /// Смещение часов нужно в дальнейшем, чтобы вычислить ping.
    /// </summary>
    /// <returns> timestamp вернет серверный timestamp. </returns>
    public async Task<long?> GetServerTimeAsync ()
    {
        // With no REST service, or a disposed one, the method returns null without sending a
        // request, and ConnectAsync treats that as a failed connect.
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            long t0 = TradingCore.GetFastUnixTimeMs();
            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            HyperliquidServerTime? response = await RestService.SendPublicAsync<HyperliquidServerTime>(
                "/info",
                HttpMethod.Post,
                cts.Token,
                content: HyperliquidConsts.ExchangeStatusQuery
            ).ConfigureAwait(false);

            long t3 = TradingCore.GetFastUnixTimeMs();
            long serverTime = response.ServerTime;

            // The round trip is measured on the local fast clock. A negative value, which appears
            // when the local clock steps back, still returns the server time but records no
            // sample.
            long rtt = t3 - t0;
            if (rtt < 0)
                return serverTime;
            // The server is taken to stamp its reply halfway through the round trip, so offset =
            // server − (t0 + rtt/2). For example, t0 = 1 000, t3 = 1 200 and server = 1 150 give
            // rtt = 200 and offset = 1 150 − 1 100 = 50 ms. Adding such an offset to a local time
            // approximates server time, and the order book handlers use TimeSyncer.OffsetMs that
            // way.
            long offset = serverTime - (t0 + rtt / 2);

            // Only round trips of 500 ms or less feed TimeSyncer; slower replies still return
            // serverTime but add no sample.
            if (rtt <= 500)
                TimeSyncer.AddSample(rtt, offset);

            return serverTime;
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(Exchange.Type, SymbolType, out _);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeServerTimeFailed,
                Exchange.Type,
                SymbolType,
                "Market",
                ex
            );
        }

        // Both failure paths log and end here; default for long? is null.
        return default;
    }

    /// <summary>
    /// Метод запускает отдельный поток-Task, который каждые 20 секунд отправляет ping серверу.
    /// Синхронизирует часы с сервером. Обновляет смещение часов OffsetMs.
    /// </summary>
    private async Task StartServerTimeSync ()
    {
        // Если цикл уже запущен, он перезапускается
        if (_serverTimeSyncTask != null && !_serverTimeSyncTask.IsCompleted)
            await StopServerTimeSync().ConfigureAwait(false);

        // Each run gets a new source, because StopServerTimeSync cancels and disposes the previous
        // one.
        _serverTimeSyncCts = new CancellationTokenSource();
        CancellationToken token = _serverTimeSyncCts.Token;
        _serverTimeSyncTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancellation during the 20-second wait ends the loop. A GetServerTimeAsync
                    // call already in flight is not tied to this token and runs until its own
                    // 15-second timeout.
                    await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                // Each pass waits first and samples afterwards, so the loop's first sample comes
                // 20 s after start.
                await GetServerTimeAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Останавливает цикл установки смещения часов.
    /// </summary>
    private async Task StopServerTimeSync ()
    {
        // The source is cancelled and disposed only once; a source that is already cancelled is
        // left as it is.
        if (_serverTimeSyncCts != null && _serverTimeSyncCts.IsCancellationRequested is false)
        {
            _serverTimeSyncCts?.Cancel();
            _serverTimeSyncCts?.Dispose();
            _serverTimeSyncCts = null;
        }

        if (_serverTimeSyncTask != null)
        {
            // Waits at most one second for the loop to end. The task reference is dropped either
            // way, so a request already in flight may still finish after this returns.
            await Task.WhenAny(_serverTimeSyncTask, Task.Delay(1000)).ConfigureAwait(false);
            _serverTimeSyncTask = null;
        }
    }

    #endregion

    #region Klines

    public bool KlineIntervalEquals (SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // Delegates to the provider for the given symbol type; this class's own two-argument
        // version treats intervals as equal only when they are identical.
        return this[type].KlineIntervalEquals(klineInterval, timeFrame);
    }

    public bool KlineIntervalEquals (KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return klineInterval == timeFrame;
    }

    public async Task<KlineData?> RequestKlines (
        Symbol symbol,
        KlineIntervalType intervalType,
        long start,
        long end,
        CancellationToken? cancellationToken,
        Action<Kline[]?, bool>? asyncUpdateKlines
    )
    {
        // Свечи с интервалом меньше минуты не загружаются
        if ((int)intervalType < 60)
        {
            // Intervals whose value is below 60 get an empty list with the interval set.
            return new KlineData
            {
                Klines = [],
                IntervalType = intervalType
            };
        }

        // While the provider is banned nothing is requested, and the returned KlineData has no
        // fields set here.
        if (IsBanned)
            return new KlineData();

        // The oldest time still requested is now minus MaxCountKlins intervals, in milliseconds.
        long minValidTime =
            DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow)!.Value -
            ((int)intervalType * 1000L * MaxCountKlins);

        // A range lying wholly before that window is answered by calling asyncUpdateKlines(null,
        // true) and returning an empty KlineData.
        if (end <= minValidTime)
        {
            asyncUpdateKlines?.Invoke(null, true);
            return new KlineData();
        }

        // A range that starts before the window is clipped to the window's start.
        if (start < minValidTime && minValidTime > 0)
            start = minValidTime;

        cancellationToken ??= CancellationToken.None;
        cancellationToken.Value.ThrowIfCancellationRequested();
        // The value is a span in milliseconds: interval seconds × 5000 candles × 1000. For
        // example, interval 60 gives 300 000 000 ms, and a range of 700 000 000 ms then gives
        // ceil(2.33) = 3 chunks.
        long intervalSeconds = (long)intervalType * KlinesCountLimit(intervalType) * 1000;
        int chunkCount = (int)Math.Ceiling((decimal)(end - start) / intervalSeconds);
        // When end is not after start, the chunk count is zero or negative and an empty list is
        // returned.
        if (chunkCount <= 0)
        {
            return new KlineData()
            {
                Klines = [],
                IntervalType = intervalType
            };
        }

        TaskCompletionSource<List<Kline>?>[] tcs = new TaskCompletionSource<List<Kline>?>[chunkCount];
        for (int i = 0; i < chunkCount; i++)
        {
            // RunContinuationsAsynchronously stops the collecting loop below from resuming inline
            // on the worker thread that completes a chunk.
            tcs[i] = new TaskCompletionSource<List<Kline>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var totalList = new List<Kline>(4096);
        int count = 0;
        var result = new List<Kline>?[chunkCount];

        for (int i = 0; i < chunkCount; i++)
        {
            int index = i;
            // Chunk i covers [start + i·span, min(end, start + (i+1)·span)]. The last chunk is cut
            // at end, and neighbouring chunks share a boundary value.
            long from = start + intervalSeconds * index;
            long to = Math.Min(end, from + intervalSeconds);
            _ = Task.Run(async () =>
            {
                try
                {
                    List<Kline>? chunk = await LoadKlinesAsync(symbol, intervalType, from, to, cancellationToken)
                        .ConfigureAwait(false);
                    tcs[index].TrySetResult(chunk);
                }
                catch (OperationCanceledException)
                {
                    // Failed chunks complete with null instead of faulting, so the collector can
                    // still move on. Only cancellation of the caller's own token marks a chunk as
                    // cancelled.
                    if (!cancellationToken.Value.IsCancellationRequested)
                        tcs[index].TrySetResult(null);
                    else
                        tcs[index].TrySetCanceled(cancellationToken.Value);
                }
                catch
                {
                    tcs[index].TrySetResult(null);
                }
            });
        }

        try
        {
            // Chunks are collected newest first, so the callback receives the most recent candles
            // before older ones. Awaiting a chunk that was cancelled throws, and collection ends
            // quietly through the OperationCanceledException handler.
            for (int i = chunkCount - 1; i >= 0; i--)
            {
                cancellationToken.Value.ThrowIfCancellationRequested();
                var klines = await tcs[i].Task.ConfigureAwait(false);
                int attempt = 0;
                if (klines == null)
                {
                    while (attempt < count && !IsBanned)
                    {
                        cancellationToken.Value.ThrowIfCancellationRequested();
                        await Task.Delay(1000 * ++attempt, cancellationToken.Value).ConfigureAwait(false);
                        long from = start + intervalSeconds * i;
                        long to = Math.Min(end, from + intervalSeconds);
                        klines = await LoadKlinesAsync(symbol, intervalType, from, to, cancellationToken).ConfigureAwait(false);
                        if (klines != null)
                            break;
                    }
                }

                // Each chunk that arrives is stored under its index for the final assembly and
                // passed to the callback as a new array.
                if (klines != null)
                {
                    result[i] = klines;
                    asyncUpdateKlines?.Invoke(klines.ToArray(), false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadKlinesFailed,
                e
            );
        }
        finally
        {
            // Runs on success, cancellation and error alike. It appends the stored chunks in
            // ascending index order, oldest first, and skips chunks that never arrived, so partial
            // history is still returned.
            for (int i = 0; i < chunkCount; i++)
            {
                if (result[i] != null)
                    totalList.AddRange(result[i]!);
            }
        }

        if (totalList.Count > 0)
        {
            // When the last candle is still open, its open price goes to TryUpdateSymbolTickSize.
            Kline lastKline = totalList[^1];
            if (!lastKline.IsClosed)
            {
                HyperliquidMarketDataProviderHelper.
                    TryUpdateSymbolTickSize(symbol, lastKline.OpenPrice);
            }
        }

        return new KlineData() { Klines = totalList, IntervalType = intervalType };
    }

    /// <summary>
    /// Отправляет запрос на получение свечей.
    /// </summary>
    /// <param name="symbol"> Символ для которого мы хотим получить свечи. </param>
    /// <param name="intervalType"> Тайфрейм. </param>
    /// <param name="start"> Начало таймфрейма. </param>
    /// <param name="end"> Конец таймфрейма. </param>
    /// <param name="cancellationToken"> Токен отмены. </param>

    private async Task<List<Kline>?> LoadKlinesAsync (
        Symbol symbol,
        KlineIntervalType intervalType,
        long start,
        long end,
        CancellationToken? cancellationToken
    )
    {
        // Returns null without sending a request when there is no live REST service.
        if (RestService?.IsDisposed ?? true)
            return null;

        // Read once, so every candle in the reply is judged closed against the same instant.
        long? now = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow);
        // The candleSnapshot query is a nested object, type plus req holding coin, interval,
        // startTime and endTime, serialised with Newtonsoft.Json. The interval string is the enum
        // member value of the converted interval type.
        Dictionary<string, object> requestBody = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "coin", symbol.Name },
            { "interval", HyperliquidEnumConverter.ConvertToKlineIntervalType(intervalType).GetEnumMemberValue() },
            { "startTime", start },
            { "endTime", end }
        };
        var query = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "type", "candleSnapshot" },
            { "req", requestBody }
        };
        CancellationToken ct = cancellationToken ?? CancellationToken.None;
        using CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // The request can be cancelled either by the caller's token or by a 15-second timeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            var klines = await RestService.SendPublicAsync<HyperliquidKline[]>("/info",
                HttpMethod.Post, linked.Token, content: Newtonsoft.Json.JsonConvert.SerializeObject(query)).ConfigureAwait(false);
            var klinesArray = klines.ToArray();
            var klinesList = new List<Kline>(klinesArray.Length);
            // Candles are mapped starting from the last element, and IsClosed is true only when a
            // candle's close time is before now. The OrderBy below then returns them in ascending
            // StartTime order, whatever order the reply used.
            for (int i = klinesArray.Length - 1; i >= 0; i--)
            {
                Kline kline = HyperliquidKlineMapper.ToKline(klinesArray[i]);
                kline.IsClosed = klinesArray[i].CloseTime < now;
                klinesList.Add(kline);
            }

            // Any successful reply lifts the banned flag.
            IsBanned = false;

            return klinesList
                .OrderBy(x => x.StartTime)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and the 15-second timeout both come back as null, the same as an
            // error.
            return null;
        }
        catch (DefaultRestException e)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadKlinesFailed,
                intervalType,
                Type,
                SymbolType,
                "MarketData",
                e
            );
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeLoadKlinesFailed,
                intervalType,
                Type,
                SymbolType,
                "MarketData",
                e
            );
        }

        return null;
    }

    #endregion

    #region Subscribe DOM

    #region Subscribe

    //WARN: метод помеченный DynamicDependency пропускает проверку на кодовую тримминг-безопасность
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.PublicMethods,
        typeof(HyperliquidSocketSubscriptionParams)
    )]
    //метод используется с IL2026 предупреждением
    [UnconditionalSuppressMessage("AOT", "IL3050")]
    public async Task<bool> SubscribeToCombinedUpdateAsync (Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // available ends up true only when OrderBook is among the requested flags and no combined
        // socket owned by this symbol already carries an order book. After the subscription, order
        // book processing starts when available is true or when processing is not yet running. The
        // subscription result is returned in either case.
        var types = subscriptionParams.Type;
        bool available = EnumsNET.FlagEnums.HasAnyFlags(types, SubscriptionType.OrderBook);
        if (available)
        {
            using (_syncRoot.EnterScope())
            {
                foreach (CombinedWebSocketWrapper item in _combinedWebSockets)
                {
                    if (item.OwnerHash != symbol.GetHashCode())
                        continue;
                    if (item.Contains(SubscriptionType.OrderBook))
                    {
                        available = false;
                        break;
                    }
                }
            }
        }

        // Every flag goes through SubscribeToSymbol with OnOrderBookReceived as its handler, and
        // that handler feeds the same router as every other socket.
        bool result = await SubscribeToSymbol(symbol, subscriptionParams, OnOrderBookReceived).ConfigureAwait(false);

        if (available || !symbol.OrderBook.IsProcessing)
        {
            symbol.OrderBook.StartProcess();
        }

        return result;
    }

    #endregion

    #region Watchlist

    //WARN: метод помеченный DynamicDependency пропускает проверку на кодовую тримминг-безопасность
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.PublicMethods,
        typeof(HyperliquidSocketSubscriptionParams)
    )]
    //метод используется с IL2026 предупреждением
    [UnconditionalSuppressMessage("AOT", "IL3050")]
    public void SubscribeWatchlist (Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // Watchlist subscriptions need a Connected provider; otherwise the attempt is logged and
        // nothing is sent.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.SubscriptionNotPossible,
                SubscriptionType.Tickers,
                Type,
                SymbolType);
            return;
        }

        var currentList = new List<HyperliquidSocketRequest>(MaxSymbolSubscribedCount);
        using (_syncRoot.EnterScope())
        {
            foreach (Symbol symbol in symbols)
            {
                // Symbols are tracked by GetHashCode, and the first watchlist socket that contains
                // the hash decides whether the symbol is already subscribed.
                int hashCode = symbol.GetHashCode();
                WatchlistWebSocketWrapper? socket = _watchlistWebSockets
                    .Find(x => x.Contains(hashCode));

                // Symbols already subscribed are skipped. Any unsent remainder left when the last
                // symbol is skipped is flushed after the loop.
                if (socket?.IsSubscribed(hashCode) == true)
                    continue;

                HyperliquidSocketSubscriptionParams subscriptionParameters =
                    HyperliquidMarketDataProviderHelper.
                        GetSubscriptionArgs(
                            symbol,
                            new SubscriptionParams(SubscriptionType.Tickers)
                        );
                var subscriptionRequest = new HyperliquidSocketRequest(
                    "subscribe",
                    subscriptionParameters
                );
                currentList.Add(subscriptionRequest);

                // A batch is sent when it reaches 300 requests or when the current symbol equals
                // the last array element, and each send opens a new socket for that batch. For
                // example, 650 symbols that are all new give sockets of 300, 300 and 50.
                if (currentList.Count == MaxSymbolSubscribedCount ||
                    symbol.Equals(symbols[^1]))
                {
                    socket = new WatchlistWebSocketWrapper();
                    _watchlistWebSockets.Add(socket);
                    // Connect receives the requests together with the SymbolHash of each request's
                    // Args; a request without Args throws.
                    socket.Connect(
                        HyperliquidConsts.WebSocketUrl,
                        currentList,
                        currentList.Select(x =>
                            (x.Args ?? throw new InvalidOperationException("A subscription requires arguments.")).SymbolHash),
                        Proxy,
                        OnMessageReceived
                    );

                    currentList.Clear();
                }
            }

            // Sends any requests left over when the final array element was already subscribed and
            // therefore skipped.
            if (currentList.Count > 0)
            {
                var remainderSocket = new WatchlistWebSocketWrapper();
                _watchlistWebSockets.Add(remainderSocket);
                remainderSocket.Connect(
                    HyperliquidConsts.WebSocketUrl,
                    currentList,
                    currentList.Select(x =>
                        (x.Args ?? throw new InvalidOperationException("A subscription requires arguments.")).SymbolHash),
                    Proxy,
                    OnMessageReceived
                );

                currentList.Clear();
            }
        }
    }

    #endregion

    #region Unsubscribe

    //WARN: метод помеченный DynamicDependency пропускает проверку на кодовую тримминг-безопасность
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.PublicMethods,
        typeof(HyperliquidSocketSubscriptionParams)
    )]
    //метод используется с IL2026 предупреждением
    [UnconditionalSuppressMessage("AOT", "IL3050")]
    public Task<bool> UnsubscribeFromCombinedUpdateAsync (Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // UnsubscribeSymbol always returns true, so this method reports true once the order book
        // step has run under the lock.
        bool result = UnsubscribeSymbol(symbol, subscriptionParams);
        using (_syncRoot.EnterScope())
        {
            // Останавливаем только OrderBook сокет после завершения отписки
            BaseRootMarketDataProvider.StopOrderbook(_combinedWebSockets, symbol, subscriptionParams.Type);
        }

        return Task.FromResult(result);
    }

    //WARN: метод помеченный DynamicDependency пропускает проверку на кодовую тримминг-безопасность
    [DynamicDependency(
        DynamicallyAccessedMemberTypes.PublicMethods,
        typeof(HyperliquidSocketSubscriptionParams)
    )]
    //метод используется с IL2026 предупреждением
    [UnconditionalSuppressMessage("AOT", "IL3050")]
    public void UnsubscribeWatchlist (Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // For each symbol only the first socket containing its hash is considered, and
        // IsUnsubscribed returning false skips that symbol. Requests are grouped per socket and
        // sent. A socket left with no subscriptions is then disconnected, removed from the list
        // and disposed.
        using (_syncRoot.EnterScope())
        {
            var requestDictionary = new Dictionary<WatchlistWebSocketWrapper, List<HyperliquidSocketRequest>>(
                _watchlistWebSockets.Count);

            foreach (Symbol symbol in symbols)
            {
                int hashCode = symbol.GetHashCode();

                foreach (WatchlistWebSocketWrapper connector in _watchlistWebSockets)
                {
                    if (connector.Contains(hashCode))
                    {
                        if (!connector.IsUnsubscribed(hashCode)) break;

                        if (!requestDictionary.TryGetValue(connector, out var list))
                        {
                            list = new List<HyperliquidSocketRequest>(MaxSymbolSubscribedCount);
                            requestDictionary.Add(connector, list);
                        }

                        var subParams = HyperliquidMarketDataProviderHelper.
                            GetSubscriptionArgs(
                                symbol,
                                new SubscriptionParams(SubscriptionType.Tickers)
                            );
                        var unsubscribe = new HyperliquidSocketRequest(
                            "unsubscribe",
                            subParams
                        );
                        list.Add(unsubscribe);
                        break;
                    }
                }
            }

            foreach (KeyValuePair<WatchlistWebSocketWrapper, List<HyperliquidSocketRequest>> item in requestDictionary)
            {
                foreach (HyperliquidSocketRequest req in item.Value)
                    item.Key.Unsubscribe(req);

                if (item.Key.SubscriptionsCount == 0)
                {
                    item.Key.Disconnect();
                    _watchlistWebSockets.Remove(item.Key);
                    item.Key.Dispose();
                }
            }
        }
    }

    public async Task<bool> UnsubscribeAllAsync ()
    {
        List<BaseWebSocketWrapper> combinedWVsToDisconnect;
        List<BaseWebSocketWrapper> watchlistWVsToDisconnect;
        List<BaseWebSocketWrapper> listingWVsToDisconnect;
        // Copies the three lists under the lock and then disconnects every socket concurrently
        // outside it. Combined sockets also drop the OnSocketStatusChange handler, while watchlist
        // and listing sockets are disconnected without detaching a handler. The lists themselves
        // are not emptied here; DisconnectAsync clears them afterwards.
        using (_syncRoot.EnterScope())
        {
            combinedWVsToDisconnect = new List<BaseWebSocketWrapper>(_combinedWebSockets);
            watchlistWVsToDisconnect = new List<BaseWebSocketWrapper>(_watchlistWebSockets);
            listingWVsToDisconnect = new List<BaseWebSocketWrapper>(_listingSockets);
        }

        await Task.WhenAll(
            combinedWVsToDisconnect
                .Select(DisconnectWebSocket)
                .Concat(watchlistWVsToDisconnect.Select(webSocket => QuitOrderbook(webSocket, false)))
                .Concat(listingWVsToDisconnect.Select(webSocket => QuitOrderbook(webSocket, false)))
                .ToList()
        ).ConfigureAwait(false);

        return false;
    }

    #endregion

    #endregion

    #region Other

    /// <summary>
    /// Both database hooks are empty.
    /// </summary>
    public void LoadFromDB (ExchangeDBContext context) { }

    public void SaveToDB (ExchangeDBContext context) { }

    /// <summary>
    /// Re-sends the symbol's current l2Book subscription through ReSubscribe, as an unsubscribe
    /// followed by a subscribe with identical Args, and returns that call's result. Returns false
    /// when the symbol has no order book socket, which is logged, or when the socket holds no
    /// l2Book request.
    /// </summary>
    public Task<bool> RequestOrderBookSnapshot (Symbol symbol)
    {
        CombinedWebSocketWrapper? obSocket;
        using (_syncRoot.EnterScope())
        {
            obSocket = BaseRootMarketDataProvider.GetSocketBySubscription(
                _combinedWebSockets,
                symbol.GetHashCode(),
                new SubscriptionParams(SubscriptionType.OrderBook)
            );
            if (obSocket == null)
            {
                ProgramCore.LogManager.Logging(
                    AppNotification.SubscriptionNotExist,
                    symbol,
                    SubscriptionType.OrderBook
                );
                return Task.FromResult(false);
            }

            var subscriptionParams = obSocket.WebSocket.GetSubscriptionParam("l2Book") as HyperliquidSocketRequest;
            if (subscriptionParams == null)
                return Task.FromResult(false);
            var unsubs = new HyperliquidSocketRequest(
                "unsubscribe",
                subscriptionParams.Args
            );
            var subs = new HyperliquidSocketRequest(
                "subscribe",
                subscriptionParams.Args
            );

            return Task.FromResult(obSocket.ReSubscribe(unsubs, subs));
        }
    }

    /// <summary>
    /// Applies the configured DOM depth to every order book socket whose owner symbol has the given
    /// type. Sockets are gathered under the lock, and the work runs outside it because
    /// ReconnectAsync is awaited. Returns true once the loop finishes.
    /// </summary>
    public async Task<bool> ResubscribeOrderBookAsync (SymbolType type)
    {
        Dictionary<Symbol, CombinedWebSocketWrapper> symbolsInfo;
        using (_syncRoot.EnterScope())
        {
            symbolsInfo = new Dictionary<Symbol, CombinedWebSocketWrapper>();

            foreach (CombinedWebSocketWrapper ws in _combinedWebSockets)
            {
                if (ws.Contains(SubscriptionType.OrderBook) == false) continue;
                // Storage is indexed by the owner hash; sockets whose symbol is gone or belongs to
                // another type are skipped.
                Symbol? symbol = Storage[ws.OwnerHash];
                if (symbol == null || symbol.Type != type) continue;
                symbolsInfo.Add(symbol, ws);
            }
        }

        foreach (KeyValuePair<Symbol, CombinedWebSocketWrapper> pair in symbolsInfo)
        {
            CombinedWebSocketWrapper socket = pair.Value;
            var currentSub = socket.WebSocket.GetSubscriptionParam("l2Book") as HyperliquidSocketRequest;
            if (currentSub is null) continue;

            Symbol symbol = pair.Key;
            var subParams = new SubscriptionParams(
                SubscriptionType.OrderBook,
                GetDomDepthInfo(symbol)
            );
            var subArgs = HyperliquidMarketDataProviderHelper.GetSubscriptionArgs(symbol, subParams);
            // The reconnect below targets the URL derived from the new parameters.
            string url = HyperliquidMarketDataProviderHelper.GetWebSocketUrlBySubscriptionParams(subParams);

            var unsub = new HyperliquidSocketRequest("unsubscribe", currentSub.Args);
            var sub = new HyperliquidSocketRequest("subscribe", subArgs);

            // A socket is left alone when the new subscribe request equals the current unsubscribe
            // request under HyperliquidSocketRequest.Equals.
            if (sub.Equals(unsub)) continue;

            // Processing stops and the book is cleared before the old stream is dropped.
            // Processing starts again only after the new subscription has been sent on the
            // reconnected socket.
            pair.Key.OrderBook.StopProcess(needClear: true);
            socket.Unsubscribe(unsub);

            await socket.WebSocket.ReconnectAsync(ConnectionIssueReason.Planned, url).ConfigureAwait(false);

            socket.Subscribe(sub);
            pair.Key.OrderBook.StartProcess();
        }

        return true;
    }

    /// <summary>
    /// Makes the same depth change for a single symbol, entirely under the lock, using ReSubscribe
    /// on the existing connection instead of a reconnect. Returns false when there is no socket, no
    /// l2Book request or nothing to change.
    /// </summary>
    public Task<bool> ResubscribeOrderBookAsync (Symbol symbol)
    {
        using (_syncRoot.EnterScope())
        {
            CombinedWebSocketWrapper? obSocket = BaseRootMarketDataProvider.GetSocketBySubscription(
                _combinedWebSockets,
                symbol.GetHashCode(),
                new SubscriptionParams(SubscriptionType.OrderBook)
            );
            if (obSocket == null)
            {
                ProgramCore.LogManager.Logging(
                    AppNotification.SubscriptionNotExist,
                    symbol,
                    SubscriptionType.OrderBook
                );
                return Task.FromResult(false);
            }

            var currentSub = obSocket.WebSocket.GetSubscriptionParam("l2Book") as HyperliquidSocketRequest;
            if (currentSub == null)
                return Task.FromResult(false);

            var subArgs = HyperliquidMarketDataProviderHelper.GetSubscriptionArgs(
                symbol,
                new SubscriptionParams(SubscriptionType.OrderBook, GetDomDepthInfo(symbol))
            );
            var unsub = new HyperliquidSocketRequest("unsubscribe", currentSub.Args);
            var sub = new HyperliquidSocketRequest("subscribe", subArgs);

            if (sub.Equals(unsub))
                return Task.FromResult(false);

            symbol.OrderBook.StopProcess(needClear: true);
            obSocket.ReSubscribe(unsub, sub);
            symbol.OrderBook.StartProcess();
        }

        return Task.FromResult(true);
    }

    public List<DomDepthInfo> GetDomDepthInfos (SymbolType type)
    {
        // Each HyperliquidOrderBookDepthType with a non-empty description becomes a DomDepthInfo
        // of its numeric value. GetDomDepthDescriptions applies the same filter in the same order,
        // so the two lists line up index by index.
        var result = new List<DomDepthInfo>();
        foreach (HyperliquidOrderBookDepthType value in Enum.GetValues<HyperliquidOrderBookDepthType>())
        {
            if (string.IsNullOrEmpty(value.GetDescription()))
                continue;
            result.Add(new DomDepthInfo((int)value));
        }

        return result;
    }

    public List<string> GetDomDepthDescriptions (SymbolType type)
    {
        var result = new List<string>();
        foreach (HyperliquidOrderBookDepthType value in Enum.GetValues<HyperliquidOrderBookDepthType>())
        {
            string description = value.GetDescription();
            if (string.IsNullOrEmpty(description))
                continue;
            result.Add(description);
        }

        return result;
    }

    public DomDepthInfo GetDomDepthInfo (Symbol symbol)
    {
        // The cast throws if the stored settings are of another type, and DepthUpdateInfo is taken
        // to be non-null.
        var settings = (DOMExchangeBySymbolTypeConfig)TradingCore.ExchangeStorage
            .GetDOMConfig(ExchangeType.Hyperliquid).GetSymbolTypeSettings(symbol);
        return settings.DepthUpdateInfo!;
    }

    /// <summary>
    /// No tick history is offered; an empty array is returned.
    /// </summary>
    public Task<Tick[]?> RequestTicks (Symbol symbol, CancellationToken? cancellationToken) => Task.FromResult<Tick[]?>([]);

    #endregion

    #region Private Methods

    private void OnSocketStatusChange (object? socket, ConnectionStatus status)
    {
        // Forwards a socket's status change, with the socket itself as the sender.
        OnSocketStatusChanged?.Invoke(socket, status);
    }

    #region Socket

    private void OnMessageReceived (ExchangeWebSocket socket, ReadOnlySpan<byte> msg, long rx)
    {
        ProcessingSocketData(msg, rx);
    }

    private async Task DisconnectWebSocket (BaseWebSocketWrapper webSocket)
    {
        await QuitOrderbook(webSocket, true);
    }

    private async Task QuitOrderbook (BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        // Detaches the status handler when asked to, then disconnects and disposes the wrapper.
        if (unsubscribeStatusChanged)
        {
            webSocket.StatusChanged -= OnSocketStatusChange;
        }

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    #endregion

    #region DomRequests

    private Task<bool> SubscribeToSymbol (
        Symbol symbol,
        SubscriptionParams subscription,
        ExchangeWebSocket.OnMessageReceivedEventHandler handler
    )
    {
        // Returns false, after logging, only when the provider is not Connected.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.SubscriptionNotPossible,
                subscription.Type,
                Type,
                SymbolType);
            return Task.FromResult(false);
        }

        using (_syncRoot.EnterScope())
        {
            int hashcode = symbol.GetHashCode();
            // GetFlags splits the combined flag value into single types, and each type is
            // subscribed on its own. For each type an existing combined socket for this symbol and
            // subscription is reused; otherwise a new one is created, registered for status
            // changes and added to the list.
            IEnumerable<SubscriptionType> subscriptionTypes = subscription.Type.GetFlags();

            CombinedWebSocketWrapper? socket = null;
            foreach (SubscriptionType subscriptionType in subscriptionTypes)
            {
                var subscriptionParams = new SubscriptionParams(subscriptionType, subscription);
                bool isNewSocket = false;

                socket = BaseRootMarketDataProvider.GetSocketBySubscription(_combinedWebSockets, hashcode, subscriptionParams);
                if (socket == null)
                {
                    socket = new CombinedWebSocketWrapper(
                        hashcode,
                        periodicSubscription: HyperliquidMarketDataProviderHelper.GetPeriodicPingArgs(subscriptionParams)
                    );
                    socket.StatusChanged += OnSocketStatusChange;
                    isNewSocket = true;
                    _combinedWebSockets.Add(socket);
                }

                if (socket.IsSubscribed(subscriptionType) == false)
                {
                    string url = HyperliquidMarketDataProviderHelper.GetWebSocketUrlBySubscriptionParams(
                        subscriptionParams);
                    var subscriptionParameters =
                        HyperliquidMarketDataProviderHelper.GetSubscriptionArgs(symbol, subscriptionParams);
                    var subscriptionRequest = new HyperliquidSocketRequest(
                        "subscribe",
                        subscriptionParameters
                    );
                    // A new socket connects with the subscribe request as its initial
                    // subscription, while an existing one sends the request over its open
                    // connection. Types that are already subscribed are skipped.
                    if (isNewSocket)
                    {
                        socket.Connect(url, [subscriptionRequest], Proxy, handler);
                    }
                    else
                    {
                        socket.Subscribe([subscriptionRequest]);
                    }
                }
            }
        }

        return Task.FromResult(true);
    }

    private bool UnsubscribeSymbol (Symbol symbol, SubscriptionParams subscription)
    {
        // Handles one flag at a time. A missing socket is logged and skipped, and IsUnsubscribed
        // returning false also skips the flag. Otherwise an unsubscribe is sent, and a socket left
        // without subscriptions is detached from status events, disconnected, disposed and
        // removed.
        using (_syncRoot.EnterScope())
        {
            int hashcode = symbol.GetHashCode();
            IEnumerable<SubscriptionType> subscriptionTypes = subscription.Type.GetFlags();
            foreach (SubscriptionType subscriptionType in subscriptionTypes)
            {
                var subscriptionParams = new SubscriptionParams(subscriptionType, subscription);

                CombinedWebSocketWrapper? socket =
                    BaseRootMarketDataProvider.GetSocketBySubscription(_combinedWebSockets, hashcode, subscriptionParams);
                if (socket == null)
                {
                    ProgramCore.LogManager.Logging(
                        AppNotification.SubscriptionNotExist,
                        symbol,
                        subscriptionType
                    );
                    continue;
                }

                if (!socket.IsUnsubscribed(subscriptionType))
                    continue;

                var subscriptionParameters =
                    HyperliquidMarketDataProviderHelper.GetSubscriptionArgs(symbol, subscriptionParams);
                var unsubscribeRequest = new HyperliquidSocketRequest(
                    "unsubscribe",
                    subscriptionParameters
                );

                socket.Unsubscribe(unsubscribeRequest);
                if (socket.HasSubscription == false)
                {
                    socket.StatusChanged -= OnSocketStatusChange;
                    socket.Disconnect();
                    socket.Dispose();
                    _combinedWebSockets.Remove(socket);
                }
            }
        }

        return true;
    }

    private void ProcessingSocketData (ReadOnlySpan<byte> msg, long receivedTick)
    {
        try
        {
            // Routing uses the suffix of the extracted channel name, and an empty name drops the
            // message. The checks run in order and the first matching suffix wins. Any exception
            // is logged with the message decoded as UTF-8 and does not propagate to the socket.
            ReadOnlySpan<byte> channelName = HyperliquidMarketDataProviderHelper.ExtractChannelName(msg);
            if (channelName.IsEmpty)
                return;

            if (channelName.EndsWith(HyperliquidConsts.OrderBookChannelNameBytes))
            {
                ProcessOrderBookSocket(msg, receivedTick);
            }
            else if (channelName.EndsWith(HyperliquidConsts.GoldRushChannelBytes))
            {
                // For the GoldRush channel, the string under the HyperliquidConsts.DataBytes key
                // selects update or snapshot handling; any other value is ignored.
                ReadOnlySpan<byte> type = BinaryPrimitivesUtility.ExtractKeyValueString(HyperliquidConsts.DataBytes, msg);
                if (type.SequenceEqual(HyperliquidConsts.UpdateBytes))
                {
                    OnLimitOrderBookUpdate(msg, receivedTick);
                }
                else if (type.SequenceEqual(HyperliquidConsts.SnapshotBytes))
                {
                    OnLimitOrderBookSnapshot(msg, receivedTick);
                }
            }
            else if (channelName.EndsWith(HyperliquidConsts.TradeChannelNameBytes))
            {
                TradeSocket(msg);
            }
            else if (channelName.EndsWith(HyperliquidConsts.TickerChannelNameBytes) ||
                     channelName.EndsWith(HyperliquidConsts.TickerSpotChannelNameBytes))
            {
                // Both ticker channel names share one parser.
                TickerSocket(msg);
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.BadSocketMessage,
                Encoding.UTF8.GetString(msg),
                e
            );
        }
    }

    #endregion

    #region Orderbook

    private void OnOrderBookReceived (ExchangeWebSocket? socket, ReadOnlySpan<byte> msg, long rx)
    {
        // This is the handler given to combined sockets, and it uses the same router as watchlist
        // sockets.
        ProcessingSocketData(msg, rx);
    }

    private void ProcessOrderBookSocket (ReadOnlySpan<byte> msg, long receivedTick)
    {
        // Parses a book message for a single symbol and applies it to the symbol found by name
        // within this provider's SymbolType. When the DOM ping display is on, it then records
        // latency.
        var obMessage = JsonSerializer.Generic.Utf8.Deserialize<HyperliquidSocketMessage<HyperliquidOrderBookMessage>>(ref msg);
        if (obMessage == null)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.BadSocketMessage,
                "HyperliquidOrderbookMessage",
                Encoding.UTF8.GetString(msg));
            return;
        }

        if (obMessage.Data == null) return;
        Symbol? symbol = Exchange.SymbolStorage[obMessage.Data.Symbol, SymbolType];
        if (symbol == null) return;
        OrderBookUpdate? update = HyperliquidOrderBookMapper.ToOrderBookUpdate(obMessage.Data, symbol);
        if (update == null) return;
        symbol.OnOrderBookUpdate(update);

        if (!ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
            return;

        // Latency is the local receive time shifted to server time, minus the server's book
        // timestamp. For example, received 10 000, offset 50 and timestamp 9 980 give 70 ms. Zero
        // or negative results are discarded.
        long serverObLatency = receivedTick + TimeSyncer.OffsetMs - obMessage.Data.Timestamp;
        if (serverObLatency <= 0)
            return;

        PingHandler.AddMarketSample(symbol, serverObLatency);
        // Once the symbol is warmed up, a market ping goes to the UI at most every 300 ms per
        // symbol.
        if (symbol.IsPingWarmedUp)
        {
            if (receivedTick - symbol.LastPingUIUpdate >= 300)
            {
                TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                symbol.LastPingUIUpdate = receivedTick;
            }

            return;
        }

        // Warm-up works as follows. While LastPingUIUpdate is 0 the gap test passes and the first
        // sample only records its time. Later samples within 5 s of that time return early, and
        // the first sample at least 5 s later marks the symbol warmed up. Samples are added to
        // PingHandler throughout.
        if (receivedTick - symbol.LastPingUIUpdate < 5000)
            return;
        if (symbol.LastPingUIUpdate == 0)
        {
            symbol.LastPingUIUpdate = receivedTick;
            return;
        }

        symbol.IsPingWarmedUp = true;
    }

    private void OnLimitOrderBookSnapshot (ReadOnlySpan<byte> msg, long receivedTick)
    {
        // Handles one symbol's full book from the GoldRush channel, using the same latency and
        // warm-up rules as the single-book path.
        var obSnap = JsonSerializer.Generic.Utf8.Deserialize<HyperliquidSocketMessage<HyperliquidGoldRushOrderBookSnapshotMessage>>(ref msg);
        if (obSnap == null) {
            ProgramCore.LogManager.Logging(
                AppNotification.BadSocketMessage,
                "HyperliquidOrderbookMessage",
                Encoding.UTF8.GetString(msg)); return;
        }
        if (obSnap.Data == null) return;
        Symbol? symbol = Exchange.SymbolStorage[obSnap.Data.SnapshotData.Symbol, SymbolType];
        if (symbol == null) return;
        OrderBookUpdate? snapshot = HyperliquidOrderBookMapper.ToOrderBookSnapshot(obSnap.Data.SnapshotData, symbol);
        if (snapshot == null) return;
        symbol.OnOrderBookUpdate(snapshot);

        if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
        {
            long serverObLatency = receivedTick + TimeSyncer.OffsetMs - obSnap.Data.SnapshotData.Timestamp;
            if (serverObLatency > 0)
            {
                PingHandler.AddMarketSample(symbol, serverObLatency);
                if (symbol.IsPingWarmedUp)
                {
                    if (receivedTick - symbol.LastPingUIUpdate >= 300)
                    {
                        TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                        symbol.LastPingUIUpdate = receivedTick;
                    }
                }
                else
                {
                    if (receivedTick - symbol.LastPingUIUpdate < 5000)
                        return;
                    if (symbol.LastPingUIUpdate == 0)
                    {
                        symbol.LastPingUIUpdate = receivedTick;
                        return;
                    }

                    symbol.IsPingWarmedUp = true;
                }
            }
        }
    }

    private void OnLimitOrderBookUpdate (ReadOnlySpan<byte> msg, long receivedTick)
    {
        // One GoldRush update carries diffs for several coins under a single timestamp. Each coin
        // is resolved and applied on its own, and unknown coins or unmapped diffs are skipped
        // without affecting the rest.
        var obUpdate =
            JsonSerializer.Generic.Utf8.Deserialize<HyperliquidSocketMessage<HyperliquidGoldRushOrderBookUpdateMessage>>(ref msg);
        if (obUpdate == null)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.BadSocketMessage,
                "HyperliquidOrderbookMessage",
                Encoding.UTF8.GetString(msg));
            return;
        }

        if (obUpdate.Data == null)
            return;

        long timestamp = obUpdate.Data.UpdateData.Timestamp;

        foreach (HyperliquidOrderBookMessage coin in obUpdate.Data.UpdateData.BookDiffs)
        {
            Symbol? symbol = Exchange.SymbolStorage[coin.Symbol, SymbolType];
            if (symbol == null) continue;
            OrderBookUpdate? update = HyperliquidOrderBookMapper.ToOrderBookDiff(coin, symbol, timestamp);
            if (update == null) continue;
            symbol.OnOrderBookUpdate(update);

            if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
            {
                // Every coin in the message gets the same latency, because all of them share one
                // timestamp.
                long serverObLatency = receivedTick + TimeSyncer.OffsetMs - timestamp;
                if (serverObLatency > 0)
                {
                    PingHandler.AddMarketSample(symbol, serverObLatency);
                    if (symbol.IsPingWarmedUp)
                    {
                        if (receivedTick - symbol.LastPingUIUpdate >= 300)
                        {
                            TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                            symbol.LastPingUIUpdate = receivedTick;
                        }
                    }
                    else
                    {
                        // The warm-up exits use continue rather than return, so the remaining
                        // coins in the message are still applied.
                        if (receivedTick - symbol.LastPingUIUpdate < 5000)
                            continue;
                        if (symbol.LastPingUIUpdate == 0)
                        {
                            symbol.LastPingUIUpdate = receivedTick;
                            continue;
                        }

                        symbol.IsPingWarmedUp = true;
                    }
                }
            }
        }
    }

    #endregion

    #region Listing

    /// <summary>
    /// Listing subscriptions do nothing in this provider, including the call ConnectAsync makes.
    /// </summary>
    public void SubscribeListing (List<Symbol> symbols) { }

    public void UnsubscribeListing (Symbol symbol) { }

    #endregion

    #region Trades

    private void TradeSocket (ReadOnlySpan<byte> msg)
    {
        var update = JsonSerializer.Generic.Utf8.Deserialize<HyperliquidSocketMessage<HyperliquidTradeMessage[]>>(ref msg);
        if (update == null)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.BadSocketMessage,
                nameof(HyperliquidTradeMessage),
                Encoding.UTF8.GetString(msg));
            return;
        }

        if (update.Data == null || update.Data!.Length == 0) return;

        // Every trade in the batch is attributed to the symbol of the first trade.
        Symbol? symbol = Exchange.SymbolStorage[update.Data[0].Symbol, SymbolType];

        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, Exchange.Type, update.Data[0]);
            return;
        }

        // A batch of 30 or more trades whose first and last timestamps lie more than 5 s apart is
        // dropped whole. For example, 40 trades spread over 7 s are discarded, while the same 40
        // spread over 3 s are applied.
        if (update.Data.Length >= 30)
        {
            if (((update.Data[^1].Timestamp - update.Data[0].Timestamp).TotalSeconds > 5))
                return;
        }

        foreach (HyperliquidTradeMessage trade in update.Data)
        {
            // Each trade price may refine the symbol's tick size before the tick is built and
            // pushed.
            HyperliquidMarketDataProviderHelper.TryUpdateSymbolTickSize(symbol, trade.Price);
            Tick tick = HyperliquidTradeMapper.ToTick(trade, symbol);
            symbol.OnTickUpdate(tick);
        }
    }

    #endregion

    #region Ticker

    private void TickerSocket (ReadOnlySpan<byte> msg)
    {
        var update = JsonSerializer.Generic.Utf8.Deserialize<HyperliquidSocketMessage<HyperliquidTickerMessage>>(ref msg);
        if (update == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, nameof(HyperliquidTickerMessage),
                Encoding.UTF8.GetString(msg));
            return;
        }

        if (update.Data == null) return;

        // The symbol is resolved by name within this provider's SymbolType, and unknown names or
        // unmappable tickers are dropped.
        Symbol? symbol = Exchange.SymbolStorage[update.Data.SymbolName, SymbolType];

        if (symbol == null)
            return;

        Ticker? ticker = HyperliquidTradeMapper.ToTicker(update.Data, symbol);

        if (ticker == null)
            return;

        symbol.OnTickersUpdate(ticker.Value);

        // Funding information is pushed only for futures symbols.
        if (symbol.Type != SymbolType.Future)
            return;

        if (update.Data?.Data != null)
        {
            long nowTick = TradingCore.GetFastUnixTimeMs();
            // fundEnd holds the milliseconds elapsed in the current hour, so fundTick is the next
            // whole hour plus the server clock offset. For example, now = 10 000 000 gives fundEnd
            // = 2 800 000 and fundTick = 10 800 000 + OffsetMs.
            long fundEnd = nowTick % 3600000L;
            long fundTick = nowTick - fundEnd + 3600000L + TimeSyncer.OffsetMs;
            symbol.OnFundingInfoUpdate(update.Data.Data.FundingRate, fundTick);
        }
    }

    #endregion

    #endregion
}
