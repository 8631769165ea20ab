/*
 * Connects a prop trading account through one unified user connection that serves every symbol
 * type. ConnectAsync retries that connection and waits for the exchange's market data feed. It
 * then restores cached account data and posts a RestoreLoadedAccountMessage to Messages. Its token
 * source is published through ConnectionCancellationTokenSource, so cancelling it ends the attempt
 * with a disconnect.
 */
using System.Threading.Channels;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Order = TradeApp.Models.TradingSystem.Order;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.Trading;

internal sealed class PropBraroroUserConnection : BaseRootUserConnection
{
	public PropBraroroUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null) : base(settings, handler)
	{
	}

	public static PropBraroroUserConnection CreateEmpty()
	{
		PropUserConnectionSettings settings = PropUserConnectionSettings.CreateEmpty();
		PropBraroroUserConnection worker = new(settings, null);
		worker.Settings.AutoConnect = true;
		return worker;
	}

	public override async Task<bool> ConnectAsync()
	{
		// A call made while a connect is running returns true at once and starts no parallel
		// attempt.
		if (Status == global::Braroro.Enums.ExchangeStatus.InProgress)
		{
			return true;
		}
		Status = global::Braroro.Enums.ExchangeStatus.InProgress;
		IExchange exchange = TradingCore.ExchangeStorage[Type];
		CancellationTokenSource cts = new();
		// The source is cancelled and disposed in the finally block.
		ConnectionCancellationTokenSource = cts;
		var cancellationToken = cts.Token;
		try
		{
			LogExchangeConnectionStatus(global::Braroro.Enums.ConnectionStatus.Connecting);
			while (true)
			{
				int connectionAttempts;
				connectionAttempts = ConnectAttemptCount + 1;
				ConnectAttemptCount = connectionAttempts;
				var apiConnected = true;
				var userConnectionConnect = GetUserConnection(global::Braroro.Enums.SymbolType.Unified);
				if (userConnectionConnect != null)
				{
					// A connection that is already Connected counts as success without
					// reconnecting.
					var connected = await Task.Run(async () =>
					{
						var userConnection = GetUserConnection(global::Braroro.Enums.SymbolType.Unified);
						if (userConnection.Status == global::Braroro.Enums.ConnectionStatus.Connected)
						{
							return true;
						}
						return await userConnection.ConnectAsync(cts).ConfigureAwait(false);
					}, cancellationToken).ConfigureAwait(false);
					apiConnected = apiConnected && connected;
				}
				cancellationToken.ThrowIfCancellationRequested();
				// When the feed is Disconnected, this starts a connect and waits 2 s after a
				// failure. Otherwise it checks again every 500 ms.
				while (exchange.MarketDataProvider.Status != global::Braroro.Enums.ConnectionStatus.Connected)
				{
					cancellationToken.ThrowIfCancellationRequested();
					if (exchange.MarketDataProvider.Status == global::Braroro.Enums.ConnectionStatus.Disconnected)
					{
						try
						{
							var connected = await Task.Run(async () =>
							{
								try
								{
									// Exceptions are logged and become false, so the loop retries.
									// WaitAsync lets cancellation abandon the wait even though the
									// task runs uncancelled.
									return await exchange.ConnectMarketDataAsync(null!).ConfigureAwait(false);
								}
								catch (Exception ex)
								{
									ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, ex);
									return false;
								}
							}, CancellationToken.None).WaitAsync(cancellationToken).ConfigureAwait(false);
							if (!connected)
							{
								await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
							}
						}
						catch (OperationCanceledException)
						{
							throw;
						}
					}
					else
					{
						await Task.Delay(500, cancellationToken).ConfigureAwait(false);
					}
				}

				cancellationToken.ThrowIfCancellationRequested();

				// The 5 s pause follows every pass from the second on, even a successful one. For
				// example, attempt 1 fails, attempt 2 starts at once, connects, then waits 5 s
				// before breaking.
				if (ConnectAttemptCount > 1)
				{
					LogExchangeConnectionStatus(global::Braroro.Enums.ConnectionStatus.Connecting);
					await Task.Delay(5000, cts.Token).ConfigureAwait(false);
					cancellationToken.ThrowIfCancellationRequested();
				}

				if (apiConnected)
				{
					break;
				}
			}
			cancellationToken.ThrowIfCancellationRequested();
			// The cached deals and financial results come back once the instruments they name are
			// known, as a crypto connection's RestoreLoaded does; prop instruments are of several types.
			foreach (var symbolType in Enum.GetValues<global::Braroro.Enums.SymbolType>())
				Account.RestoreLoaded(this, symbolType);
			BusMessage startMessageHR = new(this, new RestoreLoadedAccountMessage(this));
			Messages.Writer.TryWrite(startMessageHR);
			LogExchangeConnectionStatus(global::Braroro.Enums.ConnectionStatus.Connected);
			return true;
		}
		catch (OperationCanceledException)
		{
			// When cancelled, the connection is torn down unless it is already Disconnected, and
			// false is returned.
			if (Status != global::Braroro.Enums.ExchangeStatus.Disconnected)
			{
				await DisconnectAsync().ConfigureAwait(false);
			}
			return false;
		}
		finally
		{
			// This runs on every exit, so the next ConnectAsync counts its attempts from one.
			ConnectAttemptCount = 0;
			cts.Cancel();
			cts.Dispose();
		}
	}

	public override string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo exceptionInfo)
	{
		// No minimum-notional message is produced for prop orders.
		return string.Empty;
	}

	public override IExchangeUserConnectionByType GetUserConnection(global::Braroro.Enums.SymbolType type)
	{
		// The type argument is ignored, and every symbol type maps to the single unified
		// connection.
		return Connections[global::Braroro.Enums.SymbolType.Unified];
	}

	public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
	{
		// This replaces the whole dictionary with one Unified entry, which is the entry
		// GetUserConnection returns.
		Connections = new Dictionary<global::Braroro.Enums.SymbolType, IExchangeUserConnectionByType>
		{
			[global::Braroro.Enums.SymbolType.Unified] = new PropBraroroUserConnectionByType(this, handler)
		};
	}

	internal override void InitAccount()
	{
		Account = new PropBraroroExchangeAccount(this);
	}
}
