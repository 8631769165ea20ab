/*
 * Runs a single-use client for one infrastructure server connection. ConnectAndAuthenticateAsync
 * creates a TCP connection from the factory, sends a login request and reads the result, all under
 * one timeout linked to the caller's token. Only a valid result starts the heartbeat and sets the
 * authenticated flag. InitializeAsync must come next, running the subclass hook once on that
 * connection. The wait, disconnect and dispose methods share the connection field and clear the
 * authenticated flag.
 */
using System.Runtime.ExceptionServices;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;
using TradeApp.TradingSystem.Prop.Transport;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients;
internal abstract class PropBraroroInfrastructureServerClientBase : IPropBraroroInfrastructureServerClient, IAsyncDisposable
{
    private static readonly TimeSpan defaultAuthenticationTimeout = TimeSpan.FromSeconds(30);
    private readonly IPropBraroroTcpConnectionFactory connectionFactory;
    private readonly TimeSpan authenticationTimeout;
    private IPropBraroroTcpConnection? connection;
    /// <summary>
    /// These flags are ints so Interlocked.Exchange can test and set them atomically; 1 means set,
    /// and none of them except isAuthenticated is ever reset.
    /// </summary>
    private int hasStarted;
    private int isAuthenticated;
    private int isInitialized;
    private int isDisposed;
    private readonly PropBraroroServerKind serverKind;

    /// <summary>
    /// A new TCP connection from the default factory, with the default 30 s authentication timeout.
    /// </summary>
    protected PropBraroroInfrastructureServerClientBase(PropBraroroServerKind serverKind)
        : this(serverKind, new PropBraroroTcpConnectionFactory(), defaultAuthenticationTimeout)
    {
    }

    /// <summary>
    /// A null factory throws, and so does a zero or negative timeout, such as TimeSpan.Zero.
    /// </summary>
    protected PropBraroroInfrastructureServerClientBase(PropBraroroServerKind serverKind, IPropBraroroTcpConnectionFactory connectionFactory, TimeSpan authenticationTimeout)
    { ArgumentNullException.ThrowIfNull(connectionFactory); if (authenticationTimeout <= TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(authenticationTimeout), authenticationTimeout, "Authentication timeout must be positive."); } this.serverKind = serverKind; this.connectionFactory = connectionFactory; this.authenticationTimeout = authenticationTimeout; }
    public PropBraroroServerKind ServerKind => serverKind;
    public bool IsAuthenticated => Volatile.Read(ref isAuthenticated) == 1;

    public async Task<PropBraroroServerLoginResult> ConnectAndAuthenticateAsync(PropBraroroServerEndpoint endpoint, string accessToken, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref isDisposed) == 1, this);
        // A second call throws even if the first one failed, because hasStarted stays 1.
        ArgumentNullException.ThrowIfNull(endpoint); ArgumentException.ThrowIfNullOrWhiteSpace(accessToken); if (Interlocked.Exchange(ref hasStarted, 1) == 1) { throw new InvalidOperationException("This Prop infrastructure server client has already been used."); }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels on either the caller's token or the timeout (30 s by default),
        // covering connect, send and receive together. The connection is stored before
        // ConnectAsync so DisconnectAsync and DisposeAsync can still reach it if connecting fails.
        linked.CancelAfter(authenticationTimeout); var token = linked.Token; var local = connectionFactory.Create(); connection = local;
        // Any failure, including cancellation by the timeout, disconnects the connection before
        // the exception is rethrown.
        try
        {
            await local.ConnectAsync(endpoint.Host, endpoint.Port, token).ConfigureAwait(false);
            await local.SendAsync(PropBraroroServerLoginProtocol.WriteRequest(accessToken), token).ConfigureAwait(false);
            var response = await local.ReceiveAsync(token).ConfigureAwait(false);
            var result = PropBraroroServerLoginProtocol.ReadResult(response);
            // An invalid result is returned rather than thrown, and isAuthenticated stays 0.
            if (!result.IsValid) { await local.DisconnectAsync().ConfigureAwait(false); return result; }
            local.StartHeartbeat(); Volatile.Write(ref isAuthenticated, 1); return result;
        }
        catch (Exception) { await local.DisconnectAsync().ConfigureAwait(false); throw; }
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref isDisposed) == 1, this);
        var local = connection; if (!IsAuthenticated || local == null) { throw new InvalidOperationException("The Prop infrastructure server must be authenticated before initialization."); }
        // The flag is set before the hook runs, so a failed initialization cannot be retried.
        if (Interlocked.Exchange(ref isInitialized, 1) == 1) { throw new InvalidOperationException("This Prop infrastructure server client has already been initialized."); }
        try
        {
            await InitializeAuthenticatedConnectionAsync(local, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The flag is cleared before disconnecting; Capture(...).Throw() rethrows while
            // keeping the original stack trace.
            Volatile.Write(ref isAuthenticated, 0);
            await local.DisconnectAsync().ConfigureAwait(false);
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    public virtual async Task<Exception?> WaitForDisconnectAsync(CancellationToken cancellationToken)
    {
        // This throws if ConnectAndAuthenticateAsync was never called. Cancelling the token only
        // stops the wait, not the connection.
        var local = connection ?? throw new InvalidOperationException("The Prop infrastructure server connection has not been started.");
        var exception = await local.Completion.WaitAsync(cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref isAuthenticated, 0);
        return exception;
    }

    public async Task DisconnectAsync()
    {
        Volatile.Write(ref isAuthenticated, 0);
        if (connection != null) { await connection.DisconnectAsync().ConfigureAwait(false); }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later calls return at once.
        if (Interlocked.Exchange(ref isDisposed, 1) == 1) { return; }
        await DisconnectAsync().ConfigureAwait(false);
        // The connection is disconnected before it is disposed, and subclass resources are
        // released last.
        if (connection != null) { await connection.DisposeAsync().ConfigureAwait(false); }
        await DisposeOwnedResourcesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// By default this hook does nothing, so initialization succeeds straight away.
    /// </summary>
    protected virtual Task InitializeAuthenticatedConnectionAsync(IPropBraroroTcpConnection connection, CancellationToken cancellationToken) => Task.CompletedTask;
    protected virtual ValueTask DisposeOwnedResourcesAsync() => ValueTask.CompletedTask;
}
