/*
 * Keeps the futures connection alive. One loop sends a message at a fixed interval until
 * cancelled, and logs any other error without stopping. A recovery routine retries with waits
 * while a reply flag set elsewhere shows that replies keep coming. On exit it clears the
 * looking-for-connection flag, and it resumes weak pinging only if the reply flag is set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Exchanges.Bitget;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading {
	internal sealed partial class BitgetFutureUserConnection {
		private async Task PingLoopAsync(CancellationToken token) {
			while (!token.IsCancellationRequested) {
				try {
					await Task.Delay(_pingInterval, token).ConfigureAwait(false);
					await SendPongAsync(token).ConfigureAwait(false);
				} catch (OperationCanceledException) {
					break;
				} catch (Exception ex) {
					ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
				}
			}
		}

		private async Task SendPingAsync(CancellationToken token) {
			try {
				// The reply flag is consumed atomically. A new round of up to 15 tries starts only
				// if a reply was flagged since the last check. The first try waits the standard
				// time and the rest wait the weak time.
				while (!token.IsCancellationRequested && Interlocked.Exchange(ref _havePongNotification, 0) == 1) {
					for (int i = 0; i < 15 && !token.IsCancellationRequested; i++) {
						await Task.Delay(
							(i == 0) ? WaitPongTimeStandard : WaitPongTimeWeak,
							token
						).ConfigureAwait(false);

						bool pongResult = await SendPongAsync(token).ConfigureAwait(false);

						if (pongResult || Volatile.Read(ref _havePongNotification) == 1) {
							break;
						}
					}
				}
			} catch (OperationCanceledException) when (token.IsCancellationRequested) {

			} catch (Exception ex) {
				ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
			} finally {
				Interlocked.Exchange(ref _lookingForConnection, 0);

				if (!token.IsCancellationRequested && Volatile.Read(ref _havePongNotification) == 1) {
					// Начинаем мягкий пинг
					WeakPing();
				}
			}
		}
	}
}
