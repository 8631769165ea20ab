using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

/// <summary>
/// State the pieces of this class share under other names: each name used by a piece points at
/// the one field that holds that role.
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

    private BinanceRestService? oW9lvPDbA00 { get => _restService; set => _restService = value; }
    private ConnectionStatus c4Jlv23owEj { get => _status; set => _status = value; }
    private bool s11lvJ7WlSA => _restService is { IsDisposed: false };
    private IListenKey? L12lvYuHHL0 { get => _listenKey; set => _listenKey = value; }
    private ExchangeWebSocket? INHlvxvxO4Y => _futureUserHandler;
    private Lock sjblv86Synx => _riskTiersLock;
    private Dictionary<Symbol, SortedDictionary<decimal, BinanceFuturesRiskTier>> GislvdtuLUv => _riskTiers;
    private Dictionary<string, BinanceAdlRank> FEOlvh2rcj3 => _adlRanks;
    private Lock miblvvamsYa => _adlRankLock;
    private Lock Vc1lvM0pwGo => _adlSchedulerLock;
    private CancellationTokenSource? lBLlvueUX4E { get => _adlSchedulerTokenSource; set => _adlSchedulerTokenSource = value; }
    private Task? H18lvz84U7k { get => _adlSchedulerTask; set => _adlSchedulerTask = value; }
    private ref int OnZlh6cXMLE => ref _adlRebuildMark;
    private ref int mdnlh9Uc1vV => ref _adlDirectRebuildRunning;
    private bool isKlhRY7qN3 { get => _needReinitialize; set => _needReinitialize = value; }
    private bool lLilhl8ZrGb => _isInitializing;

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
