using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using Braroro.OpenInterest.Protos;

namespace TradeApp.TradingSystem.Braroro.OpenInterest;

/// <summary>
/// Singleton менеджер для потоковых данных Open Interest.
/// Отвечает за подписки на символы, хранение истории по таймфреймам и трансляцию обновлений.
///
/// Серверный режим: подписка (SubscribeOi, UnsubscribeOi) и история (GetOiHistory) идут через gRPC.
/// Резервный режим: пока сервер недоступен, данные собирают локальные worker-ы бирж.
/// </summary>
sealed class OpenInterestManager : IDisposable
{
    /// <summary>
    /// These exchanges are always listed as supported, and only they have local pollers in fallback
    /// mode.
    /// </summary>
    private static readonly List<ExchangeType> BaseSupportedExchanges =
    [
        ExchangeType.Binance,
        ExchangeType.Bybit,
        ExchangeType.OKX,
        ExchangeType.Bitget,
        ExchangeType.Aster
    ];

    #region Поля

    /// <summary> Канал команд для рабочего потока. </summary>
    private readonly Channel<object> _commandChannel;

    /// <summary> Источник отмены для рабочих потоков. </summary>
    private readonly CancellationTokenSource _cts;

    /// <summary> Рабочий поток управления состоянием. </summary>
    private readonly Task _controlTask;

    /// <summary> Канал ленивой подгрузки истории на конкретный таймфрейм. </summary>
    private readonly Channel<OiHistoryLoadRequest> _historyLoadChannel;

    /// <summary> Состояние каждого подписанного символа (вся обработка в рабочем потоке). </summary>
    private readonly ConcurrentDictionary<int, SymbolWorkerState> _symbolStates = new();

    /// <summary> Общий gRPC-клиент OI. </summary>
    private readonly GrpcConnectionManager _oiConnection;

    /// <summary> Состояния по ключу сервера: (exchange, symbolName). </summary>
    private readonly ConcurrentDictionary<(uint Exchange, string Symbol), SymbolWorkerState> _statesByWireKey = new();

    /// <summary> Pending-запросы истории, ключ — request_id. </summary>
    private readonly ConcurrentDictionary<ulong, OiHistoryLoadRequest> _pendingHistoryLoads = new();

    /// <summary> Поколение запросов истории. Меняется при смене режима, устаревшие запросы отбрасываются. </summary>
    private int _queryGeneration;

    /// <summary> Локальный монотонный id запросов истории. Начинается с 1. </summary>
    private long _nextRequestId;

    /// <summary> Сервер ответил на запрос истории с ненулевым request_id. </summary>
    private volatile bool _historyAnswered;

    /// <summary> Время перехода в резервный режим (unix ms), 0 — если не было. </summary>
    private long _lastStreamCloseMs;

    /// <summary> Резервный режим: данные собирают локальные worker-ы бирж. </summary>
    private volatile bool _fallbackMode = true;

    /// <summary> Set после Dispose. </summary>
    private int _disposed;

    /// <summary> Флаг выполняющейся повторной подписки на сервере. </summary>
    private int _oiResyncing;

    /// <summary> Биржи, для которых доступны данные OI. </summary>
    private List<ExchangeType> _supportedExchanges;

    /// <summary> Биржи, для которых доступны данные OI. </summary>
    public List<ExchangeType> SupportedExchanges => _supportedExchanges;

    /// <summary> True, когда история грузится с сервера. </summary>
    internal bool CanLoadHistory => !_fallbackMode;

    /// <summary> Ключ подключения к серверу. </summary>
    private string ServerApiKey => TradingCore.SymbolsManager.ServerApiKey;

    /// <summary> Идентификатор пользователя. </summary>
    private string User => TradingCore.BraroroLK.UserID;

    /// <summary> Метка времени авторизации. </summary>
    private string AuthorizeTimeStamp => TradingCore.SymbolsManager.AuthorizeTimeStamp;

    #endregion

    #region Lifecycle

    /// <summary> Создает и запускает совместный менеджер OI. </summary>
    public OpenInterestManager()
    {
        _cts = new CancellationTokenSource();

        _supportedExchanges = new List<ExchangeType>(BaseSupportedExchanges);
        _commandChannel = Channel.CreateUnbounded<object>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        // The control loop starts before any command exists. The first command is the connection
        // state posted at the end of the constructor.
        _controlTask = RunControlLoopAsync(_cts.Token);

        _historyLoadChannel = Channel.CreateUnbounded<OiHistoryLoadRequest>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        Task.Run(LoaderLoopAsync);

        _oiConnection = GrpcConnectionManager.GetInstance(ServerApiKey, User, AuthorizeTimeStamp, "1.1");

        _oiConnection.ResponseReceived += OnResponseReceived;
        _oiConnection.ConnectionStateChanged += OnOiConnectionStateChanged;
        _oiConnection.SupportedExchangesChanged += OnOiSupportedExchangesChanged;
        // Posts the current connection state once, because the event fires only on later changes.
        // This is how the first switch into server mode happens, since the manager starts in
        // fallback mode.
        OnOiConnectionStateChanged(_oiConnection.IsReady);
    }

