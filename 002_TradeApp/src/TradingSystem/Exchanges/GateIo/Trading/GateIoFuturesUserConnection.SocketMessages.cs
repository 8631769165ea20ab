/*
 * Handles the Gate.io futures user websocket stream: SocketMessageReceived reads the channel and
 * event fields from raw bytes, records subscription confirmations, and routes each data channel to
 * a processor that maps the payload into the owner's account and broadcasts the account on the
 * bus. A trade that arrives before its order has filled is parked in _recentTrades and appended
 * right after the matching order update. Each accepted trade requests a background positions
 * fetch; two interlocked flags fold bursts of requests into a single refresh loop, which
 * ResetLeverageState cancels. Fetched positions then refresh the ADL risk level of opened
 * positions under _fetchedPositionsLock.
 */
namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Core.Enums;
using Core.Interfaces;
using Core.Net;
using Core.Utils;
using Models.Notification;
using Models.TradingSystem;
using Models.TradingSystem.Exchanges.GateIo.Enums;
using Models.TradingSystem.Exchanges.GateIo.REST;
using Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using Models.TradingSystem.Exchanges.GateIo.Socket;
using Models.TradingSystem.Exchanges.GateIo.Socket.Futures;
using Models.TradingSystem.Enums;
using Models.TradingSystem.Exchanges.GateIo.Mappers;
using SpanJson;
using SpanJson.Resolvers;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using global::Braroro.Enums;
using global::Braroro.Utils;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType
{
	/// <summary>
	/// ProcessPositions removes a symbol when its position message arrives and passes whether it
	/// was present as the subscribed flag to AddOrUpdateLeverage.
	/// </summary>
	private readonly HashSet<Symbol> _pendingLeverageSubscriptions = [];
	/// <summary>
	/// Guards creating, replacing and detaching _leverageRefreshCts between ScheduleFetchPositions
	/// and ResetLeverageState.
	/// </summary>
	private readonly Lock _leverageRefreshLock = new();
	/// <summary>
	/// Keeps the rebuild of _positions and the ADL comparison that reads it in one step.
	/// </summary>
	private readonly Lock _fetchedPositionsLock = new();
	private CancellationTokenSource? _leverageRefreshCts;
	/// <summary>
	/// 1 while a positions fetch has been requested but not yet taken by the refresh loop; raised
	/// by ScheduleFetchPositions and taken by exchange in RunLeverageRefreshAsync.
	/// </summary>
	private int _leverageRefreshPending;
	/// <summary>
	/// 1 while a RunLeverageRefreshAsync loop owns the refresh; claimed by compare-exchange from 0.
	/// </summary>
	private int _leverageRefreshRunning;
	/// <summary>
	/// UTC time of the last message on a user data channel; pongs and subscribe confirmations do
	/// not update it.
	/// </summary>
	private DateTime _lastUserDataTime;

	#region Socket Events
	private void SocketMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> bytes, long timestamp)
	{
		try
		{
			// The channel is matched on the raw UTF-8 bytes, so pongs and confirmations are
			// handled without JSON parsing.
			var channelSpan = BinaryPrimitivesUtility.ExtractKeyValueString(GateIoConsts.ChannelKey, bytes);
			if (channelSpan.SequenceEqual(GateIoConsts.ChannelFuturesPongValue))
			{
				return;
			}
			var eventSpan = BinaryPrimitivesUtility.ExtractKeyValueString(GateIoConsts.EventKey, bytes);
			// A subscribe event adds the channel name to this socket's confirmed set, then lets
			// the connection re-check whether every required channel is confirmed.
			if (eventSpan.SequenceEqual(GateIoConsts.EventSubscribeValue))
			{
				_webSocketStates[socket].ConfirmedChannels.Add(Encoding.UTF8.GetString(channelSpan)!);
				SetSubscribedIfAllRequiredChannelsConfirmed();
				return;
			}
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesUserTradesChannelNameBytes))
			{
				// The timestamp is written before deserializing, so a malformed payload on a data
				// channel still counts as activity.
				_lastUserDataTime = DateTime.UtcNow;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesUserTradeMessage[]>>(ref bytes);
				ProcessUserTrades(result.Result);
				return;
			}
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesOrdersChannelNameBytes))
			{
				_lastUserDataTime = DateTime.UtcNow;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesOrderMessage[]>>(ref bytes);
				ProcessOrders(result.Result);
				return;
			}
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesBalancesChannelNameBytes))
			{
				_lastUserDataTime = DateTime.UtcNow;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesBalancesMessage[]>>(ref bytes);
				ProcessAssets(result.Result);
				return;
			}
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesAutoOrdersChannelNameBytes))
			{
				_lastUserDataTime = DateTime.UtcNow;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialSocket>[]>>(ref bytes);
				ProcessAutoOrders(result.Result);
				return;
			}
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesPositionsChannelNameBytes))
			{
				_lastUserDataTime = DateTime.UtcNow;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesPositionMessage[]>>(ref bytes);
				ProcessPositions(result.Result);
				return;
			}
		}
		catch (Exception ex)
		{
			// A parse or processing failure is logged with the whole payload as text and that
			// message is dropped.
			ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(bytes), ex);
		}
	}
	/// <summary>
	/// Each order is appended before any trades parked under its exchange order ID, so the account
	/// sees the order before its fills; the account is sent on the bus once per order. A
	/// NotSupportedException skips only that message, not the rest of the batch.
	/// </summary>
	private void ProcessOrders(GateIoFuturesOrderMessage[] messages)
	{
		if (messages is null)
		{
			return;
		}
		foreach (var message in messages)
		{
			try
			{
				var mappedOrder = GateOrderMapper.ToOrder(message, Exchange);
				if (mappedOrder is null)
				{
					continue;
				}

				// Liquidation is checked first, so an order flagged as liquidated never also
				// raises the ADL toast; in both cases the order is still appended.
				if (message.IsLiquidation)
				{
					ProgramCore.LogManager.Logging(AppNotification.PositionLiquidated,
						[mappedOrder.Symbol.Name, Owner.Settings.Title]);
					var notificationSettings = new NotificationSettings(NotificationType.Both)
						.WithExchange(Owner.Type);
					ProgramCore.Notifier.Publish(AppNotification.PositionLiquidated, notificationSettings,
						mappedOrder.Symbol.Name);
				}
				else if (message.FinishedAs == GateIoOrderFinishType.auto_deleveraged)
				{
					var notificationSettings = new NotificationSettings(NotificationType.Toast)
						.WithExchange(Owner.Type);
					ProgramCore.Notifier.Publish(AppNotification.PositionIsADL, notificationSettings, mappedOrder.Symbol.Name);
					ProgramCore.LogManager.Logging(AppNotification.PositionIsADL, [mappedOrder.Symbol.Name, Owner.Settings.Title]);

				}
				Owner.Account.Append(mappedOrder);
				// TryRemove hands the parked trades to exactly one order update, so a later update
				// for the same order does not append them again.
				if (_recentTrades.TryRemove(mappedOrder.ExchangeOrderID, out var trades))
				{
					foreach (var trade in trades)
					{
						Owner.Account.Append(trade, mappedOrder.ExchangeOrderID, mappedOrder.ClientID);
					}
				}
				ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
			}
			catch (NotSupportedException)
			{
			}
		}
	}
