/*
 * Sends one login request over a new TCP connection and waits for one reply. The wait is bounded
 * by both the caller's token and the configured timeout. The connection is disposed whether the
 * exchange succeeds or fails, and any failure is rethrown afterwards.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Transport;

namespace TradeApp.TradingSystem.Prop.Login
{
    internal sealed class PropLoginTcpTransport : IPropLoginTransport
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
        private readonly TimeSpan _timeout;

        internal PropLoginTcpTransport(TimeSpan timeout)
        {
            // A zero or negative timeout is rejected, since it could not bound the exchange.
            if (timeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout), timeout, "Timeout must be positive.");
            }

            _timeout = timeout;
        }

        public async Task<byte[]> ExchangeAsync(
            PropLoginEndpoint endpoint,
            byte[] request,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(endpoint);
            ArgumentNullException.ThrowIfNull(request);

            using CancellationTokenSource cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token cancels on whichever comes first; with a 30 second timeout, a
            // connect, send or receive still pending after 30 seconds is cancelled.
            cancellationSource.CancelAfter(_timeout);
            CancellationToken token = cancellationSource.Token;

            PropBraroroTcpConnection connection = new(Exchanges.PropBraroro.PropBraroroConsts.PingInterval);
            byte[]? response = null;
            Exception? caughtException = null;

            try
            {
                await connection.ConnectAsync(endpoint.Host, endpoint.Port, token).ConfigureAwait(false);
                await connection.SendAsync(request, token).ConfigureAwait(false);
                // The heartbeat starts only after the request is sent, so it runs during the wait
                // for the reply.
                connection.StartHeartbeat();
                response = await connection.ReceiveAsync(token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // The exception is held so that disposal runs on both paths before it is rethrown.
                caughtException = exception;
            }

            await connection.DisposeAsync().ConfigureAwait(false);

            if (caughtException is not null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
                ExceptionDispatchInfo.Capture(caughtException).Throw();
            }

            // Reached only when nothing was caught, so ReceiveAsync completed and set response.
            return response!;
        }
    }
}