    /// <summary> Освобождает ресурсы менеджера. </summary>
    public void Dispose()
    {
        // The disposed flag is set before cancellation, so the loader and QueueHistoryLoad stop
        // accepting work even before they observe the token.
        Volatile.Write(ref _disposed, 1);
        _cts.Cancel();
        _commandChannel.Writer.TryComplete();
        _historyLoadChannel.Writer.TryComplete();

        _oiConnection.ResponseReceived -= OnResponseReceived;
        _oiConnection.ConnectionStateChanged -= OnOiConnectionStateChanged;
        _oiConnection.SupportedExchangesChanged -= OnOiSupportedExchangesChanged;

        foreach (var state in _symbolStates.Values)
        {
            foreach (var tfCtx in state.TimeFrames.Values)
            {
                // Completing the writers tells each listener that no more notifications will come.
                foreach (var writer in tfCtx.Subscribers.Values)
                {
                    writer.TryComplete();
                }
            }

            state.WorkerCts?.Cancel();
            state.WorkerCts?.Dispose();
        }

        // The connection is disposed only after the handlers are detached, so no response reaches
        // a half-disposed manager.
        _oiConnection.Dispose();
        _cts.Dispose();
    }

    #endregion

    #region Public API

    /// <summary>
    /// Возвращает снапшот баров OI для символа и таймфрейма.
    /// </summary>
    /// <param name="symbol"> Торговый инструмент. </param>
    /// <param name="timeFrame"> Таймфрейм баров. </param>
    /// <returns> Массив баров OI. </returns>
    internal OiCandle[] GetSnapshot(Symbol symbol, KlineIntervalType timeFrame)
    {
        // This is a linear scan matching by Equals, not a lookup by hash key. A missing symbol or
        // timeframe yields an empty array.
        var worker = _symbolStates.Values.FirstOrDefault(w => symbol.Equals(w.Symbol));
        if (worker == null)
        {
            return Array.Empty<OiCandle>();
        }

        return worker.TimeFrames.TryGetValue(timeFrame, out var tfCtx)
            ? tfCtx.Buffer.GetSnapshot()
            : Array.Empty<OiCandle>();
    }

    /// <summary> Возвращает true в резервном режиме или когда история для таймфрейма загружена. </summary>
    internal bool IsHistoryReady(Symbol symbol, KlineIntervalType timeFrame)
    {
        var worker = _symbolStates.Values.FirstOrDefault(w => symbol.Equals(w.Symbol));
        // In fallback mode history is always reported ready, because it cannot be loaded from the
        // server.
        return _fallbackMode ||
               (worker != null && worker.TimeFrames.TryGetValue(timeFrame, out var tfCtx) && tfCtx.IsLoaded);
    }

