using System.Threading;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

/// <summary>
/// State and helpers the pieces of this class share.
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
