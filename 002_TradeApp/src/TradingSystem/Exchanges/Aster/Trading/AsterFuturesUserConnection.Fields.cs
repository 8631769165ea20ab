using System.Threading;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

/// <summary>
/// State the pieces of this class share under other names: each name used by a piece points at
/// the one field that holds that role.
/// </summary>
internal partial class AsterFuturesUserConnection
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly SemaphoreSlim _authWaitSemaphore = new(1, 1);
    private readonly Lock _connectLock = new();
    private CancellationTokenSource? _connectCts;
    private CancellationTokenSource? _lifetimeCts;
    private volatile bool _isStopped;
    private volatile bool _isInitializing;
    private volatile bool _restartInitialization;
    private volatile bool _initializationRequired;

    private AsterAdlRiskPolling _reconnectWatcher => adlRiskPolling;
    private AsterAdlRiskPolling N9ulzD7x5QT => adlRiskPolling;
    private ExchangeWebSocket? GfdR69pfmTf => socket;
    private IListenKey? uqUR66jUuTV { get => listenKey; set => listenKey = value; }
    private Dictionary<string, AsterAdlRank> OBulzuR842m => adlRanks;
    private Lock mfRlzgrJA4R => positionsLock;
    private Dictionary<Symbol, SortedDictionary<decimal, AsterFuturesRiskTier>> lvflzzd4AFG => riskTiersBySymbol;
    private bool YPTR60sPGaU { get => _restartInitialization; set => _restartInitialization = value; }
    private bool WdUR61hYG4G => _isInitializing;

    /// <summary>
    /// Sends again, reduce-only, an order the exchange refused because it would have grown the
    /// position it opposes (see <see cref="CheckIfNeedReduceRequest"/>).
    /// </summary>
    private void SendReduceRequest(Order order, string? senderID)
    {
        order.ReduceOnly = true;
        _ = PlaceNewOrderAsync(order, senderID);
    }
}