    /// <summary> True, если для символа есть незавершенный запрос истории на тот же таймфрейм. </summary>
    internal bool HasPendingHistory(Symbol symbol, KlineIntervalType timeFrame)
    {
        // Until the server has answered a history request with an id, no request is reported as
        // pending.
        if (!_historyAnswered)
        {
            return false;
        }

        foreach (var request in _pendingHistoryLoads.Values)
        {
            if (request.Exchange == (uint)symbol.Exchange &&
                request.Tf == timeFrame &&
                string.Equals(request.SymbolName, symbol.Name, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True, если сервер уже ответил на запросы истории, покрывающие диапазон от <paramref name="from"/>.
    /// </summary>
    internal bool IsHistoryAnswered(Symbol symbol, KlineIntervalType timeFrame, long from)
    {
        var worker = _symbolStates.Values.FirstOrDefault(w => symbol.Equals(w.Symbol));
        // True only when the frame is loaded, the asked start is not earlier than what was
        // requested, and no request for this frame is still pending.
        return _historyAnswered &&
               worker != null && worker.TimeFrames.TryGetValue(timeFrame, out var tfCtx) &&
               tfCtx.IsLoaded && from >= tfCtx.RequestedFrom &&
               !HasPendingHistory(symbol, timeFrame);
    }

    /// <summary>
    /// Асинхронная подписка на OI-данные для символа.
    /// Команда выполняется рабочим потоком.
    /// </summary>
    /// <param name="listener"> Слушатель данных. </param>
    /// <param name="symbol"> Торговый инструмент. </param>
    /// <param name="tf"> Таймфрейм. </param>
    internal void SubscribeAsync(IOpenInterestListener listener, Symbol symbol, KlineIntervalType tf)
    {
        _commandChannel.Writer.TryWrite(new SubscribeCommand(listener, symbol, tf));
    }

    /// <summary>
    /// Асинхронная отписка от OI-данных для символа.
    /// Команда выполняется рабочим потоком.
    /// </summary>
    /// <param name="listener"> Слушатель данных. </param>
    /// <param name="symbol"> Торговый инструмент. </param>
    /// <param name="tf"> Таймфрейм. </param>
    internal void UnsubscribeAsync(IOpenInterestListener listener, Symbol symbol, KlineIntervalType tf)
    {
        _commandChannel.Writer.TryWrite(new UnsubscribeCommand(listener, symbol, tf));
    }

    /// <summary>
    /// Запрашивает подгрузку истории OI для конкретного символа и таймфрейма.
    /// </summary>
    /// <param name="symbol"> Торговый инструмент. </param>
    /// <param name="tf"> Таймфрейм. </param>
    /// <param name="targetStartTime"> Желаемое время начала диапазона (unix ms). </param>
    /// <param name="targetEndTime"> Желаемое время конца диапазона (unix ms). </param>
    internal void RequestAdditionalHistory(Symbol symbol, KlineIntervalType tf, long targetStartTime, long targetEndTime)
    {
        _commandChannel.Writer.TryWrite(
            new AdditionalHistoryCommand(symbol, tf, targetStartTime, targetEndTime)
        );
    }

    /// <summary> Создает ключ символа в формате сервера. </summary>
    private static (uint, string) WireKey(Symbol symbol)
    {
        return ((uint)symbol.Exchange, symbol.Name);
    }

    /// <summary> Логирование OI-менеджера включается только в отладочной сборке. </summary>
    [Conditional("DEBUG")]
    private void LogDebug(string message)
    {
    }

    #endregion

    #region Lifecycle Control

    /// <summary> Передает изменение состояния gRPC-соединения в рабочий поток. </summary>
    private void OnOiConnectionStateChanged(bool isReady)
    {
        _commandChannel.Writer.TryWrite(new ConnectionStateChangedCommand());
    }

    /// <summary> Обрабатывает состояние OI-соединения в рабочем потоке. </summary>
    private void HandleConnectionState(bool isReady)
    {
        // Pending ids are forgotten on every connection change. Errors for ids sent before the
        // change are then ignored, and HasPendingHistory stops reporting them.
        _pendingHistoryLoads.Clear();

        if (isReady)
        {
            if (_fallbackMode)
            {
                // Switching mode already resubscribes, so the return avoids a second resubscribe.
                SwitchToServerMode();
                return;
            }

            // Already in server mode but the connection came back. The server needs the
            // subscriptions sent again.
            ResubscribeAll();
            return;
        }

        if (!_fallbackMode)
        {
            SwitchToFallbackMode();
        }
    }

    /// <summary> Обновляет список поддерживаемых бирж при изменении на сервере. </summary>
    private void OnOiSupportedExchangesChanged()
    {
        UpdateSupportedExchanges();
    }

    /// <summary> Обновляет список поддерживаемых бирж. </summary>
    private void UpdateSupportedExchanges()
    {
        var exchanges = new HashSet<ExchangeType>(BaseSupportedExchanges);
        if (_oiConnection.IsReady)
        {
            foreach (var code in _oiConnection.GetSupportedExchanges())
            {
                exchanges.Add((ExchangeType)code);
            }
        }

        _supportedExchanges = exchanges.ToList();
    }

    /// <summary> Рабочий поток: принимает команды до отмены менеджера. </summary>
    private async Task RunControlLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var cmd in _commandChannel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Commands already buffered are not processed after cancellation.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                switch (cmd)
                {
                    case ConnectionStateChangedCommand:
                        HandleConnectionState(_oiConnection.IsReady);
                        break;
                    case SubscribeCommand sub:
                        HandleSubscribe(sub.Listener, sub.Symbol, sub.Tf);
                        break;
                    case UnsubscribeCommand unsub:
                        HandleUnsubscribe(unsub.Listener, unsub.Symbol, unsub.Tf);
                        break;
                    case AdditionalHistoryCommand req:
                        HandleAdditionalHistoryCommand(req.Symbol, req.Tf, req.StartTime, req.EndTime);
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary> Обрабатывает команду подписки в рабочем потоке. </summary>
    private void HandleSubscribe(IOpenInterestListener listener, Symbol symbol, KlineIntervalType tf)
    {
        // Symbols are keyed by their hash code in _symbolStates and by (exchange, name) in
        // _statesByWireKey. Both maps are filled and cleared together.
        var key = symbol.GetHashCode();

        if (!_symbolStates.TryGetValue(key, out var state))
        {
            state = new SymbolWorkerState { Symbol = symbol };
            _symbolStates[key] = state;
            _statesByWireKey[WireKey(symbol)] = state;

            // A new symbol is subscribed once per symbol, not per timeframe. Later timeframes
            // reuse the same server subscription or poller.
            if (!_fallbackMode)
            {
                SendRequest(new TerminalRequest
                {
                    Version = "1.1",
                    ApiKey = ServerApiKey,
                    User = User,
                    Time = AuthorizeTimeStamp,
                    SubscribeOi = new SubscribeOiRequest
                    {
                        Exchange = (uint)symbol.Exchange,
                        Symbol = symbol.Name
                    }
                });
            }
            else
            {
                ScheduleSymbolWorker(key, state);
            }
        }

        if (!state.TimeFrames.TryGetValue(tf, out var tfCtx))
        {
            var created = new TfCtx { Tf = tf };
            created.Buffer = new OiTfBuffer();
            tfCtx = created;
            state.TimeFrames[tf] = tfCtx;
            // Buffers mirrors TimeFrames and holds the same buffer object. Server updates iterate
            // Buffers, so both entries must be added and removed together.
            state.Buffers[tf] = tfCtx.Buffer;
        }

        // A listener without a writer is kept nowhere and never gets notifications.
        if (listener.OiWriter != null)
        {
            tfCtx.Subscribers[listener] = listener.OiWriter;
        }

        // Runs on every subscribe. A timeframe that is already loaded is skipped inside
        // QueueHistoryLoad through isInitial.
        LoadInitialHistory(symbol, tf);
    }

    /// <summary>
    /// Запрашивает начальную историю для таймфрейма: не меньше 30 баров и не меньше 30 минут.
    /// </summary>
    private void LoadInitialHistory(Symbol symbol, KlineIntervalType tf)
    {
        // Конец диапазона берется с запасом в 15 минут.
        var now = DateTimeOffset.UtcNow;
        var to = now.AddMinutes(15).ToUnixTimeMilliseconds();
        // Window length is 30 bars of the timeframe, with a floor of 30 minutes. The tf value is
        // taken as seconds per bar. For a 60 s frame this gives 30000 × 60 = 1,800,000 ms, which
        // equals the floor. For a 3600 s frame it gives 108,000,000 ms, about 30 hours.
        var from = to - Math.Max(30000L * (int)tf, 1800000L);
        QueueHistoryLoad(symbol, tf, from, to, isInitial: true);
    }

    /// <summary> Запускает локальный worker биржи для символа (резервный режим). </summary>
    private void ScheduleSymbolWorker(int symbolHash, SymbolWorkerState workerState)
    {
        // A symbol keeps at most one poller. Repeated fallback switches or subscribes do not start
        // duplicates.
        if (workerState.Worker != null)
        {
            return;
        }

        // Only the base exchanges have local pollers. Symbols of server-only exchanges get no data
        // in fallback mode.
        if (!BaseSupportedExchanges.Contains(workerState.Symbol.Exchange))
        {
            return;
        }

        // Linked to the manager token, so Dispose also stops every poller.
        workerState.WorkerCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        workerState.Worker = workerState.Symbol.Exchange switch
        {
            ExchangeType.Binance => new BinanceOiWorker(workerState.Symbol, data => HandleOiData(symbolHash, data)),
            ExchangeType.Bybit => new BybitOiWorker(workerState.Symbol, data => HandleOiData(symbolHash, data)),
            ExchangeType.OKX => new OkxOiWorker(workerState.Symbol, data => HandleOiData(symbolHash, data)),
            ExchangeType.Bitget => new BitgetOiWorker(workerState.Symbol, data => HandleOiData(symbolHash, data)),
            ExchangeType.Aster => new AsterOiWorker(workerState.Symbol, data => HandleOiData(symbolHash, data)),
            _ => throw new ArgumentOutOfRangeException(nameof(workerState), workerState.Symbol.Exchange, "Unsupported exchange type.")
        };

        var worker = workerState.Worker;
        var token = workerState.WorkerCts.Token;
        Task.Run(() => worker.RunAsync(token), token);
    }

    /// <summary> Останавливает локальный worker символа. </summary>
    private void CancelSymbolWorker(SymbolWorkerState state)
    {
        state.WorkerCts?.Cancel();
        state.WorkerCts?.Dispose();
        state.WorkerCts = null;
        state.Worker = null;
    }

    /// <summary>
    /// Ставит запрос истории в очередь подгрузки. Диапазон расширяется минимум до 200 баров.
    /// </summary>
    private void QueueHistoryLoad(Symbol symbol, KlineIntervalType tf, long from, long to,
                                  bool isInitial = false)
    {
        // An empty or inverted window, or a disposed manager, queues nothing.
        if (Volatile.Read(ref _disposed) != 0 || to <= from)
        {
            return;
        }

        if (_fallbackMode)
        {
            return;
        }

        var key = symbol.GetHashCode();
        if (!_symbolStates.TryGetValue(key, out var state))
        {
            return;
        }

        if (!state.TimeFrames.TryGetValue(tf, out var tfCtx))
        {
            return;
        }

        // The initial load is requested only until some history or error response marks the frame
        // loaded.
        if (isInitial && tfCtx.IsLoaded)
        {
            return;
        }

        var barMs = (int)tf * 1000L;
        // Widens the start so the window covers at least 200 bars before the end, clamped at 0.
        // With a 60 s frame and to = 100,000,000, from becomes at most 100,000,000 − 12,000,000 =
        // 88,000,000.
        from = Math.Max(0, Math.Min(from, to - (200L * barMs)));
        // RequestedFrom only moves earlier, so IsHistoryAnswered and
        // HandleAdditionalHistoryCommand treat everything from here on as already requested.
        tfCtx.RequestedFrom = Math.Min(tfCtx.RequestedFrom, from);

        var generation = Volatile.Read(ref _queryGeneration);
        _historyLoadChannel.Writer.TryWrite(
            new OiHistoryLoadRequest((uint)symbol.Exchange, symbol.Name, tf, from, to, generation));
    }

    // ─── Подгрузка истории ────────────────────────────────────

    /// <summary> Очередь: собирает запросы за 100 мс, объединяет и отправляет GetOiHistoryRequest. </summary>
    private async Task LoaderLoopAsync()
    {
        try
        {
            await foreach (var req in _historyLoadChannel.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                if (Volatile.Read(ref _disposed) != 0)
                {
                    break;
                }

                var batch = new List<OiHistoryLoadRequest> { req };
                // The pause gives other callers time to enqueue, so MergeOverlapping can combine
                // them. Cancellation during the pause ends the loop.
                await Task.Delay(100, _cts.Token).ConfigureAwait(false);

                foreach (var r in MergeOverlapping(batch))
                {
                    // Generation is checked again because a mode switch can happen during the
                    // delay.
                    if (IsCurrent(r))
                    {
                        DispatchHistoryLoad(r);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Объединяет запросы одной биржи/символа/TF, чьи диапазоны пересекаются или примыкают.
    /// </summary>
    /// <param name="requests"> Запросы истории. </param>
    /// <returns> Список объединенных запросов. </returns>
    private List<OiHistoryLoadRequest> MergeOverlapping(List<OiHistoryLoadRequest> requests)
    {
        var current = Volatile.Read(ref _queryGeneration);
        // Requests from an older generation were queued before a mode switch, and are dropped so
        // no history is asked for under the previous mode.
        requests.RemoveAll(request => request.Generation != current);

        // Drains everything that arrived during the 100 ms wait, so one pass merges the whole
        // burst instead of sending each request alone.
        while (_historyLoadChannel.Reader.TryRead(out var extra))
        {
            if (extra.Generation == current)
            {
                requests.Add(extra);
            }
        }

        if (requests.Count == 0)
        {
            return requests;
        }

        // Sort order is exchange, symbol, tf, start. This puts requests for the same key next to
        // each other in ascending start, which the single forward merge pass below relies on.
        requests.Sort((x, y) =>
        {
            var c = x.Exchange.CompareTo(y.Exchange);
            if (c != 0)
            {
                return c;
            }

            var d = string.Compare(x.SymbolName, y.SymbolName, StringComparison.Ordinal);
            if (d != 0)
            {
                return d;
            }

            var t = x.Tf.CompareTo(y.Tf);
            return t != 0 ? t : x.Start.CompareTo(y.Start);
        });

        var result = new List<OiHistoryLoadRequest>(requests.Count);
        var cur = requests[0];
        // Bar length in ms for the current key. It is recomputed whenever cur changes, because the
        // next group may have a different tf.
        var barIntervalMs = (int)cur.Tf * 1000L;
        // Условия объединения: 1. те же (exchange, символ, tf); 2. окна перекрываются или примыкают;
        // 3. объединенное окно не длиннее 999 баров.
        for (var i = 1; i < requests.Count; i++)
        {
            var next = requests[i];
            var sameKey = next.Exchange == cur.Exchange &&
                          string.Equals(next.SymbolName, cur.SymbolName, StringComparison.Ordinal) &&
                          next.Tf == cur.Tf;
            var mergedEnd = Math.Max(cur.End, next.End);
            var maxMergedMs = barIntervalMs * 999L;

            bool merge;
            // Windows are adjacent when the next start is within one bar of the current end. The
            // MaxValue checks keep cur.End + barIntervalMs from overflowing.
            if (sameKey &&
                (next.Start <= cur.End ||
                 (cur.End <= long.MaxValue - barIntervalMs && next.Start <= cur.End + barIntervalMs)))
            {
                // A window fully inside cur always merges. Otherwise the combined span from
                // cur.Start must stay within 999 bars, for example 59,940,000 ms on a 60 s frame.
                // The MaxValue check guards the addition.
                merge = next.End <= cur.End ||
                        (cur.Start <= long.MaxValue - maxMergedMs && mergedEnd <= cur.Start + maxMergedMs);
            }
            else
            {
                merge = false;
            }

            if (merge)
            {
                // Only the end is widened. The start is already the smallest in the group because
                // of the sort.
                if (next.End > cur.End)
                {
                    var widened = cur with { End = next.End };
                    cur = widened;
                }
            }
            else
            {
                result.Add(cur);
                cur = next;
                barIntervalMs = (int)cur.Tf * 1000L;
            }
        }

        result.Add(cur);
        return result;
    }

    /// <summary> True, если запрос относится к текущему поколению и менеджер не освобожден. </summary>
    private bool IsCurrent(OiHistoryLoadRequest request)
    {
        return Volatile.Read(ref _disposed) == 0 && request.Generation == Volatile.Read(ref _queryGeneration);
    }

    /// <summary> Отправляет один запрос истории на сервер. </summary>
    private void DispatchHistoryLoad(OiHistoryLoadRequest r)
    {
        // Ids start at 1. Zero is left for server messages that do not answer a request, which
        // both HandleErrorResponse and HandleOiHistoryResponse test for.
        var requestId = (ulong)Interlocked.Increment(ref _nextRequestId);
        _pendingHistoryLoads[requestId] = r;

        // Храним не больше 1000 последних ожидающих запросов.
        if (requestId > 1000)
        {
            // Keeps at most 1000 pending entries by evicting the id issued 1000 requests ago. An
            // answer that arrives after eviction is still applied to the buffer, but it no longer
            // counts as pending.
            _pendingHistoryLoads.TryRemove(requestId - 1000, out _);
        }

        SendRequest(new TerminalRequest
        {
            Version = "1.1",
            ApiKey = ServerApiKey,
            User = User,
            Time = AuthorizeTimeStamp,
            GetOiHistory = new GetOiHistoryRequest
            {
                Exchange = r.Exchange,
                Symbol = r.SymbolName,
                Interval = r.Tf.ToString(),
                FromMs = r.Start,
                ToMs = r.End,
                RequestId = requestId,
            }
        });
    }

    /// <summary> Отправляет запрос на сервер, если не включен резервный режим. </summary>
    private void SendRequest(TerminalRequest request)
    {
        if (_fallbackMode)
        {
            return;
        }

        _oiConnection.SendRequest(request);
    }

    /// <summary> Переходит в резервный режим: запускает локальные worker-ы. </summary>
    private void SwitchToFallbackMode()
    {
        _fallbackMode = true;
        Volatile.Write(ref _lastStreamCloseMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Bumping the generation invalidates every history request still queued for the loader.
        Interlocked.Increment(ref _queryGeneration);

        foreach (var pair in _symbolStates)
        {
            ScheduleSymbolWorker(pair.Key, pair.Value);
        }

        // Server-added exchanges are only merged in while the connection is ready, so in fallback
        // the list shrinks back to the base set.
        UpdateSupportedExchanges();
    }

    /// <summary> Переходит в серверный режим: останавливает локальные worker-ы и подписывается на сервере. </summary>
    private void SwitchToServerMode()
    {
        _fallbackMode = false;
        // Same invalidation when returning to server mode. It runs before ResubscribeAll, so the
        // requests queued there carry the new generation.
        Interlocked.Increment(ref _queryGeneration);

        foreach (var pair in _symbolStates)
        {
            // Local pollers are stopped before the server subscription, so two sources never feed
            // the buffers at once after the switch.
            CancelSymbolWorker(pair.Value);
        }

        ResubscribeAll();
        UpdateSupportedExchanges();
    }

    /// <summary>
    /// Повторно подписывает все символы на сервере и догружает историю,
    /// пропущенную с момента перехода в резервный режим.
    /// </summary>
    private void ResubscribeAll()
    {
        // Re-entry guard. A second call while one is running returns at once and sends nothing.
        if (Interlocked.Exchange(ref _oiResyncing, 1) == 1)
        {
            return;
        }

        try
        {
            // Reading and clearing the fallback time in one step means the gap is backfilled only
            // once per fallback period.
            var lastClose = Interlocked.Exchange(ref _lastStreamCloseMs, 0L);
            foreach (var pair in _symbolStates)
            {
                var state = pair.Value;
                SendRequest(new TerminalRequest
                {
                    Version = "1.1",
                    ApiKey = ServerApiKey,
                    User = User,
                    Time = AuthorizeTimeStamp,
                    SubscribeOi = new SubscribeOiRequest
                    {
                        Exchange = (uint)state.Symbol.Exchange,
                        Symbol = state.Symbol.Name
                    }
                });

                foreach (var tfCtx in state.TimeFrames.Values)
                {
                    if (!tfCtx.IsLoaded)
                    {
                        // Timeframes that never got history are asked again from scratch, not just
                        // for the gap.
                        LoadInitialHistory(state.Symbol, tfCtx.Tf);
                    }
                    else if (lastClose > 0)
                    {
                        var barMs = (int)tfCtx.Tf * 1000L;
                        // Floors the fallback moment to a bar boundary so the first missed bar is
                        // requested whole. With lastClose = 1,000,123,456 and a 60 s bar, from
                        // becomes 1,000,080,000.
                        var from = lastClose / barMs * barMs;
                        // Same 15-minute margin past now as the initial load.
                        var to = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeMilliseconds();
                        QueueHistoryLoad(state.Symbol, tfCtx.Tf, from, to);
                    }
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _oiResyncing, 0);
        }
    }

    /// <summary> Обрабатывает удаление подписчика в рабочем потоке. </summary>
    private void HandleUnsubscribe(IOpenInterestListener listener, Symbol symbol, KlineIntervalType tf)
    {
        var key = symbol.GetHashCode();
        if (!_symbolStates.TryGetValue(key, out var state))
        {
            return;
        }

        if (state.TimeFrames.TryGetValue(tf, out var tfCtx))
        {
            // The timeframe is torn down only when its last listener leaves. Removing a listener
            // that was never added changes nothing.
            if (tfCtx.Subscribers.TryRemove(listener, out _) && tfCtx.Subscribers.IsEmpty)
            {
                state.TimeFrames.TryRemove(tf, out _);
                state.Buffers.TryRemove(tf, out _);
                // Сбрасываем состояние подгрузки.
                tfCtx.IsLoaded = false;
                tfCtx.MinBarTime = long.MaxValue;
                tfCtx.RequestedFrom = long.MaxValue;
            }
        }

        // The symbol is dropped only when no timeframe remains. It then leaves both maps, and the
        // server unsubscribe or the poller cancel follows the current mode.
        if (state.TimeFrames.IsEmpty)
        {
            if (!_fallbackMode)
            {
                SendRequest(new TerminalRequest
                {
                    Version = "1.1",
                    ApiKey = ServerApiKey,
                    User = User,
                    Time = AuthorizeTimeStamp,
                    UnsubscribeOi = new UnsubscribeOiRequest
                    {
                        Exchange = (uint)symbol.Exchange,
                        Symbol = symbol.Name
                    }
                });
            }
            else
            {
                CancelSymbolWorker(state);
            }

            _symbolStates.TryRemove(key, out _);
            _statesByWireKey.TryRemove(WireKey(symbol), out _);
        }
    }

    /// <summary> Обрабатывает запрос дополнительной истории в рабочем потоке. </summary>
    private void HandleAdditionalHistoryCommand(Symbol symbol, KlineIntervalType tf, long targetStartTime, long targetEndTime)
    {
        var symbolKey = symbol.GetHashCode();
        if (!_symbolStates.TryGetValue(symbolKey, out var state))
        {
            return;
        }

        if (!state.TimeFrames.TryGetValue(tf, out var tfCtx))
        {
            return;
        }

        // In fallback mode no server history exists, so additional ranges are ignored.
        if (_fallbackMode || targetEndTime <= targetStartTime)
        {
            return;
        }

        // Диапазон уже запрошен.
        if (targetStartTime >= tfCtx.RequestedFrom)
        {
            return;
        }

        // Запрашиваем только то, что раньше самого раннего загруженного бара, не больше 1000 баров.
        if (targetEndTime >= tfCtx.MinBarTime)
        {
            targetEndTime = tfCtx.MinBarTime - 1;
            var barIntervalMs = (int)tf * 1000L;
            targetStartTime = Math.Max(targetStartTime, targetEndTime - (1000 * barIntervalMs));
            if (targetEndTime <= targetStartTime)
            {
                return;
            }
        }

        if (targetEndTime <= targetStartTime)
        {
            return;
        }

        // Recorded before queuing. QueueHistoryLoad may lower it further when it widens the window
        // to 200 bars.
        tfCtx.RequestedFrom = targetStartTime;
        QueueHistoryLoad(symbol, tf, targetStartTime, targetEndTime);
    }

    /// <summary> Разбирает ответ сервера по типу содержимого. </summary>
    private void OnResponseReceived(TerminalResponse response)
    {
        switch (response.PayloadCase)
        {
            case TerminalResponse.PayloadOneofCase.OiHistory:
                HandleOiHistoryResponse(response.OiHistory);
                break;
            case TerminalResponse.PayloadOneofCase.OiUpdate:
                HandleOiUpdateMessage(response.OiUpdate);
                break;
            case TerminalResponse.PayloadOneofCase.OiUpdateBatch:
                foreach (var update in response.OiUpdateBatch.Updates)
                {
                    HandleOiUpdateMessage(update);
                }

                break;
            case TerminalResponse.PayloadOneofCase.Error:
                HandleErrorResponse(response.Error);
                break;
        }
    }

    /// <summary> Обрабатывает ошибку запроса истории: таймфрейм помечается загруженным. </summary>
    private void HandleErrorResponse(ErrorResponse error)
    {
        // Only errors carrying a known pending request id are handled. Zero or unknown ids are
        // ignored.
        if (error.RequestId == 0 || !_pendingHistoryLoads.TryRemove(error.RequestId, out var request))
        {
            return;
        }

        if (!_statesByWireKey.TryGetValue((request.Exchange, request.SymbolName), out var state) ||
            !state.TimeFrames.TryGetValue(request.Tf, out var tfCtx))
        {
            return;
        }

        // A failed request still marks the frame loaded and sends a historical notice, so
        // listeners waiting for IsHistoryReady are released.
        tfCtx.IsLoaded = true;
        NotifySubscribers(tfCtx, state, true);
    }

    /// <summary> Обрабатывает ответ gRPC с историей OI. </summary>
    private void HandleOiHistoryResponse(OiHistoryResponse resp)
    {
        // Any answer with a real request id enables HasPendingHistory and IsHistoryAnswered.
        // Before the first one they report false.
        if (resp.RequestId != 0)
        {
            _historyAnswered = true;
        }

        // History may come in several chunks. The request stays pending until the chunk flagged
        // IsLast.
        if (resp.IsLast)
        {
            _pendingHistoryLoads.TryRemove(resp.RequestId, out _);
        }

        if (!_statesByWireKey.TryGetValue((resp.Exchange, resp.Symbol), out var worker))
        {
            return;
        }

        // The interval string must parse back to the enum name that DispatchHistoryLoad sent with
        // ToString.
        if (!Enum.TryParse<KlineIntervalType>(resp.Interval, out var tf))
        {
            return;
        }

        if (!worker.TimeFrames.TryGetValue(tf, out var tfCtx))
        {
            return;
        }

        // Candles go into the buffer before IsLoaded is set, so a reader that sees the flag also
        // sees the data.
        tfCtx.Buffer.LoadHistory(resp.Candles.ToList(), tf);
        tfCtx.IsLoaded = true;

        // An empty chunk leaves MinBarTime at its previous value, and at long.MaxValue if nothing
        // has come yet.
        if (resp.Candles.Count > 0)
        {
            var min = resp.Candles.Min(c => c.TimeMs);
            if (min < tfCtx.MinBarTime)
            {
                tfCtx.MinBarTime = min;
            }
        }

        NotifySubscribers(tfCtx, worker, true);
    }

    /// <summary> Обрабатывает потоковое обновление от сервера. </summary>
    private void HandleOiUpdateMessage(OiUpdate update)
    {
        if (!_statesByWireKey.TryGetValue((update.Exchange, update.Symbol), out var state))
        {
            return;
        }

        // Server updates are routed by wire key and then by the stored symbol's hash, to reach the
        // same state as local poller data.
        HandleOiUpdate(state.Symbol.GetHashCode(), update.Candle);
    }

    /// <summary> Обрабатывает данные OI от локального worker-а. </summary>
    private void HandleOiData(int symbolHash, OpenInterestData data)
    {
        if (_symbolStates.TryGetValue(symbolHash, out var state))
        {
            foreach (var kvp in state.TimeFrames)
            {
                kvp.Value.Buffer.Update(data, kvp.Key);
                NotifySubscribers(kvp.Value, state);
            }
        }
    }

    /// <summary> Обрабатывает протобуфный бар OI. </summary>
    private void HandleOiUpdate(int symbolHash, OiCandleProto candle)
    {
        if (_symbolStates.TryGetValue(symbolHash, out var state))
        {
            // One server bar updates every timeframe buffer of the symbol. Each buffer builds its
            // own bars from it.
            foreach (var tf in state.Buffers)
            {
                tf.Value.Update(candle, tf.Key);

                if (state.TimeFrames.TryGetValue(tf.Key, out var tfCtx))
                {
                    NotifySubscribers(tfCtx, state);
                }
            }
        }
    }

    /// <summary> Сигнализирует подписчикам о новых данных OI. </summary>
    private void NotifySubscribers(TfCtx tfCtx, SymbolWorkerState worker, bool isHistorical = false)
    {
        var notification = new OiDataReadyNotification(worker.Symbol, tfCtx.Tf, isHistorical);

        foreach (var writer in tfCtx.Subscribers.Values)
        {
            writer.TryWrite(notification);
        }
    }

    #endregion

    #region Nested types

    /// <summary> Команда подписки. </summary>
    private sealed record SubscribeCommand(IOpenInterestListener Listener, Symbol Symbol, KlineIntervalType Tf);

    /// <summary> Команда обработки смены состояния соединения. </summary>
    private sealed record ConnectionStateChangedCommand;

    /// <summary> Команда отписки. </summary>
    private sealed record UnsubscribeCommand(IOpenInterestListener Listener, Symbol Symbol, KlineIntervalType Tf);

    /// <summary> Команда подгрузки дополнительной истории. </summary>
    private sealed record AdditionalHistoryCommand(Symbol Symbol, KlineIntervalType Tf, long StartTime, long EndTime);

    /// <summary> Запрос истории OI в очереди подгрузки. </summary>
    private sealed record OiHistoryLoadRequest(uint Exchange, string SymbolName, KlineIntervalType Tf, long Start, long End, int Generation);

    /// <summary> Состояние подписанного символа. </summary>
    private sealed class SymbolWorkerState
    {
        public Symbol Symbol { get; set; }

        public ConcurrentDictionary<KlineIntervalType, TfCtx> TimeFrames { get; } = new();

        public ConcurrentDictionary<KlineIntervalType, OiTfBuffer> Buffers { get; } = new();

        public IOiWorker Worker { get; set; }

        public CancellationTokenSource WorkerCts { get; set; }
    }

    /// <summary> Состояние таймфрейма символа. </summary>
    private sealed class TfCtx
    {
        public KlineIntervalType Tf { get; set; }

        public OiTfBuffer Buffer { get; set; } = new();

        public ConcurrentDictionary<IOpenInterestListener, ChannelWriter<OiDataReadyNotification>> Subscribers { get; } = new();

        public bool IsLoaded { get; set; }

        /// <summary> Время самого раннего загруженного бара. </summary>
        public long MinBarTime { get; set; } = long.MaxValue;

        /// <summary> Самое раннее запрошенное время начала истории. </summary>
        public long RequestedFrom { get; set; } = long.MaxValue;
    }

    #endregion
}
