/*
 * Restarts the MEXC spot user connection's account session and its private websocket.
 * ReInitializeConnection cancels any earlier reinitialization under _socketSyncRoot, then runs
 * ReInitializeAccountAsync through PollyPolicies.ReInitializeAccountPipeline with the new token.
 * Success sets Status to Connected. A cancellation during a reconnect drops Status to
 * Disconnected, and other exceptions are logged. ReconnectSocketAsync tears the socket down with
 * CloseSubscription before building a new one, then carries the reconnection count over.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using MessagePack;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading;

internal sealed partial class MexcSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender, IAuthorizable
{
	public async Task ReInitializeConnection()
	{
		CancellationToken reinitializeToken;
		// Swapping the token source inside the lock means a newer call cancels an older run still
		// in progress, so only the latest run keeps a live token.
		using (_socketSyncRoot.EnterScope())
		{
			_reconnectingCancellationTokenSource?.Cancel();
			_reconnectingCancellationTokenSource?.Dispose();
			_reconnectingCancellationTokenSource = new CancellationTokenSource();
			reinitializeToken = _reconnectingCancellationTokenSource.Token;
		}
		using CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(reinitializeToken);
		var cancellationToken = linkedTokenSource.Token;
		bool flag = false;
		try
		{
			flag = await PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(ReInitializeAccountAsync, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (OperationCanceledException)
		{
			flag = false;
			// Status is forced to Disconnected only when a reconnect was under way; a cancelled
			// run outside a reconnect leaves Status as it was.
			if (_isReconnecting)
			{
				_isReconnecting = false;
				Status = ConnectionStatus.Disconnected;
			}
		}
		catch (Exception ex)
		{
			LogManager.Logging(AppNotification.UnhandledException, ex);
			flag = false;
		}
		// Every failure path leaves Status alone, apart from the cancelled-reconnect case above.
		if (flag)
		{
			Status = ConnectionStatus.Connected;
		}
	}

	private async Task<bool> ReconnectSocketAsync(int reconnectionCount)
	{
		// The old socket is closed first so its handlers are detached before a new socket starts
		// delivering messages.
		await CloseSubscription().ConfigureAwait(continueOnCapturedContext: false);
		if (await InitializeSocketAsync(null).ConfigureAwait(continueOnCapturedContext: false) && _websocketState != null)
		{
			// The count is written after initialization, so it lands on the state object present
			// once InitializeSocketAsync returns.
			_websocketState.ReconnectionCount = reconnectionCount;
			return true;
		}
		return false;
	}

	public async Task CloseSubscription()
	{
		if (_exchangeWebSocket != null)
		{
			// Handlers are removed before disposal so events raised while the socket shuts down no
			// longer reach this connection.
			_exchangeWebSocket.OnMessageReceived -= OnMessageReceived;
			_exchangeWebSocket.OnStatusChanged -= OnWebSocketConnectionStatusChanged;
			_exchangeWebSocket.OnReconnected -= OnWebSocketDisconnected;
			await _exchangeWebSocket.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
			_exchangeWebSocket = null;
		}
		_websocketState?.ResetSocketState();
		_websocketState?.Dispose();
		_privateSocketStatus = PrivateSocketStatus.Disconnected;
	}

	private async ValueTask<bool> ReInitializeAccountAsync(CancellationToken cancellationToken)
	{
		// Throwing here lets an already cancelled token stop the attempt before account
		// initialization begins.
		cancellationToken.ThrowIfCancellationRequested();
		using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		return await InitializeAccountAsync(linkedSource).ConfigureAwait(continueOnCapturedContext: false);
	}
}
