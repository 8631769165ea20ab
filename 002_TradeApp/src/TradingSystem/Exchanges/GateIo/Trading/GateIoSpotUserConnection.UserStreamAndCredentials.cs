/*
 * Loads a Gate.io spot account, opens its private user stream and checks its API credentials.
 * InitializeAsync clears the account for this symbol type, loads balances and then open and
 * trigger orders over REST, and hands them to BuildOrders. It repeats that pass while
 * `_restartInitializeRequested` is set. ConnectUserStreamAsync builds the private websocket, wires
 * its handlers and queues the ping and subscriptions before connecting. ValidateCredentialsAsync
 * runs IsValidAPIKeyByExchange, which syncs server time and then makes one signed balance request,
 * and turns the exchange's error labels into a CredentialValidationResult.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Utils;
using Braroro.Enums;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.TradingSystem.Exchanges.GateIo.MarketData;
using TradeApp.TradingSystem.Interfaces;
using WebSocketState = TradeApp.Core.Net.WebSocketState;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
	public async Task<bool> InitializeAsync(CancellationTokenSource? cancellationTokenSource)
	{
		// Stays true for the whole load, and the finally block resets it even when an exception
		// escapes.
		_isInitializing = true;
		try
		{
			try
			{
				do
				{
					// Cleared at the start of each pass, so the loop repeats only if a restart is
					// requested again during this pass.
					_restartInitializeRequested = false;
					// Every pass starts from an empty account, so a repeated pass rebuilds the
					// balances and orders from scratch.
					Owner.Account.ClearAccount(SymbolType);
					// A RestartInitializeException silently abandons the current pass, and the
					// while condition then decides whether another pass runs.
					try
					{
						// Balances are loaded before orders because BuildOrders needs both sets
						// together.
						GateIoSpotBalance[] spotBalances = await LoadOrThrowAsync<GateIoSpotBalance[]>(GetSpotBalancesWithoutCacheAsync, cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
						(List<GateIoSpotOrder>, List<GateIoSpotTriggerOrder>)? value = await LoadOrThrowAsync<(List<GateIoSpotOrder>, List<GateIoSpotTriggerOrder>)?>(GetSpotAllOpenOrdersWithoutCacheAsync, cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
						// If the order load yields null, BuildOrders is skipped for this pass and
						// the method can still return true.
						if (value.HasValue)
						{
							List<GateIoSpotOrder> orders = value.Value.Item1;
							List<GateIoSpotTriggerOrder> triggerOrders = value.Value.Item2;
							BuildOrders(spotBalances, orders, triggerOrders);
						}
					}
					catch (RestartInitializeException)
					{
					}
				}
				while (_restartInitializeRequested);
			}
			catch (InitializeException)
			{
				// Only an InitializeException turns into false; any other exception propagates to
				// the caller.
				return false;
			}
		}
		finally
		{
			_isInitializing = false;
		}
		return true;
	}

	public async Task<bool> ConnectUserStreamAsync(CancellationTokenSource cancellationTokenSource)
	{
		// Any state other than Disconnected, InProgress included, returns true without opening a
		// second socket.
		if (_privateSocketStatus != PrivateSocketStatus.Disconnected)
		{
			return true;
		}
		// The status is set before the first await, so an overlapping call sees InProgress and
		// returns early.
		_privateSocketStatus = PrivateSocketStatus.InProgress;
		string socketUrl = GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Spot);
		_currentSocket = new ExchangeWebSocket(_accountUpdateInterval, Exchange.Proxy, socketUrl);
		if (_currentSocket == null)
		{
			_privateSocketStatus = PrivateSocketStatus.Disconnected;
			return false;
		}
		_currentSocket.OnMessageReceived += ParseMessage;
		_currentSocket.OnReconnected += Socket_Opening;
		_currentSocket.OnStatusChanged += Socket_StateChanged;
		PeriodicSocketSubscriptionArgs args = Ping();
		List<ISocketRequest> list = GenerateSocketSubscribeOrderList();
		// The ping and the subscriptions are attached before ConnectAsync, so they are in place
		// when the socket opens.
		_currentSocket.AttachSubscriptionArgs(null, args);
		foreach (ISocketRequest item in list)
		{
			_currentSocket.Subscribe(item);
		}
		// A due time and period of -1 create the timer disabled. DoHeartbeat receives the current
		// socket as its state.
		_socketStatus = new WebSocketState(SubscribeChannels)
		{
			IsAuthenticated = true,
			ConfirmationTimer = new Timer(DoHeartbeat, _currentSocket, -1, -1)
		};
		bool connected = await _currentSocket.ConnectAsync(cancellationTokenSource).ConfigureAwait(continueOnCapturedContext: false);
		if (connected)
		{
			return connected;
		}
		// A failed connect is closed and logged, with null as the third log argument.
		await CloseAsync().ConfigureAwait(continueOnCapturedContext: false);
		LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, new object[3] { SymbolType, Owner.Type, null }, null);
		return false;
	}

	public async Task IsValidAPIKeyByExchange()
	{
		// The injected Handler is used when it is set; otherwise a client is built with the
		// exchange proxy, if there is one.
		HttpClient httpClient = ((Handler == null) ? HttpUtility.SetupSecurityProtocol(Exchange.Proxy?.ConvertToHTTPProxy()) : new HttpClient(Handler));
		// Round-tripping through ASCII replaces every non-ASCII character in the key with '?'.
		byte[] bytes = Encoding.ASCII.GetBytes(Owner.Settings.Credential.APIKey);
		string @string = Encoding.ASCII.GetString(bytes);
		using GateIoRestService restService = new GateIoRestService(httpClient, GateIoMarketDataProviderHelper.GetRestUrl(Exchange.ServerType), @string, new GateIoSignatureService(Owner.Settings.Credential.APISecret), Exchange.Proxy != null);
		// Server time is fetched first, so signed requests can use SyncDateTime, which pairs the
		// server time with the local UTC time.
		using (CancellationTokenSource timeTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(120.0)))
		{
			GateIoServerTime result = await restService.SendPublicAsync<GateIoServerTime>(GateIoConsts.GetServerTimeUri, HttpMethod.Get, timeTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
			SyncDateTime = new SyncDateTime(DateTimeUtility.ConvertNixDateTime(result.ServerTimeMs), DateTime.UtcNow);
		}
		int attempt = 0;
		do
		{
			try
			{
				using CancellationTokenSource accountsTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(120.0));
				// The balances in the response are discarded; only whether the signed call
				// succeeds matters.
				await restService.SendSignedAsync<GateIoSpotBalance[]>("/api/v4/spot/accounts", HttpMethod.Get, SyncDateTime, 45000, accountsTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
				// Setting 5 ends the loop after a success.
				attempt = 5;
			}
			catch (DefaultRestException ex)
			{
				attempt++;
				// Only REQUEST_EXPIRED is retried. For example, four expired replies raise attempt
				// to 1 through 4 and each retries, and a fifth raises it to 5 and rethrows.
				if (ex.ApiException == null || !string.Equals(ex.ApiException.Label, "REQUEST_EXPIRED", StringComparison.Ordinal) || attempt == 5)
				{
					throw;
				}
			}
		}
		while (attempt < 5);
	}

	public async Task<CredentialValidationResult> ValidateCredentialsAsync()
	{
		try
		{
			await IsValidAPIKeyByExchange().ConfigureAwait(continueOnCapturedContext: false);
			return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid);
		}
		catch (DefaultRestException ex)
		{
			if (ex.ApiException == null)
			{
				LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, ex);
				return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError);
			}
			if (ex.ApiException.Label != null)
			{
				// A FORBIDDEN label returns Valid, the same result as a successful request.
				if (ex.ApiException.Label.Equals("FORBIDDEN", StringComparison.OrdinalIgnoreCase))
				{
					return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid);
				}
				// INVALID_CREDENTIALS maps to APISecretInvalid. Each labelled case shows a toast,
				// logs the masked key and returns a specific status.
				if (ex.ApiException.Label.Equals("INVALID_CREDENTIALS", StringComparison.OrdinalIgnoreCase))
				{
					NotificationSettings notificationSettings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);
					Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, notificationSettings);
					LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey), null);
					return new CredentialValidationResult(ExchangeCredentialValidationStatus.APISecretInvalid, AppNotification.ExchangeAPIKeyInvalidFormat);
				}
				if (ex.ApiException.Label.Equals("INVALID_KEY", StringComparison.OrdinalIgnoreCase))
				{
					NotificationSettings notificationSettings2 = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);
					Notifier.Publish(AppNotification.ExchangeInvalidAPIKey, notificationSettings2);
					LogManager.Logging(AppNotification.ExchangeInvalidAPIKey, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey), null);
					return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid, AppNotification.ExchangeInvalidAPIKey);
				}
				// A locked account is reported with the APIKeyInvalid status but with its own
				// notification.
				if (ex.ApiException.Label.Equals("ACCOUNT_LOCKED", StringComparison.OrdinalIgnoreCase))
				{
					NotificationSettings notificationSettings3 = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);
					Notifier.Publish(AppNotification.ExchangeGateAccountLocked, notificationSettings3);
					LogManager.Logging(AppNotification.ExchangeGateAccountLocked, StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey), null);
					return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid, AppNotification.ExchangeGateAccountLocked);
				}
			}
			// A null or unrecognised label falls through to the unspecified error.
			LogManager.Logging(AppNotification.ExchangeUnspecifiedError, ex);
			return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError);
		}
		catch (HttpRequestException ex2)
		{
			// Network failures go to the shared connection handler, which also receives the proxy.
			return ISecureConnection.ProcessConnectionException(ex2, Exchange.Proxy);
		}
		catch (TaskCanceledException ex3)
		{
			// Cancellation includes the 120-second timeouts of both token sources.
			return ISecureConnection.ProcessConnectionException(ex3, Exchange.Proxy);
		}
		catch (Exception ex4)
		{
			// Any other exception is logged under the server-time notification, and its message is
			// returned with the result.
			LogManager.Logging(AppNotification.ExchangeServerTimeFailed, new object[3]
			{
				Owner.Type,
				SymbolType,
				Owner.Settings.Title
			}, ex4);
			return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.UnknownConnectionException, ex4.Message);
		}
	}
}
