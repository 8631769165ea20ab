using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Core.Net;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading;

// The pieces .2 - .12 name the state that OKXUserConnectionByType.cs holds under their own
// (partly obfuscated) names; these join each name to it, and hold the few flags that only the
// pieces use.
internal partial class OKXUserConnectionByType
{
    private bool isDisposed;
    private bool isInitialized;
    private bool _isAccountDataInitializing;
    private bool _isAccountDataReinitializeRequested;
    private bool _isAccountCantTradeErrorRaised;
    private readonly Lock socketCheckLock = new();
    private CancellationTokenSource? cachedDataUpdaterCancellationTokenSource;

    // Socket states by socket, the private socket status and the fee rates by instrument type.
    private Dictionary<ExchangeWebSocket, WebSocketState> ExchangePingPongSockets => socketStates;
    private PrivateSocketStatus PrivateSocketStatus { get => privateSocketStatus; set => privateSocketStatus = value; }
    private Dictionary<OKXInstrumentType, OKXFeeRate> allFeeRatio => instrumentFeeRates;

    // Symbols whose leverage is polled, each with the number of open requests for it.
    private ConcurrentDictionary<Symbol, int> symbolLeverages => symbolOrderCounters;

    // The socket check loop: its lock, task and cancellation.
    private Lock socketSemaphore => socketCheckLock;
    private ref Task? CheckerTaskToken => ref socketCheckTask;

    private OKXSignatureService signatureService { get => SignatureService; set => SignatureService = value; }
    private Lock lockObject => cancellationLock;
    private ref CancellationTokenSource? cancellationTokenSource => ref connectionCancellation;
    private ref OKXLocationZone LocationZone => ref locationZone;

    // The order events under the pieces' names.
    private EventHandler<OrderPlacedEventArgs>? OrderPlaced => OnOrderPlaced;
    private EventHandler<OrderIdInfo>? OrderFailed => OnOrderPlacedError;
    private EventHandler<OrderCancelledEventArgs>? OrderCanceled => OnOrderCancelled;
    private EventHandler<OrderIdInfo>? OrderRawInfoGetted => OnOrderCancelledError;

    // REST failures all go to OnRestException (.4).
    private void HandleRestException(DefaultRestException exception, string? senderID, Symbol? symbol, Order? order, object? parameters) => OnRestException(exception, senderID!, symbol!, order, parameters);
    private void ProcessExceptMethod(DefaultRestException exception, string? senderID, Symbol? symbol, Order? order, object? parameters) => OnRestException(exception, senderID!, symbol!, order, parameters);
    private void HandleException(DefaultRestException exception) => OnRestException(exception, null!, null!, null, null);
    private void SelfCatchRestException(DefaultRestException exception) => OnRestException(exception, null!, null!, null, null);
    private void ProcessRestException(DefaultRestException exception) => OnRestException(exception, null!, null!, null, null);
    private void OnDefaultRestExceptionOccurred(DefaultRestException exception) => OnRestException(exception, null!, null!, null, null);

    // Loaders and handlers the pieces call under other names.
    private decimal? CalculateMaxPosition(Symbol symbol, decimal leverage, decimal balance, bool isBase) => GetMaxOrderSize(symbol, leverage, balance, isBase);
    private Task<OKXFeeRate[]?> GetFeeRateAsync(OKXInstrumentType instType, CancellationTokenSource? cancellationTokenSource) => LoadFeeRatesAsync(instType, cancellationTokenSource);
    private Task<bool> LoadInitialDataAsync(CancellationTokenSource? cancellationTokenSource) => LoadFeeRatio(cancellationTokenSource);
    private Task<OKXLeverageResponse[]?> LoadLeverageBatchAsync(Symbol[] symbols, CancellationToken token) => GetLeverageResponse(symbols, token);
    private void ApplyLeverage(OKXLeverageResponse response) => OnLeverageResponse(response);
    private Task<ApiKeyValidationStatus> LoadFeeRate(OKXLocationZone zone) => ValidateApiKeyAccessAsync(zone);
    private Task<T> ExecuteWithAuthenticationCheck<T>(Func<CancellationTokenSource, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource) where T : class => CatchGetData(loadFunc, cancellationTokenSource);
    private Task<OKXAccountBalance> GetRestBalances(CancellationTokenSource cancellationTokenSource) => LoadAccount(cancellationTokenSource);
    private Task<OKXPosition[]?> GetRestPositions(CancellationTokenSource cancellationTokenSource) => GetPositions(cancellationTokenSource);
    private Task<OKXOrder[]?> GetRestOpenOrders(CancellationTokenSource cancellationTokenSource) => GetOpenOrders(cancellationTokenSource);
    private Task<OKXOrder[]?> GetRestPendingOrders(CancellationTokenSource cancellationTokenSource) => GetOpenAlgoOrders(cancellationTokenSource);
    private Task DisconnectSocketAsync() => DisconnectSocketUserStreamIfAny();
    private Task OnDisconnect() => DisconnectSocketUserStreamIfAny();
    private void UpdateAuthenticatedState() => TrySetSocketConnectionStatusConnected();
    private void UpdateAccount(ReadOnlySpan<byte> data) => ProcessAccountUpdate(data);
    private void UpdateFuturesPositions(ReadOnlySpan<byte> data) => ProcessPositionUpdate(data);
    private void UpdateOrders(ReadOnlySpan<byte> data) => ProcessOrderUpdate(data);
    private static string GetClearSymbol(Symbol symbol) => symbol.Name;
}
