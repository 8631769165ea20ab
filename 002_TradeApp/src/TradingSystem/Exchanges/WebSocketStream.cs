using System;
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TradeApp.Core.Enums.Net;
using CallResult = TradeApp.Core.Net.CallResult;

namespace TradeApp.TradingSystem.Exchanges;

/// <summary>
/// A websocket client on <see cref="ClientWebSocket"/>: queued sends, a receive loop that hands on
/// whole messages, and reconnects by <see cref="WebSocketSettings.ReconnectPolicy"/> after an error,
/// a silence longer than <see cref="WebSocketSettings.Timeout"/> or <see cref="WebSocketSettings.MaxAliveInterval"/>.
/// </summary>
internal sealed class WebSocketStream : IDisposable
{
    /// <summary>
    /// Shared by all streams, so every stream gets a distinct Id.
    /// </summary>
    private static int _lastId;
    /// <summary>
    /// The queue belongs to the stream, not the socket, so queued messages survive a reconnect.
    /// Only the current session's send loop reads it.
    /// </summary>
    private readonly Channel<(string Payload, long QueuedAt, int TimeoutMs)> _sendQueue = Channel.CreateUnbounded<(string Payload, long QueuedAt, int TimeoutMs)>(new UnboundedChannelOptions { SingleReader = true });
    private readonly SemaphoreSlim _reconnectLock = new(1, 1);
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _sessionCts;
    /// <summary>
    /// Tick-count milliseconds, compared by the watch loop against Settings.Timeout.
    /// </summary>
    private long _lastReceivedAtMs;
    private volatile bool _closeRequested;
    private bool _disposed;

    public WebSocketStream(WebSocketSettings settings)
    {
        Settings = settings;
        Id = Interlocked.Increment(ref _lastId);
    }

    public event Func<WebSocketMessageType, ReadOnlyMemory<byte>, long, Task>? OnStreamMessage;
    public event Func<Task>? OnClose;
    public event Func<Exception, Task>? OnError;
    public event Func<Task>? OnReconnected;
    public event Func<Task>? OnReconnecting;
    public event Func<Task>? OnTimeoutReconnecting;

    public int Id { get; }
    public WebSocketSettings Settings { get; }

    /// <summary>
    /// Where reconnects go; null: <see cref="WebSocketSettings.Uri"/>.
    /// </summary>
    public Uri? ReconnectionUri { get; set; }

    public bool IsOpen => _socket?.State == WebSocketState.Open;
    public bool IsClosed => _socket is null || _socket.State is WebSocketState.CloseSent or WebSocketState.CloseReceived or WebSocketState.Closed or WebSocketState.Aborted;

    public async Task<CallResult> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Cleared so that a stream closed earlier can open and reconnect again.
        _closeRequested = false;
        try
        {
            await OpenAsync(Settings.Uri, cancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
            return new CallResult(null);
        }
        catch (Exception e)
        {
            return new CallResult(e);
        }
    }

    /// <summary>
    /// Queues a text message. A positive <paramref name="timeoutMs"/> drops it when it has waited longer.
    /// </summary>
    public void Send(string payload, int timeoutMs)
    {
        // The channel is unbounded, so TryWrite fails only after Dispose has completed it. The
        // message is then dropped silently.
        _sendQueue.Writer.TryWrite((payload, Environment.TickCount64, timeoutMs));
    }

    public async Task CloseAsync()
    {
        _closeRequested = true;
        var socket = _socket;
        // _closeRequested is set first, so the loops end quietly on this cancel instead of
        // reconnecting.
        _sessionCts?.Cancel();
        if (socket is { State: WebSocketState.Open or WebSocketState.CloseReceived })
        {
            try
            {
                // The close handshake gets 5 seconds, and on timeout or error the socket is
                // aborted.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                socket.Abort();
            }
        }

        await RaiseAsync(OnClose).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops the current connection and opens a new one to <see cref="ReconnectionUri"/> (or the settings' address).
    /// </summary>
    public Task ReconnectAsync() => ReconnectAsync(null);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _closeRequested = true;
        _sessionCts?.Cancel();
        _sendQueue.Writer.TryComplete();
        Interlocked.Exchange(ref _socket, null)?.Dispose();
    }

    private async Task OpenAsync(Uri uri, CancellationToken token)
    {
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = Settings.KeepAliveInterval;
        if (Settings.Proxy is { Host.Length: > 0 } proxy)
        {
            socket.Options.Proxy = proxy.ConvertToHTTPProxy();
        }

        foreach (var header in Settings.Headers)
        {
            socket.Options.SetRequestHeader(header.Key, header.Value);
        }

        try
        {
            // A failed connect disposes only the new socket, and the current session stays as it
            // was.
            await socket.ConnectAsync(uri, token).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        var session = new CancellationTokenSource();
        // The old session's loops are cancelled and its socket disposed only after the new socket
        // has connected.
        Interlocked.Exchange(ref _sessionCts, session)?.Cancel();
        Interlocked.Exchange(ref _socket, socket)?.Dispose();
        // Reset so that the time spent connecting is not counted as silence.
        _lastReceivedAtMs = Environment.TickCount64;
        _ = Task.Run(() => ReceiveLoopAsync(socket, session.Token), CancellationToken.None);
        _ = Task.Run(() => SendLoopAsync(socket, session.Token), CancellationToken.None);
        if (Settings.Timeout.HasValue || Settings.MaxAliveInterval.HasValue)
        {
            _ = Task.Run(() => WatchAsync(session.Token), CancellationToken.None);
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        var length = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A message larger than the buffer doubles it (16 KiB, 32 KiB, ...), keeping the
                // bytes received so far.
                if (length == buffer.Length)
                {
                    var larger = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                    buffer.AsSpan(0, length).CopyTo(larger);
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = larger;
                }

                var result = await socket.ReceiveAsync(buffer.AsMemory(length), token).ConfigureAwait(false);
                // Every frame counts as activity for the timeout, partial ones included.
                _lastReceivedAtMs = Environment.TickCount64;
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A server close is treated as an error, so the catch below reconnects.
                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, socket.CloseStatusDescription ?? "The server closed the connection.");
                }

                length += result.Count;
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var handler = OnStreamMessage;
                if (handler != null)
                {
                    // The handler gets wall-clock Unix milliseconds, while the timeouts use tick
                    // counts.
                    var receivedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    try
                    {
                        // The memory is valid only during this call, because the buffer is reused
                        // for the next message.
                        await handler(result.MessageType, buffer.AsMemory(0, length), receivedAtMs).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        await RaiseErrorAsync(e).ConfigureAwait(false);
                    }
                }

                length = 0;
            }
        }
        catch (Exception e) when (!token.IsCancellationRequested && !_closeRequested)
        {
            await RaiseErrorAsync(e).ConfigureAwait(false);
            // Passing the failed socket lets ReconnectAsync ignore it if another reconnect has
            // already replaced it.
            _ = ReconnectAsync(socket);
        }
        catch (Exception)
        {
            // The session ended on purpose.
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private async Task SendLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        try
        {
            while (await _sendQueue.Reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                while (!token.IsCancellationRequested && _sendQueue.Reader.TryRead(out var message))
                {
                    // Example: with a 500 ms timeout, a message queued at tick 1000 and read at
                    // 1600 is dropped.
                    if (message.TimeoutMs > 0 && Environment.TickCount64 - message.QueuedAt > message.TimeoutMs)
                    {
                        continue;
                    }

                    var bytes = Encoding.UTF8.GetBytes(message.Payload);
                    await socket.SendAsync(bytes, WebSocketMessageType.Text, true, token).ConfigureAwait(false);
                }
            }
        }
        catch (Exception e) when (!token.IsCancellationRequested && !_closeRequested)
        {
            // A send failure is only reported and starts no reconnect itself.
            await RaiseErrorAsync(e).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The session ended on purpose.
        }
    }

