/*
 * Runs the trading, history and market data connections for one login. Start launches them, and
 * market data starts only after trading has connected and initialized. Each connection then runs
 * until it disconnects, and an unexpected end raises the caller's notification callback. Shutdown
 * cancels all work, disconnects and disposes every client, and marks each server disconnected. One
 * lock makes Start and StopAsync exclude each other, so Start may succeed at most once, and only
 * before shutdown begins.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using global::Braroro.Enums;

using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Prop.Infrastructure.Clients;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal sealed class PropInfrastructureConnectionManager : IAsyncDisposable
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly IPropInfrastructureServerClient _tradingClient;
    private readonly IPropInfrastructureServerClient _historyClient;
    private readonly IPropInfrastructureServerClient _marketDataClient;
    private readonly Action _unexpectedDisconnectNotification;
    private readonly object _syncObject = new();
    /// <summary>
    /// Starts out already completed, so ShutdownAsync can await it even when Start was never
    /// called.
    /// </summary>
    private Task _startupTask = Task.CompletedTask;
    private Task? _shutdownTask;
    private int _startRequested;
    private int _shutdownRequested;

    internal PropInfrastructureConnectionManager(
        LoginResponse loginResponse,
        IPropInfrastructureServerClient tradingClient,
        IPropInfrastructureServerClient historyClient,
        IPropInfrastructureServerClient marketDataClient,
        Action unexpectedDisconnectNotification)
    {
        ArgumentNullException.ThrowIfNull(loginResponse);
        ArgumentNullException.ThrowIfNull(tradingClient);
        ArgumentNullException.ThrowIfNull(historyClient);
        ArgumentNullException.ThrowIfNull(marketDataClient);
        ArgumentNullException.ThrowIfNull(unexpectedDisconnectNotification);
        if (tradingClient.ServerKind != PropServerKind.Trading)
        {
            throw new ArgumentException("The trading client must represent the Prop trading server.", nameof(tradingClient));
        }

        if (marketDataClient.ServerKind != PropServerKind.MarketData)
        {
            throw new ArgumentException("The market data client must represent the Prop market data server.", nameof(marketDataClient));
        }

        if (historyClient.ServerKind != PropServerKind.History)
        {
            throw new ArgumentException("The history client must represent the Prop history server.", nameof(historyClient));
        }

        State = new PropInfrastructureConnectionState(loginResponse);
        _tradingClient = tradingClient;
        _historyClient = historyClient;
        _marketDataClient = marketDataClient;
        _unexpectedDisconnectNotification = unexpectedDisconnectNotification;
    }

    internal PropInfrastructureConnectionState State { get; }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    internal void Start(LoginRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_syncObject)
        {
            if (_shutdownTask is not null)
            {
                throw new InvalidOperationException("Prop infrastructure connections cannot start after shutdown has begun.");
            }

            // The exchange sets the flag and returns its old value, so any second call throws. A
            // call rejected above for shutdown never sets it.
            if (Interlocked.Exchange(ref _startRequested, 1) == 1)
            {
                throw new InvalidOperationException("Prop infrastructure connections have already been started.");
            }

            // This task is not awaited here. ShutdownAsync awaits it, so every connection loop has
            // ended before its client is disposed.
            _startupTask = ConnectAllAsync(request, _cancellationTokenSource.Token);
        }
    }

    internal Task StopAsync()
    {
        lock (_syncObject)
        {
            // The first call creates the shutdown task, and later calls return that same task.
            // Because Start checks _shutdownTask under the same lock, no connection can begin once
            // shutdown has started.
            return _shutdownTask ??= ShutdownAsync();
        }
    }

    private Task ConnectAllAsync(LoginRequest request, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously stops TrySetResult in the trading loop from running the
        // market data startup inline on that loop's thread.
        var tradingInitialization = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task tradingTask = RunConnectionAsync(_tradingClient, State.TradingServer, request, cancellationToken, tradingInitialization);
        Task historyTask = RunConnectionAsync(_historyClient, State.HistoryServer, request, cancellationToken);
        // Starts as a completed task, so WhenAll still works when trading never initializes. The
        // local function replaces it when market data does start.
        Task marketDataTask = Task.CompletedTask;
        Task combined = StartDependentConnectionsAsync();
        return combined;

        async Task StartDependentConnectionsAsync()
        {
            // This is true only after trading both authenticated and finished InitializeAsync. A
            // missing endpoint, a rejected login, an exception or cancellation all yield false.
            // For example, if the trading login is rejected, the finally block sets false, market
            // data is never started, and WhenAll waits on trading and history only.
            bool tradingInitialized = await tradingInitialization.Task.ConfigureAwait(false);
            if (tradingInitialized)
            {
                marketDataTask = RunConnectionAsync(_marketDataClient, State.MarketDataServer, request, cancellationToken);
            }

            await Task.WhenAll(tradingTask, historyTask, marketDataTask).ConfigureAwait(false);
        }
    }

    private async Task RunConnectionAsync(
        IPropInfrastructureServerClient client,
        PropServerConnectionState state,
        LoginRequest request,
        CancellationToken cancellationToken,
        TaskCompletionSource<bool>? initialization = null)
    {
        // A server without an endpoint is skipped and its status is left unchanged. Signalling
        // false still releases the market data startup waiting on trading.
        if (state.Endpoint is null)
        {
            initialization?.TrySetResult(false);
            return;
        }

        bool connected = false;
        try
        {
            state.SetStatus(ConnectionStatus.Connecting);
            PropServerLoginResult login = await client.ConnectAndAuthenticateAsync(
                state.Endpoint,
                request,
                cancellationToken).ConfigureAwait(false);
            if (!login.IsValid)
            {
                // The finally block still runs, marking the server disconnected and signalling
                // false to any waiter.
                return;
            }

            state.SetStatus(ConnectionStatus.Connected);
            // This is set before InitializeAsync, so a failure during initialization is also
            // reported as an unexpected disconnect.
            connected = true;
            await client.InitializeAsync(cancellationToken).ConfigureAwait(false);
            // Once true is set, the TrySetResult(false) in finally has no effect.
            initialization?.TrySetResult(true);

            Exception? disconnect = await client.WaitForDisconnectAsync(cancellationToken).ConfigureAwait(false);
            // A non-null exception from the wait triggers the notification, while a null result
            // ends the loop without one.
            if (disconnect != null)
            {
                NotifyUnexpectedDisconnect();
            }
        }
        catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested by shutdown is only logged and never notifies.
            LogManager.Logging(AppNotification.UnknownConnectionException, exception);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.UnknownConnectionException, exception);
            // Failures before the connection was established are logged but are not treated as
            // disconnects.
            if (connected)
            {
                NotifyUnexpectedDisconnect();
            }
        }
        finally
        {
            // Always completing the signal keeps the market data startup from waiting forever.
            initialization?.TrySetResult(false);
            state.SetStatus(ConnectionStatus.Disconnected);
        }
    }

    private async Task ShutdownAsync()
    {
        // The flag is set before cancelling, so connection loops ending because of this shutdown
        // do not raise the notification.
        Volatile.Write(ref _shutdownRequested, 1);
        await _cancellationTokenSource.CancelAsync().ConfigureAwait(false);
        // The disconnects run at the same time. Each is wrapped so that one failing client does
        // not stop the others.
        await Task.WhenAll(
            DisconnectSafelyAsync(_tradingClient),
            DisconnectSafelyAsync(_historyClient),
            DisconnectSafelyAsync(_marketDataClient)).ConfigureAwait(false);
        await _startupTask.ConfigureAwait(false);

        await DisposeClientSafelyAsync(_tradingClient).ConfigureAwait(false);
        await DisposeClientSafelyAsync(_historyClient).ConfigureAwait(false);
        await DisposeClientSafelyAsync(_marketDataClient).ConfigureAwait(false);

        State.TradingServer.SetStatus(ConnectionStatus.Disconnected);
        State.HistoryServer.SetStatus(ConnectionStatus.Disconnected);
        State.MarketDataServer.SetStatus(ConnectionStatus.Disconnected);
        // The token source is disposed last, after every task using its token has finished.
        _cancellationTokenSource.Dispose();
    }

    private static async Task DisconnectSafelyAsync(IPropInfrastructureServerClient client)
    {
        try
        {
            await client.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.UnknownConnectionException, exception);
        }
    }

    private static async Task DisposeClientSafelyAsync(IPropInfrastructureServerClient client)
    {
        try
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.DisposeException, exception);
        }
    }

    private void NotifyUnexpectedDisconnect()
    {
        // While shutting down, disconnects are expected, so the callback is suppressed.
        if (Volatile.Read(ref _shutdownRequested) == 1)
        {
            return;
        }

        // Exceptions from the callback are logged so they cannot escape into the connection loop
        // that called it.
        try
        {
            _unexpectedDisconnectNotification();
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.UnhandledException, exception);
        }
    }
}