#pragma warning disable CA1859
	/// <summary>
	/// Follows the same append-then-parked-trades path as ProcessOrders, for trigger orders from
	/// the auto orders channel.
	/// </summary>
	private void ProcessAutoOrders(GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialSocket>[] messages)
	{
		if (messages is null)
		{
			return;
		}
		foreach (var message in messages)
		{
			try
			{
				var mappedOrder = GateOrderMapper.ToOrder(message, Exchange);
				if (mappedOrder is null)
				{
					continue;
				}
				//Sometimes there is only the initial version of the order present in the websocket channel while the order has already been executed.
				//The initial version of such order has the order_type is TriggeredOrder and client ID is always zero
				//As a solution to such behavior, we set the client ID to the client ID the strategic order.
				if (mappedOrder.Type is OrderType.StopLoss)
				{
					// The strategic order is matched by exchange order ID among the owner's orders
					// for this symbol; with no match the mapped client ID is kept.
					var strategicOrder = TradingCore.TradingSystem.StrategicOrderHandler.GetStrategicOrders(Owner, mappedOrder.Symbol).Find(p => p.ExchangeOrderID == mappedOrder.ExchangeOrderID);
					if (strategicOrder is not null)
					{
						mappedOrder.ClientID = strategicOrder.ClientID;
					}
				}
#pragma warning restore CA1859
				Owner.Account.Append(mappedOrder);
				if (_recentTrades.TryRemove(mappedOrder.ExchangeOrderID, out var trades))
				{
					foreach (var trade in trades)
					{
						Owner.Account.Append(trade, mappedOrder.ExchangeOrderID, mappedOrder.ClientID);
					}
				}
				ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
			}
			catch (NotSupportedException)
			{
			}
		}
	}
	/// <summary>
	/// Balance messages carry a delta, not an absolute value: a Change of -2.5 on a balance of 100
	/// leaves both total and available at 97.5. Assets not already in the account are ignored, and
	/// the touched ones are appended in one call.
	/// </summary>
	private void ProcessAssets(GateIoFuturesBalancesMessage[] messages)
	{
		var changedAssets = new List<Asset>();
		foreach (var item in messages!)
		{
			var asset = Owner.Account.GetAsset(item.Asset, AssetType.Future);
			if (asset is not null)
			{
				asset.TotalBalance += (decimal)item.Change;
				asset.AvailableBalance += (decimal)item.Change;
				changedAssets.Add(asset);
			}
		}
		Owner.Account.Append(changedAssets);
	}

	private void ProcessUserTrades(GateIoFuturesUserTradeMessage[] messages)
	{
		if (messages is null)
		{
			return;
		}
		foreach (var message in messages)
		{
			try
			{
				var mappedTrade = GateTradeMapper.ToTrade(message, Exchange);
				if (mappedTrade is null)
				{
					continue;
				}

				// The order_id is always integer. And when the client connects to the gate.io's websocket channel,
				// it may receive an crossing order trade earlier than an order.
				// Account recalculates a position value after receiving every object, and if an order update doesn't have a corresponding trade it throws an exception,
				// so we need to save these trades to apply a crossing order trade only when the client places this order.
				var existingOrder = Owner.Account.GetOrder(message.OrderId.ToString(CultureInfo.InvariantCulture)) ??
                                    Owner.Account.GetOrders().Find(x => x.ClientID == message.Text);
				// A trade is parked when its order is known, not filled, has no executed quantity
				// and is not a market order, for example a limit order still at 0 executed whose
				// fill arrives first. Otherwise it is appended at once with the exchange order ID
				// and Text as client ID.
				if (existingOrder is not null && existingOrder.Status is not OrderStatus.Filled && existingOrder.ExecutedQuantity is 0 && existingOrder.Type is not OrderType.Market)
				{
					if (_recentTrades.TryGetValue(existingOrder.ExchangeOrderID, out var trades))
					{
						trades.Add(mappedTrade);

					}
					else
					{
						_recentTrades.TryAdd(existingOrder.ExchangeOrderID, [mappedTrade]);
					}
				}
				else
				{
					Owner.Account.Append(mappedTrade, message.OrderId.ToString(CultureInfo.InvariantCulture), message.Text);
					ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
				}
				// Every mapped trade, parked or appended, requests a positions refresh.
				ScheduleFetchPositions();
			}
			catch (NotSupportedException)
			{
			}
		}
	}
	private void ProcessPositions(GateIoFuturesPositionMessage[]? messages)
	{
		if (messages is null)
		{
			return;
		}
		foreach (var message in messages)
		{
			var symbol = Exchange.SymbolStorage[message.Contract, SymbolType.Future];
			if (symbol is not null)
			{
				UpdateAdlRiskLevelFromPosition(symbol, message);
				// A positive CurrentLeverage is used as is; otherwise CrossLeverage is rounded
				// half to even, so 12.5 becomes 12 and 13.5 becomes 14.
				var leverage = message.CurrentLeverage > 0 ? message.CurrentLeverage : (int)Math.Round(message.CrossLeverage, MidpointRounding.ToEven);
				var wasSubscribed = _pendingLeverageSubscriptions.Remove(symbol);
				Owner.Account.AddOrUpdateLeverage(symbol, null, message.MaxLeverage, leverage, wasSubscribed, LeverageSetupType.User);
			}
		}
	}
	/// <summary>
	/// A PositionChangedMessage is sent only when the mapped ADL level differs from the stored one;
	/// messages without AdlRanking, or for symbols with no account position, change nothing.
	/// </summary>
	private void UpdateAdlRiskLevelFromPosition(Symbol symbol, GateIoFuturesPositionMessage message)
	{
		if (!message.AdlRanking.HasValue)
		{
			return;
		}
		var position = Owner.Account.GetPosition(symbol);
		if (position is null)
		{
			return;
		}
		var adlRiskLevel = GateOrderMapper.ToAdlRiskLevel(message);
		if (position.AdlRiskLevel == adlRiskLevel)
		{
			return;
		}
		position.AdlRiskLevel = adlRiskLevel;
		ProgramCore.BusService.SendMessage(this, typeof(IPositionListener), new PositionChangedMessage(position), symbol.GetHashCode());
	}
	private void ScheduleFetchPositions()
	{
		if (_isStopping)
		{
			return;
		}

		// Pending is raised before claiming the running flag, so a loop that is already fetching
		// picks the request up on its next pass instead of losing it.
		Interlocked.Exchange(ref _leverageRefreshPending, 1);
		if (Interlocked.CompareExchange(ref _leverageRefreshRunning, 1, 0) != 0)
		{
			return;
		}

		CancellationToken token;
		using (_leverageRefreshLock.EnterScope())
		{
			// A new token source is created only when none exists or the previous one was
			// cancelled; otherwise the live source is reused.
			var cancellationSource = _leverageRefreshCts;
			if (cancellationSource is null || cancellationSource.IsCancellationRequested)
			{
				_leverageRefreshCts?.Dispose();
				_leverageRefreshCts = new CancellationTokenSource();
			}
			token = _leverageRefreshCts.Token;
		}
		_ = RunLeverageRefreshAsync(token);
	}
	/// <summary>
	/// The source is detached under the lock and cancelled outside it; a running loop sees the
	/// cancelled token and exits, and the next schedule creates a fresh source.
	/// </summary>
	private void ResetLeverageState()
	{
		CancellationTokenSource? cancellationSource;
		using (_leverageRefreshLock.EnterScope())
		{
			cancellationSource = _leverageRefreshCts;
			_leverageRefreshCts = null;
		}
		Interlocked.Exchange(ref _leverageRefreshPending, 0);
		cancellationSource?.Cancel();
		cancellationSource?.Dispose();
	}
	/// <summary>
	/// Taking pending by exchange means trades arriving during a fetch raise it again and cause one
	/// more pass, not one fetch per trade. A null response skips the ADL update for that pass.
	/// </summary>
	private async Task RunLeverageRefreshAsync(CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			if (Interlocked.Exchange(ref _leverageRefreshPending, 0) == 1)
			{
				using var source = CancellationTokenSource.CreateLinkedTokenSource(token);
				var response = await LoadPositionsAsync(source);
				if (response is not null)
				{
					UpdatePositionsLeverageFromFetchedMetadata(response, GetOpenedPositions());
				}
			}
			// Running is released before the pending check, so a schedule racing with the loop's
			// exit can start its own loop; the compare-exchange on running below then lets only
			// one of the two carry on.
			Interlocked.Exchange(ref _leverageRefreshRunning, 0);
			// The loop carries on only if the pending check reads 1, meaning another trade arrived
			// during the fetch.
			if (token.IsCancellationRequested ||
			    Interlocked.CompareExchange(ref _leverageRefreshPending, 1, 0) == 0)
			{
				return;
			}
			if (Interlocked.CompareExchange(ref _leverageRefreshRunning, 1, 0) != 0)
			{
				return;
			}
		}
	}
	private List<Position> GetOpenedPositions()
	{
		var positions = new List<Position>();
		foreach (var position in Owner.Account.GetPositions())
		{
			// Only futures positions that are not closed and have a non-zero quantity are compared
			// with fetched data.
			if (position.Symbol.Type is SymbolType.Future && !position.IsClosed && position.Quantity != 0)
			{
				positions.Add(position);
			}
		}
		return positions;
	}
	private void UpdatePositionsLeverageFromFetchedMetadata(List<GateIoFuturesPosition> positions, IReadOnlyCollection<Position> openedPositions)
	{
		List<Position>? updatedPositions = null;
		using (_fetchedPositionsLock.EnterScope())
		{
			StoreFetchedPositions(positions);
			foreach (var position in openedPositions)
			{
				if (_positions.TryGetValue(position.Symbol, out var fetchedPosition))
				{
					var adlRiskLevel = GateOrderMapper.ToAdlRiskLevel(fetchedPosition);
					if (position.AdlRiskLevel != adlRiskLevel)
					{
						position.AdlRiskLevel = adlRiskLevel;
						updatedPositions ??= [];
						updatedPositions.Add(position);
					}
				}
			}
		}
		// Listeners are notified after the lock is released, so their handlers never run while
		// _positions is held.
		if (updatedPositions is null)
		{
			return;
		}
		foreach (var position in updatedPositions)
		{
			ProgramCore.BusService.SendMessage(this, typeof(IPositionListener), new PositionChangedMessage(position), position.Symbol.GetHashCode());
		}
	}
	/// <summary>
	/// Callers hold _fetchedPositionsLock. The cache is cleared and rebuilt, so a symbol missing
	/// from the latest fetch loses its entry, and contracts unknown to SymbolStorage are dropped.
	/// </summary>
	private void StoreFetchedPositions(List<GateIoFuturesPosition> positions)
	{
		_positions.Clear();
		foreach (var fetchedPosition in positions)
		{
			var symbol = Exchange.SymbolStorage[fetchedPosition.Contract, SymbolType.Future];
			if (symbol is not null)
			{
				_positions[symbol] = fetchedPosition;
			}
		}
	}
	#endregion	
	private void WebSocket_ConnectionIssueOccurred(ExchangeWebSocket exchangeSocket)
	{
		LastConnectionIssue = exchangeSocket.LastConnectionIssue;
	}
	private void SetStates(object? sender, EventArgs e)
	{
		if (sender is not ExchangeWebSocket exchangeSocket)
		{
			return;
		}

		// A socket reaching Connected arms its confirmation timer to fire once after 20 seconds
		// and leaves the connection status alone.
		if (exchangeSocket.Status is ConnectionStatus.Connected)
		{
			_ = _webSocketStates[exchangeSocket].ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
			return;
		}

		// Other socket statuses are not copied while the connection itself is connecting or
		// disconnecting.
		if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting)
		{
			return;
		}

		Status = exchangeSocket.Status;
		_webSocketStates[exchangeSocket].ResetSocketState();
		LastConnectionIssue = exchangeSocket.LastConnectionIssue;
	}
	/// <summary>
	/// Requests that are not auth requests return an empty string. For auth requests the string
	/// "channel=…&amp;event=…&amp;time=…", built from the current Unix time in seconds, is signed;
	/// with no signature service the signature is empty.
	/// </summary>
	private string? SendAuthentication(ISocketRequest requestObject)
	{
		if (requestObject is not GateIoSocketAuthRequest authRequest)
		{
			return string.Empty;
		}

		authRequest.Timestamp = DateTimeUtility.ConvertToSeconds(DateTime.UtcNow).GetValueOrDefault();
		var signature = _signatureService?.Sign($"channel={authRequest.Channel}&event={authRequest.Event}&time={authRequest.Timestamp}") ?? string.Empty;

		authRequest.Auth = new GateIoSocketAuthInfo
		{
			Key = Owner.Settings.Credential.APIKey,
			Sign = signature,
			Method = "api_key",
		};
		return JsonSerializer.Generic.Utf16.Serialize(authRequest);
	}
}
