/*
 * Holds one ExchangeWebSocket and guards its creation, connection and teardown with a one-slot
 * semaphore, while a usage counter tracks how many operations hold or wait on that semaphore.
 * Dispose cancels any pending connect and disposes the semaphore at once only if the counter is
 * zero; otherwise the last operation to leave, seeing zero after disposal, disposes it. Subclasses
 * call InitializeWebsocket, then ConnectWebsocketAsync, which retries through a shared pipeline
 * and can rotate through alternate endpoints. DisconnectWebsocketAsync unhooks handlers and
 * disposes the socket, and status changes are re-raised through StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using static TradeApp.Core.Net.PollyPolicies;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges;

internal abstract class BaseWebSocketWrapper : IDisposable
{
    /// <summary>
    /// One-slot semaphore that serialises initialise, each connect attempt and disconnect, so the
    /// WebSocket property is not replaced mid-operation.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Counts callers holding or waiting on _connectionLock; it is incremented before waiting and
    /// decremented after release, so the semaphore's disposal can be deferred until it reaches
    /// zero.
    /// </summary>
    private int _usageCount;
    /// <summary>
    /// Replaced on each ConnectWebsocketAsync call; Dispose cancels whichever one is current to
    /// stop the retry loop.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    private bool _isDisposed;
    /// <summary>
    /// Set once _connectionLock is disposed; every finally block checks it before calling Release
    /// on the semaphore.
    /// </summary>
    private bool _isCleanedUp;

    /// <summary>
    /// True before any socket is created and after a disconnect sets WebSocket to null.
    /// </summary>
    public bool IsClosed => WebSocket == null || WebSocket.IsClosed;

    public ExchangeWebSocket? WebSocket { get; private set; }

    public EventHandler<ConnectionStatus>? StatusChanged { get; set; }

    protected ExchangeWebSocket.OnMessageReceivedEventHandler? MessageReceivedAction { get; set; }

    public virtual void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;

        if (_connectCts is { IsCancellationRequested: false })
            _connectCts.Cancel();
        _connectCts?.Dispose();
        _connectCts = null;

        GC.SuppressFinalize(this);

        // CompareExchange with equal values is an atomic read of the counter; if it is nonzero,
        // cleanup is left to the finally block of the last running operation.
        if (Interlocked.CompareExchange(ref _usageCount, 0, 0) is 0)
        {
            _isCleanedUp = true;
            _connectionLock.Dispose();
        }
    }

    internal async ValueTask DisconnectWebsocketAsync()
    {
        if (_isDisposed || _isCleanedUp) return;

        try
        {
            // Incremented before waiting so a concurrent Dispose sees this caller and leaves the
            // semaphore alive.
            Interlocked.Increment(ref _usageCount);
            await _connectionLock.WaitAsync().ConfigureAwait(false);
            // Returning here still runs the finally block, which releases the lock and decrements
            // the counter.
            if (WebSocket == null) return;

            // Handlers are removed before disposal so no further message or status events reach
            // this wrapper.
            WebSocket.OnMessageReceived -= MessageReceivedAction;
            WebSocket.OnStatusChanged -= WebSocket_OnStatusChanged;

            await WebSocket.DisposeAsync().ConfigureAwait(false);
            WebSocket = null;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
        }
        finally
        {
            try
            {
                if (!_isCleanedUp)
                {
                    _connectionLock.Release();
                    // If Dispose ran while this call held the lock, the counter reaching zero here
                    // makes this caller the one that disposes the semaphore.
                    if (Interlocked.Decrement(ref _usageCount) == 0 && _isDisposed)
                    {
                        _isCleanedUp = true;
                        _connectionLock.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            }
        }
    }

    /// <summary>
    /// Creates a new, unconnected socket and attaches only the status handler; the message handler
    /// is attached by the subclass.
    /// </summary>
    protected void InitializeWebsocket(TimeSpan? timeout, ExchangeProxy proxy, string url, int sendDelayMs = 0,
        IDictionary<string, string>? headers = null)
    {
        Interlocked.Increment(ref _usageCount);
        // Blocks until the semaphore is acquired, so the body runs only while holding it.
        _connectionLock.Wait();
        {
            try
            {
                WebSocket = new ExchangeWebSocket(timeout, proxy, url, false, sendDelayMs, headers);
                WebSocket.OnStatusChanged += WebSocket_OnStatusChanged;
            }
            finally
            {
                if (!_isCleanedUp)
                {
                    _connectionLock.Release();
                    if (Interlocked.Decrement(ref _usageCount) == 0 && _isDisposed)
                    {
                        _isCleanedUp = true;
                        _connectionLock.Dispose();
                    }
                }
            }
        }
    }

    protected async ValueTask ConnectWebsocketAsync(List<string>? endPoints = null)
    {
        try
        {
            _connectCts = new CancellationTokenSource();
            int endpointIndex = 0;

            // The lock is taken only around each ConnectAsync attempt, so a disconnect can run
            // between retries.
            await SocketConnectionPipeline.ExecuteAsync<bool>(
                async t =>
                {
                    Interlocked.Increment(ref _usageCount);
                    await _connectionLock.WaitAsync(t).ConfigureAwait(false);
                    bool connected;
                    try
                    {
                        t.ThrowIfCancellationRequested();
                        // A missing socket yields false without throwing and without touching the
                        // endpoint list.
                        if (WebSocket == null) return false;

                        connected = await WebSocket.ConnectAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        if (!_isCleanedUp)
                        {
                            _connectionLock.Release();
                            if (Interlocked.Decrement(ref _usageCount) == 0 && _isDisposed)
                            {
                                _isCleanedUp = true;
                                _connectionLock.Dispose();
                            }
                        }
                    }

                    // On failure the URL is moved to the next endpoint and an exception is thrown
                    // to report the failed attempt to the pipeline.
                    if (!connected)
                    {
                        if (endPoints is { Count: > 0 })
                        {
                            // With endpoints [A, B, C] and the socket on A, index 0 matches A, so
                            // it becomes 1 and the URL changes to B; the next failure moves to C,
                            // the one after wraps to 0 and A. If the URL does not match the
                            // current entry, the index stays and the URL is set to that entry.
                            if (string.Equals(endPoints[endpointIndex], WebSocket.Url, StringComparison.Ordinal))
                                endpointIndex = endpointIndex + 1 >= endPoints.Count ? 0 : endpointIndex + 1;

                            WebSocket.ChangeUrl(endPoints[endpointIndex]);
                        }
                        throw new InvalidOperationException("WebSocket connection attempt returned false.");
                    }

                    return connected;
                },
                _connectCts.Token
            ).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled during connect (e.g. via Dispose) - ignore.
        }
        catch (Exception ex)
        {
            // Any other failure, including the pipeline giving up, is logged rather than rethrown.
            ProgramCore.LogManager.Logging(AppNotification.SocketConnectionFailed, ex);
        }
    }

    /// <summary>
    /// Passes this wrapper as sender and the socket's current Status; the event is skipped once the
    /// socket has been cleared.
    /// </summary>
    private void WebSocket_OnStatusChanged(object? sender, EventArgs a)
    {
        if (WebSocket == null) return;
        StatusChanged?.Invoke(this, WebSocket.Status);
    }
}
