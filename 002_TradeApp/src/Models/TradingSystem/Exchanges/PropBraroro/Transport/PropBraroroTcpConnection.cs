/*
 * Runs a single-use framed TCP link whose messages are read and written through
 * PropBraroroFramedStream, answering and filtering heartbeat frames itself. ConnectAsync opens the
 * socket and starts a background receive loop that pushes each non-heartbeat frame into a channel
 * drained by ReceiveAsync; StartHeartbeat may then add a timer loop that sends pings. Every write,
 * whether from a caller, a ping reply or the timer, passes through one semaphore, so frames never
 * interleave. Errors, cancelled writes and disconnects all end in one shutdown path that runs
 * once, stops both loops, completes the channel and sets Completion to the error, or to null for a
 * local disconnect.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Threading.Channels;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Transport;

internal sealed class PropBraroroTcpConnection : IPropBraroroTcpConnection, TradeApp.TradingSystem.Prop.Transport.IPropBraroroTcpConnection, TradeApp.TradingSystem.Prop.Transport.IPropTcpConnection, IAsyncDisposable {
    /// <summary>
    /// A frame whose whole payload is this one byte is a ping; the receive loop answers it with the
    /// reply payload below and never hands either kind to ReceiveAsync.
    /// </summary>
    private static readonly byte[] HeartbeatPayload = [1];
    private static readonly byte[] HeartbeatResponsePayload = [2];
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly CancellationTokenSource shutdownCancellation = new();
    /// <summary>
    /// The receive loop is the only writer. Synchronous continuations are off so a reader's code
    /// never runs on the receive loop's own await.
    /// </summary>
    private readonly Channel<byte[]> inboundFrames = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions {
        SingleReader = true,
        SingleWriter = true,
        AllowSynchronousContinuations = false,
    });
    /// <summary>
    /// Awaiters of Completion run asynchronously, so their code cannot run inline inside
    /// FailForLocalShutdownAsync while it still holds the shutdown in progress.
    /// </summary>
    private readonly TaskCompletionSource<Exception?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TimeSpan pingInterval;
    private TcpClient? client;
    private NetworkStream? stream;
    private Task? inboundTask;
    private Task? heartbeatTask;
    /// <summary>
    /// These 0/1 flags are ints so Interlocked.Exchange can claim each one exactly once across
    /// threads.
    /// </summary>
    private int useState;
    private int connectedState;
    private int heartbeatState;
    private int terminalState;
    private int disposeState;

    internal PropBraroroTcpConnection(TimeSpan pingInterval) {
        if (pingInterval <= TimeSpan.Zero) {
            throw new ArgumentOutOfRangeException(
                nameof(pingInterval),
                pingInterval,
                "Ping interval must be positive.");
        }
        this.pingInterval = pingInterval;
    }
    public bool IsConnected => Volatile.Read(ref connectedState) == 1;
    public Task<Exception?> Completion => this.completion.Task;
    public async Task ConnectAsync(string host, int port, CancellationToken cancellationToken) {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref this.disposeState) == 1, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        if (port is <= 0 or > 65535) {
            throw new ArgumentOutOfRangeException(nameof(port), port, "TCP port must be between 1 and 65535.");
        }
        // Only the first call gets past here, even if it fails, because a failed connect also
        // leaves the object terminal.
        if (Interlocked.Exchange(ref this.useState, 1) == 1) {
            throw new InvalidOperationException("This Prop TCP connection has already been used.");
        }
        var connectingClient = new TcpClient();
        try {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                this.shutdownCancellation.Token);
            // The one-second limit, the caller's token and a concurrent DisconnectAsync all abort
            // the connect attempt.
            timeout.CancelAfter(ConnectTimeout);
            await connectingClient.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            this.client = connectingClient;
            this.stream = connectingClient.GetStream();
            // Marked connected before the receive loop starts, so an immediate failure inside the
            // loop can still clear it.
            Volatile.Write(ref this.connectedState, 1);
            // Not awaited; DisconnectAsync awaits it later.
            this.inboundTask = this.ReceiveLoopAsync(this.stream, this.shutdownCancellation.Token);
        } catch (Exception exception) {
            connectingClient.Dispose();
            await this.FailForLocalShutdownAsync(exception).ConfigureAwait(false);
            throw;
        }
    }
    public void StartHeartbeat() {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref this.disposeState) == 1, this);
        if (!this.IsConnected) {
            throw new InvalidOperationException("A Prop TCP connection must be established before heartbeat can start.");
        }
        if (Interlocked.Exchange(ref this.heartbeatState, 1) == 1) {
            throw new InvalidOperationException("Heartbeat has already been started for this Prop TCP connection.");
        }
        this.heartbeatTask = this.HeartbeatLoopAsync(this.shutdownCancellation.Token);
    }
    public async Task SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref this.disposeState) == 1, this);
        if (!this.IsConnected) {
            throw new InvalidOperationException("The Prop TCP connection is not active.");
        }
        try {
            await this.SendInternalAsync(payload, cancellationToken).ConfigureAwait(false);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        } catch (Exception exception) {
            await this.FailForLocalShutdownAsync(exception).ConfigureAwait(false);
            throw;
        }
    }
    public ValueTask<byte[]> ReceiveAsync(CancellationToken cancellationToken) {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref this.disposeState) == 1, this);
        // Checks useState rather than IsConnected, so after shutdown callers can still drain
        // buffered frames before ReadAsync fails with a ChannelClosedException.
        if (Volatile.Read(ref this.useState) == 0) {
            throw new InvalidOperationException("The Prop TCP connection has not been established.");
        }
        return this.inboundFrames.Reader.ReadAsync(cancellationToken);
    }
    public async Task DisconnectAsync() {
        await this.FailForLocalShutdownAsync(null).ConfigureAwait(false);
        // Both loops swallow the cancellation raised by shutdown, so this wait finishes instead of
        // throwing it.
        await Task.WhenAll(
            this.inboundTask ?? Task.CompletedTask,
            this.heartbeatTask ?? Task.CompletedTask).ConfigureAwait(false);
    }
    public async ValueTask DisposeAsync() {
        // Set first so any later public call throws ObjectDisposedException while teardown
        // proceeds.
        if (Interlocked.Exchange(ref this.disposeState, 1) == 1) {
            return;
        }
        await this.DisconnectAsync().ConfigureAwait(false);
        if (this.stream is not null) {
            await this.stream.DisposeAsync().ConfigureAwait(false);
        }
        this.client?.Dispose();
        this.shutdownCancellation.Dispose();
        this.sendLock.Dispose();
    }
    private async Task ReceiveLoopAsync(Stream activeStream, CancellationToken cancellationToken) {
        try {
            while (!cancellationToken.IsCancellationRequested) {
                var frame = await PropBraroroFramedStream.ReadAsync(activeStream, cancellationToken).ConfigureAwait(false);
                if (frame.SequenceEqual(HeartbeatPayload)) {
                    // The reply shares the send lock and may wait behind a caller's write.
                    await this.SendInternalAsync(HeartbeatResponsePayload, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                if (frame.SequenceEqual(HeartbeatResponsePayload)) {
                    continue;
                }
                await this.inboundFrames.Writer.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        } catch (Exception exception) {
            // A remote close or read error ends up here and becomes the Completion result.
            await this.FailForLocalShutdownAsync(exception).ConfigureAwait(false);
        }
    }
    private async Task HeartbeatLoopAsync(CancellationToken cancellationToken) {
        // The first ping goes out one full interval after StartHeartbeat, not immediately.
        using var timer = new PeriodicTimer(this.pingInterval);
        try {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) {
                await this.SendInternalAsync(HeartbeatPayload, cancellationToken).ConfigureAwait(false);
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        } catch (Exception exception) {
            await this.FailForLocalShutdownAsync(exception).ConfigureAwait(false);
        }
    }
    private async Task SendInternalAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) {
        NetworkStream currentStream = this.stream ?? throw new InvalidOperationException("The Prop TCP stream is not initialized.");
        // Taken outside the try so a wait cancelled before acquiring the lock never calls Release.
        await this.sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            await PropBraroroFramedStream.WriteAsync(currentStream, payload, cancellationToken).ConfigureAwait(false);
        } catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested) {
            // A write cut short may leave a partial frame on the wire, so the link cannot be reused.
            await this.FailForLocalShutdownAsync(exception).ConfigureAwait(false);
            throw;
        } finally {
            this.sendLock.Release();
        }
    }
    private async Task FailForLocalShutdownAsync(Exception? error) {
        // The first caller's error wins; later failures, including ones caused by this shutdown,
        // return here unrecorded.
        if (Interlocked.Exchange(ref this.terminalState, 1) == 1) {
            return;
        }
        Volatile.Write(ref this.connectedState, 0);
        // Cancelling before disposing the client means the loops already see a cancelled token
        // when their pending socket calls fail.
        await this.shutdownCancellation.CancelAsync().ConfigureAwait(false);
        this.client?.Dispose();
        // Frames already queued stay readable; the channel reports completion only after they are
        // drained.
        this.inboundFrames.Writer.TryComplete(error);
        this.completion.TrySetResult(error);
    }
}
