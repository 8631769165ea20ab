/*
 * Keeps one framed TCP connection alive. ConnectAsync opens the socket and starts a background
 * read loop, then sends a login payload from the factory. It waits until the read loop reports the
 * login result, and starts a ping loop only if the login succeeded. Each incoming frame is a
 * 4-byte length followed by a payload: pings get a pong, login results complete the shared
 * completion source, and any other frame goes to the frame handler. DisconnectAsync cancels the
 * shared lifetime token, closes the socket, awaits both loops and releases any pending login wait.
 * Disconnected is raised when the read loop stops, or a ping send fails, without cancellation or
 * disposal.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro;

internal sealed class PropBraroroTcpChannel : IAsyncDisposable
{
    private readonly string m_host;
    private readonly int m_port;
    private readonly int m_maxFrameSize;
    private readonly byte m_loginResultMsgType;
    private readonly PropBraroroLoginPayloadFactory m_loginPayloadFactory;
    private readonly PropBraroroFrameHandler m_frameHandler;
    /// <summary>
    /// Single-permit semaphore passed to every send helper call; it is disposed only in
    /// DisposeAsync, after DisconnectAsync has awaited both loops.
    /// </summary>
    private readonly SemaphoreSlim m_sendSync = new(1, 1);

    private TcpClient m_client;
    private NetworkStream m_stream;
    private CancellationTokenSource m_lifetimeCts;
    private Task m_readTask;
    private Task m_pingTask;
    /// <summary>
    /// Completed by the read loop when a login-result frame arrives, or with false by
    /// DisconnectAsync, so ConnectAsync cannot wait forever on a dropped connection.
    /// </summary>
    private TaskCompletionSource<bool> m_loginResultTcs;
    private bool m_disposeRequested;

    public PropBraroroTcpChannel(string host, int port, int maxFrameSize, byte loginResultMsgType, PropBraroroLoginPayloadFactory loginPayloadFactory, PropBraroroFrameHandler frameHandler)
    {
        m_host = host;
        m_port = port;
        m_maxFrameSize = maxFrameSize;
        m_loginResultMsgType = loginResultMsgType;
        m_loginPayloadFactory = loginPayloadFactory;
        m_frameHandler = frameHandler;
    }

    public event EventHandler Disconnected;

    /// <summary>
    /// Becomes true as soon as the stream exists, which is before login finishes, and false again
    /// once ClearConnection runs.
    /// </summary>
    public bool IsConnected => m_stream != null;

    public async Task<bool> ConnectAsync(CancellationToken token)
    {
        m_client = new TcpClient { NoDelay = true };

        try
        {
            await m_client.ConnectAsync(m_host, m_port).ConfigureAwait(false);
        }
        catch
        {
            ClearConnection();
            throw;
        }

        // A connect that returns without a connected socket is reported as false instead of
        // throwing.
        if (m_client.Client?.Connected != true)
        {
            ClearConnection();
            return false;
        }

        m_stream = m_client.GetStream();
        m_lifetimeCts = new CancellationTokenSource();
        // Asynchronous continuations keep ConnectAsync from resuming inline on the read loop's
        // thread when the login result is set.
        m_loginResultTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The read loop must be running before the login is sent, because only the read loop
        // dispatches the login-result frame.
        m_readTask = Task.Run(() => ReadLoopAsync(m_lifetimeCts.Token), m_lifetimeCts.Token);
        try
        {
            var payload = await m_loginPayloadFactory(token).ConfigureAwait(false);
            await SendFrameAsync(payload, token).ConfigureAwait(false);
            // The caller's token can cancel this wait; the resulting exception goes through the
            // catch below, which disconnects and rethrows.
            var loginSucceeded = await m_loginResultTcs.Task.WaitAsync(token).ConfigureAwait(false);

            if (!loginSucceeded)
            {
                await DisconnectAsync().ConfigureAwait(false);
                return false;
            }

            m_pingTask = Task.Run(() => PingLoopAsync(m_lifetimeCts.Token), m_lifetimeCts.Token);
            return true;
        }
        catch (Exception)
        {
            await DisconnectAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        try
        {
            // Cancelling before the stream is closed lets the read loop's finally see
            // cancellation, so a local shutdown is not reported as Disconnected.
            m_lifetimeCts?.Cancel();
            m_stream?.Close();
            m_client?.Close();
            m_client?.Dispose();
        }
        catch
        {
        }

        // The fields are cleared before the loops are awaited, so IsConnected turns false and
        // later sends see no stream.
        ClearConnection();
        var readTask = m_readTask;
        var pingTask = m_pingTask;
        m_readTask = null;
        m_pingTask = null;
        if (readTask != null)
        {
            try
            {
                await readTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }
        if (pingTask != null)
        {
            try
            {
                await pingTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        try
        {
            m_lifetimeCts?.Dispose();
        }
        catch
        {
        }

        m_lifetimeCts = null;
        // Releases a ConnectAsync still waiting for a login result with false; the call has no
        // effect if the result is already set.
        m_loginResultTcs?.TrySetResult(false);
    }

    public Task SendFrameAsync(byte[] payload, CancellationToken token)
    {
        return PropBraroroFrameProtocol.SendFrameAsync(m_stream, m_sendSync, payload, token);
    }

    public Task<bool> TrySendFrameAsync(byte[] payload, CancellationToken token)
    {
        return PropBraroroFrameProtocol.TrySendFrameAsync(m_stream, m_sendSync, payload, token);
    }

    public async ValueTask DisposeAsync()
    {
        // A repeated dispose returns here; the flag also stops both loops from raising
        // Disconnected during shutdown.
        if (m_disposeRequested)
        {
            return;
        }

        m_disposeRequested = true;
        await DisconnectAsync().ConfigureAwait(false);
        m_sendSync.Dispose();
    }

    private void ClearConnection()
    {
        m_stream = null;
        m_client = null;
    }

    private async Task ReadLoopAsync(CancellationToken token)
    {
        // The stream is captured locally because DisconnectAsync nulls the field while this loop
        // may still be running.
        var stream = m_stream;
        if (stream == null)
        {
            return;
        }

        var lengthBytes = new byte[4];

        try
        {
            while (!token.IsCancellationRequested)
            {
                var lengthHeaderOk = await PropBraroroFrameProtocol.ReadExactAsync(stream, lengthBytes, 0, lengthBytes.Length, token).ConfigureAwait(false);
                if (!lengthHeaderOk)
                {
                    break;
                }

                var lengthPrefix = PropBraroroFrameProtocol.DecodeLength(lengthBytes);
                // With a maximum of 65536, a prefix of 0 or 70000 ends the loop rather than
                // skipping the frame, because the stream position can no longer be trusted.
                if (lengthPrefix <= 0 || lengthPrefix > m_maxFrameSize)
                {
                    break;
                }

                var payload = new byte[lengthPrefix];
                var payloadReadOk = await PropBraroroFrameProtocol.ReadExactAsync(stream, payload, 0, lengthPrefix, token).ConfigureAwait(false);
                if (!payloadReadOk)
                {
                    break;
                }

                await OnMessageReceivedAsync(payload, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // Reached after end of stream, a bad length or any exception; Disconnected fires only
            // if nobody asked to stop.
            if (!token.IsCancellationRequested && !m_disposeRequested)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private async Task OnMessageReceivedAsync(byte[] payload, CancellationToken token)
    {
        if (payload.Length == 0)
        {
            return;
        }

        // One-byte frames are matched against the first byte of the ping and pong constants; any
        // other single byte falls through to the checks below.
        if (payload.Length == 1)
        {
            if (payload[0] == PropBraroroConsts.PingMessage[0])
            {
                // The pong is sent fire-and-forget with no token, so the read loop never waits on
                // the write.
                _ = TrySendFrameAsync(PropBraroroConsts.PongMessage, CancellationToken.None);
                return;
            }

            if (payload[0] == PropBraroroConsts.PongMessage[0])
            {
                return;
            }
        }

        if (payload[0] == m_loginResultMsgType)
        {
            // The body after the type byte is a Boolean followed by a BinaryReader length-prefixed
            // UTF-8 string, which is read and discarded; a body that is too short throws and ends
            // the read loop.
            using var memoryStream = new MemoryStream(payload, 1, payload.Length - 1, false);
            using var reader = new BinaryReader(memoryStream, Encoding.UTF8, false);
            var loginSucceeded = reader.ReadBoolean();
            reader.ReadString();
            m_loginResultTcs?.TrySetResult(loginSucceeded);
            return;
        }

        if (m_frameHandler != null)
        {
            // The handler is awaited inline, so frames are handled in arrival order and a slow
            // handler holds up reading.
            await m_frameHandler(payload, token).ConfigureAwait(false);
        }
    }

    private async Task PingLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The delay comes first, so the first ping goes out one interval after a
                // successful login.
                await Task.Delay(PropBraroroConsts.PingInterval, token).ConfigureAwait(false);
                await SendFrameAsync(PropBraroroConsts.PingMessage, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // A failed ping send is treated as a lost connection unless shutdown is already under
            // way.
            if (!token.IsCancellationRequested && !m_disposeRequested)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
