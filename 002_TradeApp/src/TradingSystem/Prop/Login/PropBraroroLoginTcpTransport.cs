/*
 * Performs one login round trip over a fresh TCP connection per call: connect, send the request
 * bytes, start the heartbeat, wait for one reply, then dispose the connection. A linked token
 * source cancels the whole attempt when either the caller's token or the timeout fires. Failures
 * are held until disposal has finished and then rethrown.
 */
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;

namespace TradeApp.TradingSystem.Prop.Login;

internal sealed class PropBraroroLoginTcpTransport : IPropBraroroLoginTransport
{
	private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
	private readonly TimeSpan _timeout;

	internal PropBraroroLoginTcpTransport()
		: this(DefaultTimeout)
	{
	}

	internal PropBraroroLoginTcpTransport(TimeSpan timeout)
	{
		// Zero or negative spans are rejected, since CancelAfter would cancel the attempt at once
		// or throw.
		if (timeout <= TimeSpan.Zero)
		{
			throw new ArgumentOutOfRangeException(nameof(timeout), timeout, "Timeout must be positive.");
		}

		_timeout = timeout;
	}

	public async Task<byte[]> ExchangeAsync(
		PropBraroroLoginEndpoint endpoint,
		byte[] request,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(endpoint);
		ArgumentNullException.ThrowIfNull(request);

		using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		attemptCts.CancelAfter(_timeout);
		CancellationToken attemptToken = attemptCts.Token;
		byte[]? response = null;
		Exception? failure = null;
		var connection = new TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Transport.PropBraroroTcpConnection(TradeApp.TradingSystem.Exchanges.PropBraroro.PropBraroroConsts.PingInterval);
		try
		{
			await connection.ConnectAsync(endpoint.Host, endpoint.Port, attemptToken).ConfigureAwait(false);
			await connection.SendAsync(request, attemptToken).ConfigureAwait(false);
			// The heartbeat starts only after the request has been sent, and runs until the
			// connection is disposed.
			connection.StartHeartbeat();
			response = await connection.ReceiveAsync(attemptToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			failure = exception;
		}
		finally
		{
			await connection.DisposeAsync().ConfigureAwait(false);
		}

		if (failure is not null)
		{
			// Rethrows the original exception with its stack trace, including the cancellation
			// raised by a timeout.
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
		}

		return response!;
	}
}