    private async Task WatchAsync(CancellationToken token)
    {
        var openedAt = Environment.TickCount64;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Checked once a second, so a limit can be overrun by about a second.
                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                var now = Environment.TickCount64;
                if (Settings.Timeout is { } timeout && now - _lastReceivedAtMs > (long)timeout.TotalMilliseconds)
                {
                    await RaiseAsync(OnTimeoutReconnecting).ConfigureAwait(false);
                    // This watcher ends here, and the new session starts its own.
                    _ = ReconnectAsync(_socket);
                    return;
                }

                if (Settings.MaxAliveInterval is { } maxAlive && now - openedAt > (long)maxAlive.TotalMilliseconds)
                {
                    _ = ReconnectAsync(_socket);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Reconnects until a connection opens or the stream is closed; <paramref name="failed"/> is the
    /// socket that failed (a reconnect already done for it is not repeated), null for a requested one.
    /// </summary>
    private async Task ReconnectAsync(ClientWebSocket? failed)
    {
        // With reconnects disabled, a failed socket closes the stream once and raises OnClose.
        if (_closeRequested || (failed != null && Settings.ReconnectPolicy == ReconnectPolicy.Disabled))
        {
            if (failed != null && !_closeRequested)
            {
                _closeRequested = true;
                await RaiseAsync(OnClose).ConfigureAwait(false);
            }

            return;
        }

        // Serialises reconnects, so the receive loop and the watcher cannot both reopen.
        await _reconnectLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Another reconnect has already replaced the failed socket.
            if (failed != null && !ReferenceEquals(failed, _socket))
            {
                return;
            }

            _sessionCts?.Cancel();
            _socket?.Abort();
            await RaiseAsync(OnReconnecting).ConfigureAwait(false);
            // A requested reconnect tries at once, while a failed one waits a second first.
            var delay = failed == null ? TimeSpan.Zero : TimeSpan.FromSeconds(1);
            while (!_closeRequested && !_disposed)
            {
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }

                try
                {
                    // Each attempt gets at most 30 seconds to connect.
                    using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    await OpenAsync(ReconnectionUri ?? Settings.Uri, connectCts.Token).ConfigureAwait(false);
                    break;
                }
                catch (Exception e)
                {
                    await RaiseErrorAsync(e).ConfigureAwait(false);
                    // Backoff doubles from at least 1 s up to ReconnectInterval. With 10 s the
                    // waits go 1, 2, 4, 8, 10, 10 s after a failure.
                    delay = Settings.ReconnectPolicy == ReconnectPolicy.ExponentialBackoff
                        ? TimeSpan.FromTicks(Math.Min(Math.Max(delay.Ticks * 2, TimeSpan.TicksPerSecond), Settings.ReconnectInterval.Ticks))
                        : Settings.ReconnectInterval;
                }
            }
        }
        finally
        {
            _reconnectLock.Release();
        }

        // OnReconnected is raised only if the loop ended with an open socket, not when close or
        // dispose stopped it.
        if (IsOpen)
        {
            await RaiseAsync(OnReconnected).ConfigureAwait(false);
        }
    }

    private async Task RaiseErrorAsync(Exception e)
    {
        try
        {
            await (OnError?.Invoke(e) ?? Task.CompletedTask).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failing handler must not end the connection loops.
        }
    }

    private static async Task RaiseAsync(Func<Task>? handler)
    {
        if (handler == null)
        {
            return;
        }

        try
        {
            await handler().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failing handler must not end the connection loops.
        }
    }
}
