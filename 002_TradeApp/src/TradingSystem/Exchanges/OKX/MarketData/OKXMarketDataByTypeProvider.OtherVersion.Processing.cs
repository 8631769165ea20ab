using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData;

/// <summary>
/// Главный маркет дата провайдер OKX.
/// </summary>
internal sealed partial class OKXMarketDataByTypeProvider : IMarketDataProvider, IAsyncDisposable, IBusSender
{
    /// <summary>
    /// Запускает задачу обработки данных, предварительно остановив уже работающую.
    /// </summary>
    private async Task StartProcessingAsync()
    {
        // Any running loop is stopped first so that only one processing loop runs at a time.
        // Without this, the old task would keep its own token and run alongside the new one.
        if (_processingTask != null && !_processingTask.IsCompleted)
            await StopProcessingAsync().ConfigureAwait(false);

        // A new source is created on every start because StopProcessingAsync disposes the previous
        // one and clears the field.
        _processingCancellation = new CancellationTokenSource();
        var token = _processingCancellation.Token;
        // The token is read before Task.Run, so replacing the field later does not change which
        // token this loop observes.
        _processingTask = Task.Run(() => ProcessAsync(token));
    }

    /// <summary>
    /// Останавливает задачу обработки данных и ожидает её завершения не дольше секунды.
    /// </summary>
    private async Task StopProcessingAsync()
    {
        if (_processingCancellation != null && !_processingCancellation.IsCancellationRequested)
        {
            await _processingCancellation.CancelAsync().ConfigureAwait(false);
            // After this the field is null, so a repeated stop skips cancellation and goes
            // straight to the task wait.
            _processingCancellation?.Dispose();
            _processingCancellation = null;
        }

        if (_processingTask != null)
        {
            // The wait is capped at 1000 ms. If the task has not finished by then, the field is
            // still cleared and the task is left to end on its own cancelled token.
            await Task.WhenAny(_processingTask, Task.Delay(1000)).ConfigureAwait(false);
            _processingTask = null;
        }
    }

    /// <summary>
    /// Подписывает рыночный инструмент на события от сокетов.
    /// </summary>
    /// <param name="symbol">Рыночный инструмент.</param>
    /// <param name="subscriptionParams">Параметры подписки.</param>
    /// <returns>Результат подписки.</returns>
    private async Task<bool> SubscribeSymbolAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        return await SubscribeSocketsAsync(symbol, subscriptionParams,
            (sender, message) => OnSymbolMessageReceived(symbol, sender, message)).ConfigureAwait(false);
    }

    /// <summary>
    /// Закрывает все открытые сокеты.
    /// </summary>
    /// <returns>Всегда <see langword="false"/>.</returns>
    private async Task<bool> CloseSocketsAsync()
    {
        List<BaseWebSocketWrapper> listingSockets, candlesticksSockets, watchlistSockets;

        // The lists are copied under the lock so the closing calls run outside it. Changes to the
        // live lists during closing then cannot break the enumeration.
        lock (_socketsLock)
        {
            listingSockets = new List<BaseWebSocketWrapper>(_listingSockets);
            candlesticksSockets = new List<BaseWebSocketWrapper>(_candlesticksSockets);
            watchlistSockets = new List<BaseWebSocketWrapper>(_watchlistSockets);
        }

        // Sockets from all three groups are closed concurrently, and the method returns only after
        // every close has completed.
        await Task.WhenAll(listingSockets.Select<BaseWebSocketWrapper, Task>(CloseListingSocketAsync)
            .Concat(candlesticksSockets.Select<BaseWebSocketWrapper, Task>(CloseCandlesticksSocketAsync))
            .Concat(watchlistSockets.Select<BaseWebSocketWrapper, Task>(CloseWatchlistSocketAsync))
            .ToList()).ConfigureAwait(false);

        return false;
    }
}
