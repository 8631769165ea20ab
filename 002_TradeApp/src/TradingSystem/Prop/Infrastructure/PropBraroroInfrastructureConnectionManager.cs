/*
 * Owns the trading, history and market-data clients for one login and runs their connection
 * lifecycle from start to shutdown. Start launches a background task that connects trading and
 * history at once, and starts market data only after the trading client has authenticated and
 * initialized. Each session records its status in the shared State object. Once a session is
 * connected, a dropped connection is reported through the supplied callback unless shutdown has
 * begun. BindMarketDataProvider must run before Start. StopAsync and DisposeAsync run a single
 * shutdown that cancels, disconnects and disposes everything, however often they are called.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Prop.Accounts;
using TradeApp.TradingSystem.Prop.Infrastructure.Clients;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;
using TradeApp.TradingSystem.Prop.Instruments;
using TradeApp.TradingSystem.Prop.Login.Data;
using TradeApp.TradingSystem.Prop.MarketData;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal sealed class PropBraroroInfrastructureConnectionManager : IAsyncDisposable
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly string _accessToken;
    private readonly IPropBraroroInfrastructureServerClient _tradingClient;
    private readonly IPropBraroroInfrastructureServerClient _historyClient;
    private readonly IPropBraroroInfrastructureServerClient _marketDataClient;
    private readonly Action<ExchangeType> _unexpectedDisconnectNotification;
    /// <summary>
    /// Serializes Start, BindMarketDataProvider and StopAsync so that binding, starting and
    /// creating the shutdown task cannot interleave.
    /// </summary>
    private readonly object _lifecycleGate = new();
    private PropMarketDataInstrumentBinding? _marketDataBinding;
    /// <summary>
    /// Stays completed when Start is never called, so ShutdownAsync can await it without a check.
    /// </summary>
    private Task _connectionLoopTask = Task.CompletedTask;
    private Task? _shutdownTask;
    /// <summary>
    /// Set to 1 by Start through Interlocked.Exchange; it is an int so it can be used with
    /// Interlocked and Volatile.
    /// </summary>
    private int _started;
    /// <summary>
    /// Set to 1 when shutdown begins; NotifyUnexpectedDisconnect reads it to suppress callbacks
    /// caused by the deliberate disconnect.
    /// </summary>
    private int _shutdownRequested;

    internal PropBraroroInfrastructureConnectionManager(LoginResponse loginResponse,
                                                       IPropBraroroInfrastructureServerClient tradingClient,
                                                       IPropBraroroInfrastructureServerClient historyClient,
                                                       IPropBraroroInfrastructureServerClient marketDataClient,
                                                       Action<ExchangeType> unexpectedDisconnectNotification)
    {
        ArgumentNullException.ThrowIfNull(loginResponse);
        ArgumentNullException.ThrowIfNull(tradingClient);
        ArgumentNullException.ThrowIfNull(historyClient);
        ArgumentNullException.ThrowIfNull(marketDataClient);
        ArgumentNullException.ThrowIfNull(unexpectedDisconnectNotification);

        // The same token authenticates all three sessions, so a blank one is rejected up front.
        if (string.IsNullOrWhiteSpace(loginResponse.Token))
            throw new ArgumentException("A successful Prop login response must contain an infrastructure access token.", nameof(loginResponse));
        // Each client's ServerKind must match its parameter, so swapped arguments fail here
        // instead of at connection time.
        if (tradingClient.ServerKind != PropBraroroServerKind.Trading)
            throw new ArgumentException("The trading client must represent the Prop trading server.", nameof(tradingClient));
        if (marketDataClient.ServerKind != PropBraroroServerKind.MarketData)
            throw new ArgumentException("The market data client must represent the Prop market data server.", nameof(marketDataClient));
        if (historyClient.ServerKind != PropBraroroServerKind.History)
            throw new ArgumentException("The history client must represent the Prop history server.", nameof(historyClient));

        State = new PropBraroroInfrastructureConnectionState(loginResponse);
        _accessToken = loginResponse.Token;
        _tradingClient = tradingClient;
        _historyClient = historyClient;
        _marketDataClient = marketDataClient;
        _unexpectedDisconnectNotification = unexpectedDisconnectNotification;
    }

    internal PropBraroroInfrastructureConnectionState State { get; }
    /// <summary>
    /// Null when the trading client is not the concrete PropBraroroTradingServerClient;
    /// AccountSource follows the same rule.
    /// </summary>
    internal IPropBraroroInstrumentSource? InstrumentSource =>
        (_tradingClient as PropBraroroTradingServerClient)?.InstrumentSource;
    internal IPropAccountSource? AccountSource =>
        (_tradingClient as PropBraroroTradingServerClient)?.AccountSource;

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    internal void Start()
    {
        lock (_lifecycleGate)
        {
            if (_shutdownTask is not null)
                throw new InvalidOperationException("Prop infrastructure connections cannot start after shutdown has begun.");
            // A second call throws, and a start after shutdown has begun also throws, so an
            // instance runs at most once.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                throw new InvalidOperationException("Prop infrastructure connections have already been started.");

            // The loop task is stored and not awaited here; its outcome is observed only when
            // ShutdownAsync awaits it.
            _connectionLoopTask = RunConnectionLoopAsync(_cancellation.Token);
        }
    }

    internal void BindMarketDataProvider(IMarketDataProvider marketDataProvider)
    {
        ArgumentNullException.ThrowIfNull(marketDataProvider);

        lock (_lifecycleGate)
        {
            // Binding after Start would be too late for the sessions that use these wired
            // services, so it is refused.
            if (Volatile.Read(ref _started) == 1 || _shutdownTask is not null)
                throw new InvalidOperationException("The Prop market-data provider must be bound before infrastructure startup.");
            if (_marketDataBinding is not null)
                throw new InvalidOperationException("The Prop market-data provider is already bound.");

            // Binding needs the concrete types because it wires them together: the history client
            // gets the trading client's instrument source, and the provider gets the market-data
            // client for subscriptions and the history client for history requests.
            if (_tradingClient is not PropBraroroTradingServerClient tradingServerClient
                || _historyClient is not PropBraroroHistoryServerClient historyServerClient
                || _marketDataClient is not PropBraroroMarketDataServerClient marketDataServerClient)
            {
                throw new InvalidOperationException("The market-data provider can only be bound to production Prop infrastructure clients.");
            }
            if (marketDataProvider is not PropMarketDataProvider propMarketDataProvider)
                throw new ArgumentException("The infrastructure manager requires the Prop market-data provider implementation.", nameof(marketDataProvider));

            historyServerClient.AttachInstrumentSource(tradingServerClient.InstrumentSource);
            propMarketDataProvider.AttachSubscriptionService(marketDataServerClient);
            propMarketDataProvider.AttachHistoryDataService(historyServerClient);
            // Kept so that ShutdownAsync can dispose the binding before the clients.
            _marketDataBinding = new PropMarketDataInstrumentBinding(
                tradingServerClient.InstrumentSource,
                marketDataServerClient,
                marketDataProvider);
        }
    }

    internal Task StopAsync()
    {
        // The null-coalescing assignment under the lock creates ShutdownAsync only on the first
        // call; every later call, including DisposeAsync, returns the same task.
        lock (_lifecycleGate)
            return _shutdownTask ??= ShutdownAsync();
    }

    private static async Task DisconnectClientAsync(IPropBraroroInfrastructureServerClient client)
    {
        try
        {
            await client.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Failures are logged and swallowed, so one failing client does not stop ShutdownAsync
            // from disconnecting the others.
            ProgramCore.LogManager.Logging(AppNotification.UnknownConnectionException, exception);
        }
    }

    private async Task RunConnectionLoopAsync(CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the code after the await below from running inline
        // inside the trading session when that session calls TrySetResult.
        var tradingInitialization = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var tradingSession = RunClientSessionLoopAsync(
            _tradingClient,
            State.TradingServer,
            _accessToken,
            cancellationToken,
            tradingInitialization);
        var historySession = RunClientSessionLoopAsync(
            _historyClient,
            State.HistoryServer,
            _accessToken,
            cancellationToken);
        var marketDataSession = Task.CompletedTask;
        // True only after the trading client has authenticated and finished InitializeAsync. A
        // missing endpoint, a rejected token, a failure or a cancellation yields false; market
        // data is then never connected, while history keeps running.
        if (await tradingInitialization.Task.ConfigureAwait(false))
        {
            marketDataSession = RunClientSessionLoopAsync(
                _marketDataClient,
                State.MarketDataServer,
                _accessToken,
                cancellationToken);
        }
        await Task.WhenAll(tradingSession, historySession, marketDataSession).ConfigureAwait(false);
    }

    private async Task RunClientSessionLoopAsync(IPropBraroroInfrastructureServerClient client,
                                                 PropBraroroServerConnectionState state,
                                                 string accessToken,
                                                 CancellationToken cancellationToken,
                                                 TaskCompletionSource<bool>? initialization = null)
    {
        // A server with no endpoint is skipped; signalling false stops the trading gate from
        // blocking the loop forever.
        if (state.Endpoint is null)
        {
            initialization?.TrySetResult(false);
            return;
        }

        // Becomes true only after authentication succeeds, so failures while connecting or
        // authenticating are logged without raising the callback.
        var unexpectedDisconnect = false;
        try
        {
            state.SetStatus(ConnectionStatus.Connecting);
            var authentication = await client.ConnectAndAuthenticateAsync(state.Endpoint, accessToken, cancellationToken)
                                             .ConfigureAwait(false);
            if (!authentication.IsValid)
            {
                ProgramCore.LogManager.Logging(AppNotification.ConnectionException, new InvalidOperationException(
                    string.Create(CultureInfo.InvariantCulture, $"Prop {client.ServerKind} server '{state.Endpoint.Host}:{state.Endpoint.Port}' ") +
                    $"rejected token authentication: {authentication.Message}"));
                // Returning leaves the finally block to mark the server disconnected and to
                // release the trading gate with false.
                return;
            }

            state.SetStatus(ConnectionStatus.Connected);
            unexpectedDisconnect = true;
            await client.InitializeAsync(cancellationToken).ConfigureAwait(false);
            initialization?.TrySetResult(true);
            // Waits for the lifetime of the connection; a non-null result is reported as an
            // unexpected disconnect, while null ends the session without a callback.
            var disconnect = await client.WaitForDisconnectAsync(cancellationToken).ConfigureAwait(false);
            if (disconnect is not null)
                NotifyUnexpectedDisconnect();
        }
        catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this manager's token was cancelled, that is during shutdown, so no
            // callback is raised. A cancellation exception without a cancelled token falls to the
            // general handler.
            ProgramCore.LogManager.Logging(AppNotification.UnknownConnectionException, exception);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ConnectionException, new InvalidOperationException(
                $"Prop {client.ServerKind} server connection failed for " +
                string.Create(CultureInfo.InvariantCulture, $"'{state.Endpoint.Host}:{state.Endpoint.Port}'."), exception));
            if (unexpectedDisconnect)
                NotifyUnexpectedDisconnect();
        }
        finally
        {
            // TrySetResult does nothing if the gate was already set to true, so this only releases
            // a loop that is still waiting.
            initialization?.TrySetResult(false);
            state.SetStatus(ConnectionStatus.Disconnected);
        }
    }

    private async Task ShutdownAsync()
    {
        // Raised before cancelling, so sessions that end because of shutdown do not report
        // unexpected disconnects.
        Volatile.Write(ref _shutdownRequested, 1);
        await _cancellation.CancelAsync().ConfigureAwait(false);
        // Disconnecting all clients concurrently lets each session's WaitForDisconnectAsync
        // return, which lets the loop awaited next complete.
        await Task.WhenAll(
            DisconnectClientAsync(_tradingClient),
            DisconnectClientAsync(_historyClient),
            DisconnectClientAsync(_marketDataClient)).ConfigureAwait(false);
        await _connectionLoopTask.ConfigureAwait(false);

        // The binding and the clients are disposed only after the loop has finished, so no session
        // is still using them; the clients are disposed one at a time.
        _marketDataBinding?.Dispose();
        _marketDataBinding = null;
        await DisposeClientAsync(_tradingClient).ConfigureAwait(false);
        await DisposeClientAsync(_historyClient).ConfigureAwait(false);
        await DisposeClientAsync(_marketDataClient).ConfigureAwait(false);
        // Also covers servers whose session never ran, such as market data when the trading gate
        // was false.
        State.TradingServer.SetStatus(ConnectionStatus.Disconnected);
        State.HistoryServer.SetStatus(ConnectionStatus.Disconnected);
        State.MarketDataServer.SetStatus(ConnectionStatus.Disconnected);
        // Disposed last because the sessions held its token until the loop completed.
        _cancellation.Dispose();
    }

    private static async Task DisposeClientAsync(IPropBraroroInfrastructureServerClient client)
    {
        try
        {
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.DisposeException, exception);
        }
    }

    private void NotifyUnexpectedDisconnect()
    {
        // Drops caused by shutdown are ignored, and callback exceptions are logged so they cannot
        // fault the calling session.
        if (Volatile.Read(ref _shutdownRequested) == 1)
            return;
        try
        {
            _unexpectedDisconnectNotification(ExchangeType.Prop);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception);
        }
    }
}
