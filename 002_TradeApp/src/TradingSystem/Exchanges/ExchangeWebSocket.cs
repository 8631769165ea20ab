/*
 * Wraps a WebSocketStream for one exchange connection. It tracks a ConnectionStatus, keeps a
 * registry of subscription requests keyed by hash code, and replays them (or a login request)
 * after each successful connect or reconnect. ConnectAsync attaches private handlers to the
 * stream's events. Those handlers update Status and LastConnectionIssue, forward raw message bytes
 * to OnMessageReceived subscribers, and cancel the periodic sender. Outgoing text goes through
 * Send, which can be throttled through a single-slot semaphore so that consecutive sends are at
 * least sendDelayMs apart. A periodic loop, started from ExecuteSubscriptionAsync, resends a fixed
 * request at an interval until it is cancelled or the status leaves the connected states.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Enums.Net;
using TradeApp.Core.Net;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges;

internal sealed class ExchangeWebSocket : IAsyncDisposable
{
    /// <param name="sendDelayMs"> 
    /// Minimum delay between sends in ms. Set to 0 if not required
    /// </param>
    public ExchangeWebSocket(TimeSpan? timeout, ExchangeProxy proxy, string url, bool isUserStream = false, int sendDelayMs = 0, IDictionary<string, string>? headers = null)
    {
        _subscriptions = new Dictionary<int, ISocketRequest>();
        _locker = new Lock();
        // No handler can be attached yet, so this assignment raises no OnStatusChanged event.
        Status = ConnectionStatus.Disconnected;
        _client = InitWsClient(url, timeout, proxy, headers);
        Url = url;
        IsUserStream = isUserStream;
        _sendDelayMs = sendDelayMs;
        // Throttling is on only for a positive delay, so zero or a negative value sends directly.
        // The semaphore exists only in that case, and SendWithDelayAsync returns early when it is
        // null.
        _isThrottleWrites = _sendDelayMs > 0;
        if (_isThrottleWrites)
        {
            _sendThrottleLocker = new SemaphoreSlim(1, 1);
        }
    }

    private static WebSocketStream InitWsClient(string kucoinSpotPublicSocketUrl, TimeSpan? timeout, ExchangeProxy proxy, IDictionary<string, string>? headers = null)
    {
        // Reconnect, keep-alive and timeout behaviour are handed to the stream through these
        // settings. This wrapper only reacts to the reconnect events the stream raises.
        var socketSettings = new WebSocketSettings
        {
            Uri = new Uri(kucoinSpotPublicSocketUrl),
            Proxy = proxy,
            ReconnectPolicy = ReconnectPolicy.ExponentialBackoff,
            ReconnectInterval = TimeSpan.FromSeconds(20),
            KeepAliveInterval = TimeSpan.FromSeconds(30),
            Timeout = timeout,
            MaxAliveInterval = TimeSpan.FromHours(23),
        };

        if (headers != null)
        {
            foreach (var header in headers)
            {
                // TryAdd keeps any value already present for a key, so a duplicate header name
                // does not replace it.
                socketSettings.Headers.TryAdd(header.Key, header.Value);
            }
        }

        return new WebSocketStream(socketSettings);
    }

    /// <summary>
    /// All five events use the same lock-free add/remove pattern over their backing fields instead
    /// of compiler-generated accessors.
    /// </summary>
    public event Action? OnClose
    {
        add
        {
            Action currentHandler;
            Action newHandler;

            // The loop retries whenever CompareExchange finds that another thread replaced the
            // field after it was read, so concurrent add and remove calls never lose a handler.
            do
            {
                currentHandler = _onClose;
                newHandler = (Action)Delegate.Combine(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onClose, newHandler, currentHandler), currentHandler));
        }
        remove
        {
            Action currentHandler;
            Action newHandler;

            do
            {
                currentHandler = _onClose;
                newHandler = (Action)Delegate.Remove(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onClose, newHandler, currentHandler), currentHandler));
        }
    }

    /// <summary>
    /// Raised from ClientOnStreamMessage on the thread that received the frame. A handler cannot
    /// store the span, so it must copy the bytes (for example with ToArray) to keep them.
    /// </summary>
    public event OnMessageReceivedEventHandler? OnMessageReceived
    {
        add
        {
            OnMessageReceivedEventHandler currentHandler;
            OnMessageReceivedEventHandler newHandler;

            do
            {
                currentHandler = _onMessageReceivedEventHandler;
                newHandler = (OnMessageReceivedEventHandler)Delegate.Combine(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onMessageReceivedEventHandler, newHandler, currentHandler), currentHandler));
        }
        remove
        {
            OnMessageReceivedEventHandler currentHandler;
            OnMessageReceivedEventHandler newHandler;

            do
            {
                currentHandler = _onMessageReceivedEventHandler;
                newHandler = (OnMessageReceivedEventHandler)Delegate.Remove(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onMessageReceivedEventHandler, newHandler, currentHandler), currentHandler));
        }
    }

    /// <summary>
    /// Raised synchronously by the Status setter, and only when the value actually changes.
    /// </summary>
    public event EventHandler<EventArgs>? OnStatusChanged
    {
        add
        {
            EventHandler<EventArgs> currentHandler;
            EventHandler<EventArgs> newHandler;

            do
            {
                currentHandler = _onStatusChanged;
                newHandler = (EventHandler<EventArgs>)Delegate.Combine(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onStatusChanged, newHandler, currentHandler), currentHandler));
        }
        remove
        {
            EventHandler<EventArgs> currentHandler;
            EventHandler<EventArgs> newHandler;

            do
            {
                currentHandler = _onStatusChanged;
                newHandler = (EventHandler<EventArgs>)Delegate.Remove(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onStatusChanged, newHandler, currentHandler), currentHandler));
        }
    }

    /// <summary>
    /// Raised only after ExecuteSubscriptionAsync has finished replaying subscriptions in
    /// ClientOnReconnected.
    /// </summary>
    public event Action<ExchangeWebSocket>? OnReconnected
    {
        add
        {
            Action<ExchangeWebSocket> currentHandler;
            Action<ExchangeWebSocket> newHandler;

            do
            {
                currentHandler = _onReconnected;
                newHandler = (Action<ExchangeWebSocket>)Delegate.Combine(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onReconnected, newHandler, currentHandler), currentHandler));
        }
        remove
        {
            Action<ExchangeWebSocket> currentHandler;
            Action<ExchangeWebSocket> newHandler;

            do
            {
                currentHandler = _onReconnected;
                newHandler = (Action<ExchangeWebSocket>)Delegate.Remove(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onReconnected, newHandler, currentHandler), currentHandler));
        }
    }

    /// <summary>
    /// Awaited from ClientOnReconnecting. With several handlers, invoking a multicast
    /// Func&lt;Task&gt; returns only the last handler's task, so only that one is awaited.
    /// </summary>
    public event Func<Task>? OnReconnecting
    {
        add
        {
            Func<Task> currentHandler;
            Func<Task> newHandler;

            do
            {
                currentHandler = _onReconnecting;
                newHandler = (Func<Task>)Delegate.Combine(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onReconnecting, newHandler, currentHandler), currentHandler));
        }
        remove
        {
            Func<Task> currentHandler;
            Func<Task> newHandler;

            do
            {
                currentHandler = _onReconnecting;
                newHandler = (Func<Task>)Delegate.Remove(currentHandler, value);
            } while (!ReferenceEquals(Interlocked.CompareExchange(ref _onReconnecting, newHandler, currentHandler), currentHandler));
        }
    }

    public string? Url { get; set; }

    /// <summary>
    /// Returns -1 once ClientOnClose or DisposeAsync has cleared the client.
    /// </summary>
    public int Id => _client?.Id ?? -1;

    public ConnectionStatus Status
    {
        get => _status;
        set
        {
            // Setting the same value twice raises no event.
            if (_status == value)
            {
                return;
            }

            _status = value;
            _onStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsUserStream { get; set; }

    public bool IsOpen => _client is { IsOpen: true };

    /// <summary>
    /// True when the client is null, which happens after ClientOnClose or DisposeAsync.
    /// </summary>
    public bool IsClosed => _client is null or { IsClosed: true };
    public ConnectionIssueReason? LastConnectionIssue { get; private set; }

    #region Public methods

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, so disposing twice is harmless.
        if (Status == ConnectionStatus.Disposed)
        {
            return;
        }

        // Polls every 25 ms until any connect or disconnect in progress leaves its transitional
        // state.
        while (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting)
        {
            await Task.Delay(25).ConfigureAwait(false);
        }

        Disconnect(ConnectionIssueReason.Planned);
        Status = ConnectionStatus.Disposed;
        _client?.Dispose();
        _sendThrottleLocker?.Dispose();
        // With the client gone, ConnectAsync returns false and Id reports -1 from now on.
        _client = null;
    }

    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // An already open connection is treated as success, and no handlers are attached a second
        // time.
        if (IsOpen)
        {
            return true;
        }

        if (_client == null)
        {
            return false;
        }

        // Inside a reconnect cycle the status stays Reconnecting. The same rule holds below, so
        // only ClientOnReconnected sets Connected for that cycle.
        Status = Status == ConnectionStatus.Reconnecting ? ConnectionStatus.Reconnecting : ConnectionStatus.Connecting;
        try
        {
            // Handlers are attached before connecting so events raised during the connect are
            // seen. They are detached again on failure so the next attempt does not attach them
            // twice.
            _client.OnStreamMessage += ClientOnStreamMessage;
            _client.OnClose += ClientOnClose;
            _client.OnError += ClientOnError;
            _client.OnReconnected += ClientOnReconnected;
            _client.OnReconnecting += ClientOnReconnecting;
            _client.OnTimeoutReconnecting += ClientOnTimeoutReconnecting;
            var res = await _client.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
            if (res.Success)
            {
                // Not awaited, so an exception from the login builder or from sending is not seen
                // here. Its sends check IsOpen rather than Status, so they go out even though
                // Status is set only on the next line.
                _ = ExecuteSubscriptionAsync();
                Status = Status == ConnectionStatus.Reconnecting ? ConnectionStatus.Reconnecting : ConnectionStatus.Connected;
            }
            else
            {
                _client.OnStreamMessage -= ClientOnStreamMessage;
                _client.OnClose -= ClientOnClose;
                _client.OnError -= ClientOnError;
                _client.OnReconnected -= ClientOnReconnected;
                _client.OnReconnecting -= ClientOnReconnecting;
                _client.OnTimeoutReconnecting -= ClientOnTimeoutReconnecting;

                Status = Status == ConnectionStatus.Reconnecting ? ConnectionStatus.Reconnecting : ConnectionStatus.Disconnected;
            }

            // res reaches the bool return type through its own implicit conversion.
            return res;
        }
        catch (Exception e)
        {
            if (_client != null)
            {
                _client.OnStreamMessage -= ClientOnStreamMessage;
                _client.OnClose -= ClientOnClose;
                _client.OnError -= ClientOnError;
                _client.OnReconnected -= ClientOnReconnected;
                _client.OnReconnecting -= ClientOnReconnecting;
                _client.OnTimeoutReconnecting -= ClientOnTimeoutReconnecting;
            }

            Status = Status == ConnectionStatus.Reconnecting ? ConnectionStatus.Reconnecting : ConnectionStatus.Disconnected;
            LogManager.Logging(AppNotification.SocketConnectionFailed, new object[] { Id, -1 }, e);
            return false;
        }
    }

    /// <summary>
    /// Attaches get login request function and get periodic request for subscription<br/>
    /// These delegates will be called from <see cref="ConnectAsync"/> to restore subscription after reconnect 
    /// </summary>
    /// <param name="getLoginRequest"> Login subscription request </param>
    /// <param name="periodicSubscription"> Periodic subscription request </param>
    public void AttachSubscriptionArgs(Func<Task<string>>? getLoginRequest, PeriodicSocketSubscriptionArgs? periodicSubscription)
    {
        // With a login request set, ExecuteSubscriptionAsync sends only the login and skips the
        // stored subscriptions; those go out only when SendSubscriptionRequests is called. Passing
        // null clears either value.
        _getLoginRequest = getLoginRequest;
        _periodicSubscription = periodicSubscription;
    }

    /// <summary>
    /// async void, so callers cannot await the close. Every exception is therefore caught and
    /// logged here. Nothing happens, including no OnClose, when the client is not open.
    /// </summary>
    public async void Disconnect(ConnectionIssueReason? reason)
    {
        try
        {
            var wsStreamClient = _client;
            if (wsStreamClient is { IsOpen: true })
            {
                LastConnectionIssue = reason;
                Status = Status == ConnectionStatus.Reconnecting ? ConnectionStatus.Reconnecting : ConnectionStatus.Disconnecting;
                await wsStreamClient.CloseAsync().ConfigureAwait(false);
                Status = Status == ConnectionStatus.Reconnecting ? ConnectionStatus.Reconnecting : ConnectionStatus.Disconnected;
                // OnClose is raised only after CloseAsync completes without throwing.
                _onClose?.Invoke();
            }
        }
        catch (Exception e)
        {
            LogManager.Logging(AppNotification.UnknownConnectionException, e);
        }
    }

    public async Task ReconnectAsync(ConnectionIssueReason? reason, string newUrl)
    {
        var wsStreamClient = _client;
        // The pattern binds as Status is (Connected or Reconnecting). A socket that is connecting,
        // disconnected or disposed ignores the call.
        if (wsStreamClient != null && Status is ConnectionStatus.Connected or ConnectionStatus.Reconnecting)
        {
            LastConnectionIssue = reason;
            Status = ConnectionStatus.Reconnecting;
            // The stream reconnects to this URI, and Url is updated to match it.
            wsStreamClient.ReconnectionUri = new Uri(newUrl);
            Url = newUrl;
            await wsStreamClient.ReconnectAsync().ConfigureAwait(false);
        }
    }

    public async Task Send(string payload)
    {
        // A payload is dropped without error when the socket is not open; nothing is queued.
        if (IsOpen && _client != null)
        {
            if (_isThrottleWrites)
            {
                await SendThrottledAsync(payload).ConfigureAwait(false);
            }
            else
            {
                _client.Send(payload, 0);
            }
        }
    }

    public async Task Send(ISocketRequest request)
    {
        if (IsOpen && _client != null)
        {
            if (_isThrottleWrites)
            {
                await SendThrottledAsync(request).ConfigureAwait(false);
            }
            else
            {
                // When Authenticate is set, its result is the text actually sent in place of
                // RequestStr.
                var authText = request.Authenticate == null ? request.RequestStr : request.Authenticate(request);
                _client.Send(authText, 0);
            }
        }
    }

    public void StartPeriodicTask(TimeSpan interval, string periodicRequest)
    {
        var cts = new CancellationTokenSource();
        // Swapping in the new source and cancelling the old one leaves at most one loop sending.
        // The superseded loop sees either the cancellation or that _cts no longer matches its own
        // source.
        Interlocked.Exchange(ref _cts, cts)?.Cancel();
        // StartNew with an async lambda returns a Task<Task>, so the LongRunning thread is held
        // only until the loop's first await.
        Task.Factory.StartNew(() => StartPeriodicTaskAsync(interval, periodicRequest, cts), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public void SendSubscriptionRequests()
    {
        // Each Send runs synchronously under the lock only until its first await. The rest,
        // including throttle delays, continues after the lock is released.
        using var lockScope = _locker.EnterScope();
        foreach (var subscription in _subscriptions)
        {
            // Subscribe calls GetHashCode on the request, so null is never stored; this check only
            // satisfies the nullable value type.
            if (subscription.Value != null)
            {
                _ = Send(subscription.Value);
            }
        }
    }

    public void Subscribe(ISocketRequest subscriptionRequest)
    {
        using (_locker.EnterScope())
        {
            // Dictionary.Add throws ArgumentException for an existing key. Subscribing the same
            // request twice, or two requests with equal hash codes, therefore throws.
            _subscriptions.Add(subscriptionRequest.GetHashCode(), subscriptionRequest);
        }

        // For create new subscription directly for exist connection.
        if (Status == ConnectionStatus.Connected)
        {
            // When not Connected, the request only waits in the registry until the next
            // ExecuteSubscriptionAsync.
            _ = Send(subscriptionRequest);
        }
    }

    public void Unsubscribe(ISocketRequest unsubscriptionRequest)
    {
        using (_locker.EnterScope())
        {
            // The entry is removed only if this request's hash code equals the one stored by
            // Subscribe. A missing key is a no-op.
            _subscriptions.Remove(unsubscriptionRequest.GetHashCode());
        }

        // For create un-subscription directly for exist connection.
        if (Status == ConnectionStatus.Connected)
        {
            _ = Send(unsubscriptionRequest);
        }
    }

    #endregion Public methods

    #region Internal methods

    internal async Task ExecuteSubscriptionAsync()
    {
        if (_getLoginRequest != null)
        {
            // An exception from the login builder propagates: it is lost in ConnectAsync's
            // discarded task and surfaces in ClientOnReconnected's await.
            var loginRequest = await _getLoginRequest().ConfigureAwait(false);
            _ = Send(loginRequest);
        }
        else
        {
            SendSubscriptionRequests();
        }

        // The Timeout field is read as seconds.
        if (_periodicSubscription.HasValue)
        {
            // Each call creates a new _cts and starts another periodic loop, and StartPeriodicTask
            // cancels the previous source.
            StartPeriodicTask(TimeSpan.FromSeconds(_periodicSubscription.Value.Timeout), _periodicSubscription.Value.Request);
        }
    }

    internal void ChangeUrl(string newUrl)
    {
        if (_client == null)
        {
            return;
        }

        // Changes only the stored settings and Url. It neither reconnects nor sets ReconnectionUri
        // the way ReconnectAsync does.
        _client.Settings.Uri = new Uri(newUrl);
        Url = newUrl;
    }

    internal ISocketRequest? GetSubscriptionParam(string requestStirng)
    {
        using var lockScope = _locker.EnterScope();
        // Returns the first request whose text contains the fragment, using ordinal comparison.
        // Dictionary enumeration order is unspecified, so when several match, which one is
        // returned is not defined.
        foreach (var subscription in _subscriptions.Values)
        {
            if (subscription.RequestStr.Contains(requestStirng, StringComparison.Ordinal))
            {
                return subscription;
            }
        }
        return null;
    }

    #endregion Internal methods

    #region Private methods

    private async Task SendThrottledAsync(string payload)
    {
        await SendWithDelayAsync(payload).ConfigureAwait(false);
    }

    private async Task SendThrottledAsync(ISocketRequest request)
    {
        // The authentication text is computed before waiting on the gate, so Authenticate runs
        // when the send is queued, not when it is written.
        await SendWithDelayAsync(request.Authenticate == null ? request.RequestStr : request.Authenticate(request)).ConfigureAwait(false);
    }

    private async Task SendWithDelayAsync(string payload)
    {
        // Local copies keep DisposeAsync or ClientOnClose from nulling the fields partway through
        // this method.
        SemaphoreSlim? gate = _sendThrottleLocker;
        WebSocketStream? client = _client;
        if (gate == null || client == null || client.IsClosed)
        {
            return;
        }

        // ObjectDisposedException and InvalidOperationException from a disposed gate or closed
        // client are swallowed, and the payload is dropped. Other exceptions reach the Send
        // caller.
        try
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Example: with a 200 ms delay and the last send 50 ms ago, elapsed is 50 and the
                // wait is 150 ms. Before the first send _lastSendAtMs is 0, so elapsed is huge and
                // there is no wait.
                var elapsed = TradingCore.GetFastUnixTimeMs() - _lastSendAtMs;
                if (elapsed < _sendDelayMs)
                {
                    await Task.Delay((int)(_sendDelayMs - elapsed)).ConfigureAwait(false);
                }

                client.Send(payload, 0);
                // The timestamp is taken after the send, so spacing is measured from the end of
                // the previous write.
                _lastSendAtMs = TradingCore.GetFastUnixTimeMs();
            }
            finally
            {
                // The semaphore may already have been disposed by DisposeAsync while this send
                // waited.
                try { gate.Release(); } catch (ObjectDisposedException) { }
            }
        }
        catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    private async Task ClientOnError(Exception arg)
    {
        // The URL is cut to 80 characters and masked before it is logged.
        var shorten = StringUtility.Shortener(Url, 80);
        try
        {
            // Stops the periodic loop and marks the connection Reconnecting without starting a
            // reconnect itself. Recovery then comes from the stream's own reconnect events.
            _cts?.Cancel();
            LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
            Status = ConnectionStatus.Reconnecting;
            LogManager.Logging(AppNotification.SocketException, new object[] { Id, HttpUtility.MaskSensitiveUri(shorten) }, arg);
        }
        catch (Exception e)
        {
            LogManager.Logging(AppNotification.SocketException, new object[] { Id, HttpUtility.MaskSensitiveUri(shorten) }, e);
        }

        await Task.CompletedTask;
    }

    private async Task ClientOnClose()
    {
        // Detaches, disposes and clears the client, leaving Status unchanged. After this
        // ConnectAsync returns false, so this instance cannot connect again.
        _cts?.Cancel();
        var wsStreamClient = _client;
        if (wsStreamClient != null)
        {
            wsStreamClient.OnStreamMessage -= ClientOnStreamMessage;
            wsStreamClient.OnClose -= ClientOnClose;
            wsStreamClient.OnError -= ClientOnError;
            wsStreamClient.OnReconnected -= ClientOnReconnected;
            wsStreamClient.OnReconnecting -= ClientOnReconnecting;
            wsStreamClient.OnTimeoutReconnecting -= ClientOnTimeoutReconnecting;
            wsStreamClient.Dispose();
        }
        _client = null;
        await Task.CompletedTask;
    }

    private async Task ClientOnReconnected()
    {
        // Connected is set first, so Subscribe sends new requests directly while the replay below
        // runs. The replay also restarts the periodic loop cancelled in ClientOnError.
        Status = ConnectionStatus.Connected;
        await ExecuteSubscriptionAsync().ConfigureAwait(false);
        _onReconnected?.Invoke(this);
    }

    private async Task ClientOnReconnecting()
    {
        Status = ConnectionStatus.Reconnecting;
        // With no handlers the null-coalescing falls back to a completed task.
        await (_onReconnecting?.Invoke() ?? Task.CompletedTask).ConfigureAwait(false);
    }

    private Task ClientOnStreamMessage(WebSocketMessageType arg1, ReadOnlyMemory<byte> arg2, long receivedAtMs)
    {
        // The message type is ignored, so text and binary frames are forwarded alike.
        _onMessageReceivedEventHandler?.Invoke(this, arg2.Span, receivedAtMs);
        return Task.CompletedTask;
    }

    private async Task ClientOnTimeoutReconnecting()
    {
        // Only user streams that are Connected or Reconnecting record Inactivity and switch to
        // Reconnecting. Every other case ignores the timeout.
        switch (Status)
        {
            case ConnectionStatus.Connected:
            case ConnectionStatus.Reconnecting:
                if (IsUserStream)
                {
                    LastConnectionIssue = ConnectionIssueReason.Inactivity;
                    Status = ConnectionStatus.Reconnecting;
                }
                break;
        }

        await Task.CompletedTask;
    }

    private async Task StartPeriodicTaskAsync(TimeSpan interval, string periodicRequest, CancellationTokenSource ownCts)
    {
        while (Status is not (ConnectionStatus.Disposed or ConnectionStatus.Disconnected or ConnectionStatus.Disconnecting))
        {
            try
            {
                var cts = _cts;
                // The ownership check makes a superseded loop exit even if it has not yet observed
                // its cancellation.
                if (cts == null || cts != ownCts || cts.IsCancellationRequested)
                {
                    break;
                }
                // The delay comes first, so the first periodic request goes out one interval after
                // the loop starts.
                await Task.Delay(interval, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Status is checked again because it may have changed during the delay.
            if (Status is ConnectionStatus.Disconnecting or ConnectionStatus.Disconnected or ConnectionStatus.Disposed)
            {
                break;
            }

            if (IsOpen)
            {
                // Not awaited, so a throttled send can still be pending on the next iteration.
                _ = Send(periodicRequest);
            }
        }

        // The loop owns the _cts it was started with and disposes only that source, clearing the
        // field only if it still holds it.
        Interlocked.CompareExchange(ref _cts, null, ownCts);
        ownCts.Dispose();
    }
    #endregion Private methods

    #region Delegate

    public delegate void OnMessageReceivedEventHandler(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long receivedAtMs);

    #endregion Delegate

    #region Fields

    /// <summary>
    /// Keyed by the request's GetHashCode and guarded by _locker.
    /// </summary>
    private readonly Dictionary<int, ISocketRequest?> _subscriptions;
    private readonly Lock _locker;
    private readonly SemaphoreSlim? _sendThrottleLocker;
    private readonly int _sendDelayMs;
    private readonly bool _isThrottleWrites;
    private WebSocketStream? _client;
    private ConnectionStatus _status;
    /// <summary>
    /// The source owned by the currently running periodic loop, or null when no loop is running.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Func<Task<string>>? _getLoginRequest;
    private PeriodicSocketSubscriptionArgs? _periodicSubscription;
    /// <summary>
    /// Milliseconds from TradingCore.GetFastUnixTimeMs, written only by throttled sends; it stays 0
    /// until the first one.
    /// </summary>
    private long _lastSendAtMs;
    /// <summary>
    /// Backing fields for the events above, changed only through their compare-exchange loops.
    /// </summary>
    private Action? _onClose;
    private OnMessageReceivedEventHandler? _onMessageReceivedEventHandler;
    private EventHandler<EventArgs>? _onStatusChanged;
    private Action<ExchangeWebSocket>? _onReconnected;

    private Func<Task>? _onReconnecting;
    #endregion Fields
}
