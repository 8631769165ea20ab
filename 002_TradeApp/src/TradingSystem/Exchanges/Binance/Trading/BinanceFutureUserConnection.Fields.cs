using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using Braroro.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

/// <summary>
/// State and helpers the pieces of this class share.
/// </summary>
internal partial class BinanceFutureUserConnection
{
    private readonly Lock _adlRankLock = new();
    private readonly Lock _adlSchedulerLock = new();
    private CancellationTokenSource? _adlSchedulerTokenSource;
    private Task? _adlSchedulerTask;
    private int _adlRebuildMark;
    private int _adlDirectRebuildRunning;
    private volatile bool _isInitializing;
    private volatile bool _needReinitialize;
    private readonly Lock _publicDataLocker = new();
    private CancellationTokenSource? _cancellationForPublicData;

    private bool IsDisposed { get; set; }

    /// <summary>
    /// Loads completed during the current initialization.
    /// </summary>
    private int _initializeProgress;
    private bool _authorizationCheckStarted;

    private bool IsRestServiceUsable => _restService is { IsDisposed: false };

    /// <summary>
    /// Sends again, reduce-only, an order the exchange refused because it would have grown the
    /// position it opposes (see <see cref="CheckIfNeedReduceRequest"/>).
    /// </summary>
    private void SendReduceRequest(Order order, string senderID)
    {
        order.ReduceOnly = true;
        _ = PlaceNewOrderAsync(order, senderID);
    }

    /// <summary>
    /// Places the copies made by a modification one by one.
    /// </summary>
    private async Task PlacePostOnlyOrdersAsync(List<Order> orders, string senderID)
    {
        foreach (var order in orders)
            await PlaceNewOrderAsync(order, senderID).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds an open position from the account's trades, newest first, until they add up to
    /// its size. When the history falls short the position is restored by hand.
    /// </summary>
    private async Task<bool> TrackPosition(Position position, CancellationTokenSource cancellationTokenSource)
    {
        var symbol = position.Symbol;
        long requiredQty = position.Quantity;
        var tradesForThisPosition = new List<Trade>();
        long? endTime = null;

        while (requiredQty != 0)
        {
            var tradeBatch = await LoadTrades(symbol, endTime, cancellationTokenSource).ConfigureAwait(false);
            if (tradeBatch == null)
                return false;
            if (tradeBatch.Length == 0)
                break;

            // A buy adds to the position and a sell subtracts, so walking back from the newest
            // trade reaches zero where the position was opened.
            for (int i = tradeBatch.Length - 1; i >= 0 && requiredQty != 0; i--)
            {
                var trade = BinanceTradeMapper.ToTrade(tradeBatch[i], Exchange, symbol.Type);
                if (trade == null)
                    continue;

                tradesForThisPosition.Add(trade);
                requiredQty -= trade.Quantity * (trade.Side == OrderSide.Sell ? -1 : 1);
            }

            // The next page ends just before the oldest trade of this one.
            var nextEndTime = DateTimeUtility.ConvertToMilliseconds(tradeBatch[0].DateTime) - 1;
            if (endTime.HasValue && nextEndTime >= endTime.Value)
                break;
            endTime = nextEndTime;
        }

        if (requiredQty != 0)
        {
            position.RestorePositionManually();
            ProgramCore.LogManager.Logging(AppNotification.RestorePositionTradeFailed, symbol.Name);
            return true;
        }

        // Replayed oldest first after the quantity and PnL are reset.
        tradesForThisPosition.Reverse();
        position.Quantity = 0;
        position.UnrealizedPnl = decimal.Zero;
        foreach (var trade in tradesForThisPosition)
            position.AddTrade(trade);

        return true;
    }

    /// <summary>
    /// Puts positions read over REST into the account with their ADL level, then their leverages.
    /// </summary>
    private void ApplyPositionsFromRest(List<Position> positions, List<(string Symbol, int? Leverage)> leverages)
    {
        using (_adlRankLock.EnterScope())
        {
            foreach (var position in positions)
                position.AdlRiskLevel = GetAdlRiskLevel(_adlRanks, position);
        }

        Owner.Account.Append(positions);
        UpdateLeverages(leverages);
    }

    /// <summary>
    /// A fill changes the position on the exchange first, so the positions are read again over
    /// REST without holding up the socket.
    /// </summary>
    private void UpdatePositionsInBackground() => _ = RefreshPositionsFromAccountAsync(CancellationToken.None);

    private void UpdateInitializeProgress() => Interlocked.Increment(ref _initializeProgress);

    /// <summary>
    /// Stops what runs in the background while connected: the ADL jobs and the balance loop.
    /// </summary>
    private void StopBackgroundWork()
    {
        StopAdlMarginRatioJobs();
        StopBalanceUpdateLoop(_futureUserHandler);
    }

    /// <summary>
    /// Starts the balance loop once: assets are reloaded every <see cref="TimeOut"/> until the loop
    /// is stopped.
    /// </summary>
    private void LoadBalanceUpdateLoop()
    {
        if (Interlocked.Exchange(ref _isBalanceUpdateLoopRunning, 1) == 1)
            return;

        _isBalanceUpdateLoopStopRequested = false;
        var tokenSource = new CancellationTokenSource();
        _balanceUpdateLoopTokenSource = tokenSource;
        _balanceUpdateLoopTask = Task.Run(() => BalanceUpdateLoopAsync(tokenSource));
    }

    private async Task BalanceUpdateLoopAsync(CancellationTokenSource tokenSource)
    {
        try
        {
            while (!tokenSource.IsCancellationRequested && !_isBalanceUpdateLoopStopRequested)
            {
                await RefreshAssetsOnceAsync().ConfigureAwait(false);
                await Task.Delay(TimeOut, tokenSource.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
        finally
        {
            tokenSource.Dispose();
            Interlocked.Exchange(ref _isBalanceUpdateLoopRunning, 0);
        }
    }

    /// <summary>
    /// Reloads the assets unless a reload is already running.
    /// </summary>
    private async Task RefreshAssetsOnceAsync()
    {
        if (Interlocked.Exchange(ref _isBalanceUpdateInProgress, 1) == 1)
            return;

        try
        {
            if (await UpdateAssetsAsync().ConfigureAwait(false))
                _isReceivedFirstBalanceUpdate = true;
        }
        finally
        {
            Interlocked.Exchange(ref _isBalanceUpdateInProgress, 0);
        }
    }

    /// <summary>
    /// Reloads the assets after <see cref="RefreshDelay"/>, so a burst of changes costs one request.
    /// </summary>
    private void ScheduleAssetsRefresh()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(RefreshDelay).ConfigureAwait(false);
            await RefreshAssetsOnceAsync().ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Stops the balance loop; the next start waits for a first balance again.
    /// </summary>
    private void StopBalanceUpdateLoop(ExchangeWebSocket? userSocket)
    {
        _isBalanceUpdateLoopStopRequested = true;
        _isReceivedFirstBalanceUpdate = false;
        Interlocked.Exchange(ref _balanceUpdateLoopTokenSource, null)?.Cancel();
    }
}
