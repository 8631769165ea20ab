/*
 * Manages the Binance spot user connection from connect to disposal. ConnectAsync builds a new
 * REST service with signing credentials, then reads the server time, checks permissions and
 * account status, and initializes the socket and the account. It attaches to the exchange
 * lifecycle only if every step succeeds. A failure or cancellation goes to a catch block that
 * closes resources, records the issue reason and moves Status to Disconnected. DisconnectAsync
 * runs the full detach only from an active state. DisposeAsync disconnects first, then cancels the
 * monitoring token source under its lock.
 */
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

/// <summary>
/// Spot user connection
/// </summary>
internal partial class BinanceSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
	#region IAsyncDisposable

	public async ValueTask DisposeAsync()
	{
		// A second DisposeAsync call returns here and does nothing.
		if (isDisposed) return;

		await DisconnectAsync().ConfigureAwait(false);

		// Cancelling, disposing and clearing happen together under monitoringLock. Setting the
		// field to null makes the null-conditional calls skip it on any later pass.
		using (monitoringLock.EnterScope())
		{
			monitoringCancellationTokenSource?.Cancel();
			monitoringCancellationTokenSource?.Dispose();
			monitoringCancellationTokenSource = null;
		}

		GC.SuppressFinalize(this);
		isDisposed = true;
	}

	#endregion

	#region IExchangeUserConnectionByType Members

	/// <summary>
	/// Connect
	/// </summary>
	/// <returns> True if connected </returns>
	public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
	{
		// A disposed instance returns false (the default for bool) and leaves Status unchanged.
		if (isDisposed) return default;

		// When spot connection is turned off for this exchange, Status becomes None and true is
		// returned. Callers therefore count a turned-off spot side as a success, not a failure.
		if (!TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot)
		{
			Status = ConnectionStatus.None;
			return true;
		}

		// don't even bother if the status is off
		try
		{
			bool result;
			Status = ConnectionStatus.Connecting;
			var token = cancellationTokenSource?.Token;
			ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, SymbolType, Owner.Settings.Title, Owner.Type);

			// Any earlier REST service is disposed before new signature and REST services are
			// built from the current credentials. The last argument is true when a proxy or a
			// handler is set.
			_binanceRestService?.Dispose(); // на всякий случай
			_binanceSignatureService = new BinanceSignatureService(Owner.Settings.Credential.APISecret);
			var httpClient = HttpUtility.Create(Handler, Exchange.Proxy);
			_binanceRestService = new BinanceRestService(httpClient, Owner.Settings.Credential.APIKey, SymbolType.Spot,
				(TradeApp.TradingSystem.Interfaces.ISignatureService)_binanceSignatureService,
				Exchange.Proxy != null || Handler != null);

			// NOTE: handler для тестирования не стал бы создаваться, можно отдалить от основной функции
			if (Handler != null) return true;
			// An empty server time makes result false. From here on, each step's outcome is ANDed
			// into result, so one failed step keeps it false even if later steps succeed.
			var time = await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);

			result = !time.IsEmpty();
			BaseRootUserConnection.ThrowIfCancellationRequested(token, result);

			#region Permissions check
			// Permissions are loaded only while they are still Unknown. Values already on the
			// account are reused.
			if (Owner.Account.Permissions == TradingPermissionType.Unknown)
			{
				var acc = Owner.Account;
				var permission = await LoadAccountPermissionsAsync(cancellationTokenSource).ConfigureAwait(false);
				acc.Permissions = permission;
			}

			// If loading still gives Unknown, the connect counts as failed.
			result &= (Owner.Account.Permissions != TradingPermissionType.Unknown);
			BaseRootUserConnection.ThrowIfCancellationRequested(token, result);

			// don't even bother if the user doesn't have permission to trade
			if (result && !Owner.Account.Permissions.HasPermission(SymbolType))
			{
				// Missing permission does not fail the connect. It only clears AccountCanTrade and
				// logs the reason.
				AccountCanTrade = false;
				ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountCantTrade, SymbolType,
					Owner.Type, Owner.Settings.Title);
			}

			result &= await CheckAccountStatusAsync(cancellationTokenSource).ConfigureAwait(false);
			BaseRootUserConnection.ThrowIfCancellationRequested(token, result);

			// This case means permission is present but AccountCanTrade is false. The user gets a
			// toast, Status becomes Disabled and true is returned, so socket and account
			// initialization are skipped.
			if (!AccountCanTrade && Owner.Account.Permissions.HasPermission(SymbolType))
			{
				ProgramCore.Notifier.PublishToast(AppNotification.InvalidAccountStatus, Owner.Settings.Title);
				ProgramCore.LogManager.Logging(AppNotification.InvalidAccountStatus, SymbolType, Owner.Type, Owner.Settings.Title);
				Status = ConnectionStatus.Disabled;
				return true;
			}
			#endregion

			// The socket is set up before the account is initialized.
			result &= await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);
			BaseRootUserConnection.ThrowIfCancellationRequested(token, result);

			result &= await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
			BaseRootUserConnection.ThrowIfCancellationRequested(token, result);

			if (result) // если все предыдущие операции выполнилить успешно, то клиент подключен
			{
				// Attaching happens only after every step succeeded. DisconnectAsync undoes it
				// with Detach.
				Exchange.Lifecycle.Attach(this);

				OnConnected();
			}
			else
			{
				// A false result without cancellation becomes a ConnectionLostException. The
				// lost-connection catch below then does the cleanup and logging.
				throw new ConnectionLostException();
			}
			return result;

		}
		catch (OperationCanceledException)
		{
			// Each catch block closes resources, sets the reason and then steps Status through
			// Disconnecting to Disconnected, so observers see both changes. Cancellation is
			// recorded as a user action and is not logged.
			await CloseAndDisposeAsync().ConfigureAwait(false);
			LastConnectionIssue = ConnectionIssueReason.User;

			Status = ConnectionStatus.Disconnecting;

			Status = ConnectionStatus.Disconnected;

			return false;
		}
		catch (ConnectionLostException)
		{
			await CloseAndDisposeAsync().ConfigureAwait(false);
			LastConnectionIssue = ConnectionIssueReason.ConnectionLost;

			Status = ConnectionStatus.Disconnecting;

			Status = ConnectionStatus.Disconnected;

			ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, Owner.Type, SymbolType, Owner.Settings.Title);

			return false;
		}
		catch (Exception exception)
		{
			// Any other exception is recorded as AppIssue and logged together with the exception.
			await CloseAndDisposeAsync().ConfigureAwait(false);
			LastConnectionIssue = ConnectionIssueReason.AppIssue;

			Status = ConnectionStatus.Disconnecting;

			Status = ConnectionStatus.Disconnected;

			ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, exception, Owner.Type, SymbolType, Owner.Settings.Title);

			return false;
		}
	}

	/// <summary>
	/// Инициализация аккаунта: перепроверка прав, запрос баланса
	/// </summary>
	/// <returns>Successful</returns>
	public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
	{
		var result = await InitializeAsync(cancellationTokenSource).ConfigureAwait(false);

		// If InitializeAsync fails, this returns before the bus message is sent and before
		// AccountCanTrade or _needUpdate change.
		if (!result.Result) return false;

		// The account is sent to the trading system over the bus with a new GUID before its data
		// is restored.
		ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());

		Owner.Account.RestoreAccountData(Owner, SymbolType);

		var hasPermission = Owner.Account.Permissions.HasPermission(SymbolType);
		// Example: CanTrade false with permission true gives AccountCanTrade false plus a balance
		// toast. CanTrade false with permission false gives no toast.
		AccountCanTrade = result.CanTrade && hasPermission;
		if (!result.CanTrade && hasPermission)
		{
			ProgramCore.Notifier.PublishToast(AppNotification.UserConnectionByTypeAccountDisabledByBalanceSpot, Owner.Settings.Title);
			ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountDisabledByBalanceSpot, SymbolType, Owner.Type,
				Owner.Settings.Title);
		}

		_needUpdate = false;
		if (AccountCanTrade)
		{
			ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);
		}

		return true;
	}

	/// <summary>
	/// Disconnect
	/// </summary>
	public async Task DisconnectAsync()
	{
		if (isDisposed) return;

		// Only the Connected and Reconnecting states get the full sequence of detach, close, REST
		// disposal and logging.
		if (Status == ConnectionStatus.Connected ||
			Status == ConnectionStatus.Reconnecting)
		{
			LastConnectionIssue = ConnectionIssueReason.User;

			Status = ConnectionStatus.Disconnecting;

			ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, SymbolType, Owner.Settings.Title, Owner.Type);

			Exchange.Lifecycle.Detach(this);

			await CloseAndDisposeAsync().ConfigureAwait(false);

			_binanceRestService?.Dispose();

			Status = ConnectionStatus.Disconnected;

			ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, SymbolType, Owner.Settings.Title, Owner.Type);
			return;
		}

		// Disabled, which ConnectAsync sets after a failed account status check, becomes
		// Disconnected. Every other state just closes resources.
		if (Status == ConnectionStatus.Disabled)
		{
			Status = ConnectionStatus.Disconnected;
		}

		await CloseAndDisposeAsync().ConfigureAwait(false);
	}

	#endregion

	#region Subscribes

	/// <summary>
	/// Получить информацию о сервере и вычислить скорость(задержку) соединения
	/// </summary>
	public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
	{
		// With no REST service, or a disposed one, the stored SyncDateTime is returned unchanged.
		if (_binanceRestService?.IsDisposed ?? true) return SyncDateTime;

		try
		{
			var request = "/api/v3/time";
			var method = HttpMethod.Get;

			// The inner source is linked to the caller's token when one is given, otherwise it
			// stands alone. Either caller cancellation or the 120-second limit then stops the
			// request, and the using statement disposes the source afterwards.
			using var innerCancellationTokenSource = cancellationTokenSource == null
				? new CancellationTokenSource()
				: CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

			innerCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

			var serverTime = await _binanceRestService.SendPublicAsync<BinanceServerTime>(request, method, innerCancellationTokenSource.Token).ConfigureAwait(false);

			// Stores the server's time together with the local UTC time at which the reply
			// arrived.
			SyncDateTime = new SyncDateTime(serverTime.ServerTime, DateTime.UtcNow, 15000);
		}
		catch (DefaultRestException ex)
		{
			// Both failure paths return default, not the stored SyncDateTime. ConnectAsync checks
			// that value with IsEmpty.
			ex.ProcessException(ExchangeType, SymbolType, this);
			return default;
		}
		catch (Exception e)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, e, Owner.Type, SymbolType, Owner.Settings.Title);
			return default;
		}

		return SyncDateTime;
	}

	#endregion
}
