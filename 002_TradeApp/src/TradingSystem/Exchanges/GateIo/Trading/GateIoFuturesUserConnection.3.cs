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

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType
{
	#region Socket Events
	private void SocketMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> bytes, long timestamp)
	{
		try
		{
			var channelSpan = BinaryPrimitivesUtility.ExtractKeyValueString(GateIoConsts.ChannelKey, bytes);
			if (channelSpan.SequenceEqual(GateIoConsts.ChannelFuturesPongValue))
			{
				return;
			}
			var eventSpan = BinaryPrimitivesUtility.ExtractKeyValueString(GateIoConsts.EventKey, bytes);
			if (eventSpan.SequenceEqual(GateIoConsts.EventSubscribeValue))
			{
				// The channel is marked as confirmed only after the subscribe event arrives for
				// it.
				_webSocketStates[socket].ConfirmedChannels.Add(Encoding.UTF8.GetString(channelSpan)!);
				SetLastUpdateToUnknownPosition();
				return;
			}
			// Any user data message means the connection is alive, so the last update time is
			// refreshed before the payload is parsed.
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesUserTradesChannelNameBytes))
			{
				OealSgpJ6Dj = G0LlSWqh4ob;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesUserTradeMessage[]>>(ref bytes);
				ProcessUserTrades(result.Result);
				return;
			}
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesOrdersChannelNameBytes))
			{
				OealSgpJ6Dj = G0LlSWqh4ob;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesOrderMessage[]>>(ref bytes);
				ProcessOrders(result.Result);
				return;
			}
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesBalancesChannelNameBytes))
			{
				OealSgpJ6Dj = G0LlSWqh4ob;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesBalancesMessage[]>>(ref bytes);
				ProcessAssets(result.Result);
				return;
			}
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesAutoOrdersChannelNameBytes))
			{
				OealSgpJ6Dj = G0LlSWqh4ob;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialSocket>[]>>(ref bytes);
				ProcessAutoOrders(result.Result);
				return;
			}
			if (channelSpan.SequenceEqual(GateIoConsts.FuturesPositionsChannelNameBytes))
			{
				OealSgpJ6Dj = G0LlSWqh4ob;
				var result = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesPositionMessage[]>>(ref bytes);
				ProcessPositions(result.Result);
				return;
			}
		}
		catch (Exception ex)
		{
			// Any parse or processing failure is logged with the raw text and the message is
			// dropped; the socket keeps running.
			ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(bytes), ex);
		}
	}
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

				// Liquidation is checked before auto-deleveraging, so an order flagged as both
				// only raises the liquidation alert; in either case the order is still appended
				// below.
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
				// Trades that arrived before this order are removed and applied now, after the
				// order itself, with the exchange order ID and client ID of the mapped order.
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
					var strategicOrder = TradingCore.TradingSystem.StrategicOrderHandler.GetStrategicOrders(Owner, mappedOrder.Symbol).Find(p => p.ClientID == mappedOrder.ClientID);
					if (strategicOrder is not null)
					{
						mappedOrder.ClientID = strategicOrder.ClientID;
					}
				}
#pragma warning restore CA1859
				Owner.Account.Append(mappedOrder);
				// Same draining of early trades as in ProcessOrders, but it runs after the client
				// ID has possibly been taken from the strategic order.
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
	private void ProcessAssets(GateIoFuturesBalancesMessage[] messages)
	{
		var changedAssets = new List<Asset>();
		// There is no null check here, unlike the other handlers, so a message without a result
		// array throws and is logged by the caller.
		foreach (var item in messages!)
		{
			var asset = Owner.Account.GetAsset(item.Asset, AssetType.Future);
			if (asset is not null)
			{
				// Item.Change is a delta and is added to both total and available balance; balance
				// messages for assets that are not loaded are skipped.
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
				// Market orders, filled orders and orders that already have executed quantity take
				// the trade straight away; only a fresh non-market order defers it.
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
				// A zero current leverage means cross margin, so the cross leverage is rounded
				// half to even, e.g. 12.5 gives 12 and 13.5 gives 14.
				var leverage = message.CurrentLeverage > 0 ? message.CurrentLeverage : (int)Math.Round(message.CrossLeverage, MidpointRounding.ToEven);
				// Removing the symbol from the set tells AddOrUpdateLeverage whether this update
				// answers a pending subscription; only the first update for that symbol reports
				// true.
				var wasSubscribed = GxdlcslNhUk.Remove(symbol);
				Owner.Account.AddOrUpdateLeverage(symbol, maxLeverage: message.MaxLeverage, leverage: leverage, wasSubscribed: wasSubscribed);
			}
		}
	}
	private void UpdateAdlRiskLevelFromPosition(Symbol symbol, GateIoFuturesPositionMessage message)
	{
		// Position updates without an ADL ranking leave the stored risk level unchanged.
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
		// A message goes to position listeners only when the level really changes.
		if (position.AdlRiskLevel == adlRiskLevel)
		{
			return;
		}
		position.AdlRiskLevel = adlRiskLevel;
		ProgramCore.BusService.SendMessage(this, typeof(IPositionListener), new PositionChangedMessage(position), symbol.GetHashCode());
	}
	private void ScheduleFetchPositions()
	{
		if (qGilSJ4B7Ag)
		{
			return;
		}

		// The pending flag is raised before the running marker is tested, so a loop that is about
		// to exit still sees this request.
		Interlocked.Exchange(ref vU6lc6fC98H, 1);
		// Only the caller that moves the running marker from 0 to 1 starts a refresh loop; every
		// other caller just leaves the pending flag set.
		if (Interlocked.CompareExchange(ref H5tlc9dqw8d, 1, 0) != 0)
		{
			return;
		}

		CancellationToken token;
		using (kHPlSMrX9sS.EnterScope())
		{
			// A source that was cancelled or released is replaced under the lock so the new loop
			// does not start on a token that is already cancelled.
			var cancellationSource = DIPlSzvBKU6;
			if (cancellationSource is null || cancellationSource.IsCancellationRequested)
			{
				DIPlSzvBKU6?.Dispose();
				DIPlSzvBKU6 = new CancellationTokenSource();
			}
			token = DIPlSzvBKU6.Token;
		}
		_ = RunLeverageRefreshAsync(token);
	}
	private void ResetLeverageState()
	{
		CancellationTokenSource? cancellationSource;
		using (kHPlSMrX9sS.EnterScope())
		{
			// The source is detached under the same lock that ScheduleFetchPositions uses, then
			// cancelled and disposed outside it, so a new schedule call creates a fresh source.
			cancellationSource = DIPlSzvBKU6;
			DIPlSzvBKU6 = null;
		}
		// Clearing the pending flag keeps a loop that is still running from starting one more
		// fetch after the reset.
		Interlocked.Exchange(ref vU6lc6fC98H, 0);
		cancellationSource?.Cancel();
		cancellationSource?.Dispose();
	}
	private async Task RunLeverageRefreshAsync(CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			// The swap to 0 claims the pending request; a request raised while the fetch runs sets
			// the flag again and is picked up by the next pass.
			if (Interlocked.Exchange(ref vU6lc6fC98H, 0) == 1)
			{
				var response = await GetPositionsAsync(token);
				if (response.Succeeded && response.Result is not null)
				{
					UpdatePositionsLeverageFromFetchedMetadata(response.Result, GetOpenedPositions());
				}
			}
			// The running marker is cleared before the pending flag is rechecked, so a request
			// that arrives between the fetch and this point either starts its own loop or is seen
			// by this one, never lost.
			Interlocked.Exchange(ref H5tlc9dqw8d, 0);
			// CompareExchange(1, 0) only reads the flag here: it returns 0 and changes nothing
			// when no new request arrived, so the loop ends; it returns 1 and leaves the flag set
			// when one did.
			if (token.IsCancellationRequested ||
			    Interlocked.CompareExchange(ref vU6lc6fC98H, 1, 0) == 0)
			{
				return;
			}
			// Another caller may have started its own loop after the marker was cleared; only one
			// loop keeps running.
			if (Interlocked.CompareExchange(ref H5tlc9dqw8d, 1, 0) != 0)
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
		// The fetched snapshot is replaced and compared while the lock is held; listener messages
		// are sent after it is released.
		using (gI0lSv4E8rI.EnterScope())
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
		if (updatedPositions is null)
		{
			return;
		}
		foreach (var position in updatedPositions)
		{
			ProgramCore.BusService.SendMessage(this, typeof(IPositionListener), new PositionChangedMessage(position), position.Symbol.GetHashCode());
		}
	}
	private void StoreFetchedPositions(List<GateIoFuturesPosition> positions)
	{
		// Each fetch fully replaces the previous snapshot, so contracts missing from the response
		// drop out.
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

		if (exchangeSocket.Status is ConnectionStatus.Connected)
		{
			// A connected socket restarts a single 20 second confirmation timer instead of
			// changing the connection status.
			_ = _webSocketStates[exchangeSocket].ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
			return;
		}

		// While the whole connection is connecting or disconnecting, socket status changes are not
		// copied up.
		if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting)
		{
			return;
		}

		Status = exchangeSocket.Status;
		_webSocketStates[exchangeSocket].ResetSocketState();
		LastConnectionIssue = exchangeSocket.LastConnectionIssue;
	}
	private async Task ResendOrderAsync(Order modifiedOrder, Order originalOrder, string senderID, Guid chainID)
	{
		//Create a new ClientOrderID to distinguish between forthcoming modified and original orders.
		var cancellationOrder = new InputCancelOrder(originalOrder);
		var insertOrder = new InputPlaceOrder(modifiedOrder);

		var clientID = GenerateClientOrderID();
		if (clientID is not null)
		{
			// The cancellation gets its own one-off client ID so that its response is not matched
			// to the new order.
			cancellationOrder.Order.ClientID = $"t-dontcallingback-{Guid.CreateVersion7()}";
			insertOrder.Order.ClientID = clientID;
		}

		var callsResult = await ProgramCore.BusService.SendMessageAsync(this, Owner, cancellationOrder, insertOrder, chainID);
		foreach (var call in callsResult)
		{
			// Only failed calls are inspected; the loop stops at the first failed call that is
			// classified as an error.
			if (call is null || call.Status is ResultCodes.Succeed)
			{
				continue;
			}

			var result = call.Cast<InputPlaceOrder, OrderTransitionSnapshot>();
			if (!result.Status.IsError())
			{
				continue;
			}

			var errorCut = result.Status.Cut();
			// Rate limit, timeout and invalid request failures schedule the modified order to be
			// placed again instead of sending the cancellation.
			if (errorCut is ResultCodes.TooManyRequest or ResultCodes.RateLimit or ResultCodes.Timeout or ResultCodes.InvalidRequest)
			{
				SchedulePlaceOrder(modifiedOrder, senderID);
				ProgramCore.LogManager.Logging(AppNotification.Error, [
                    $"{Owner.Settings.Title} {modifiedOrder.Symbol.Name} {modifiedOrder.Type}", "Schedule placing order", originalOrder.ClientID, modifiedOrder.ClientID
				]);
				break;
			}
			//Cancel the order only if it's successfully placed.
			//This is necessary because each request flow must receive only one response;
			//handling potential errors isn't practical, as this flow runs on a separate thread in the user's module.
			ProgramCore.BusService.SendMessage(this, Owner, cancellationOrder, chainID);
			break;
		}
	}
	private void ResendOrder(Order modifiedOrder, Order originalOrder, string senderID)
	{
		//Create a new ClientOrderID to distinguish between forthcoming modified and original orders.

		ProgramCore.BusService.SendMessage(this, Owner, new InputCancelOrder(originalOrder));

		modifiedOrder.ClientID = GenerateClientOrderID();
		ProgramCore.BusService.SendMessage(this, Owner, new InputPlaceOrder(modifiedOrder));
	}
	private string? SendAuthentication(ISocketRequest requestObject)
	{
		if (requestObject is not GateIoSocketAuthRequest authRequest)
		{
			// An empty string is returned for requests that are not auth requests.
			return string.Empty;
		}

		// The signature covers channel, event and the timestamp in seconds, so the timestamp is
		// set before signing.
		authRequest.Timestamp = DateTime.UtcNow.ConvertToSeconds().GetValueOrDefault();
		var signature = _signatureService?.Sign($"channel={authRequest.Channel}&event={authRequest.Event}&time={authRequest.Timestamp}") ?? string.Empty;

		authRequest.Auth = new GateIoSocketAuthInfo
		{
			Key = Owner.Settings.Credential.APIKey,
			Sign = signature,
			Method = "api_key",
		};
		return JsonSerializer.Generic.Utf16.Serialize(authRequest);
	}
	#region Cancel orders
	private async Task AbortOrdersAsync(List<Order> orders, GateIoFuturesSettleAssetType settle, string senderID)
	{
		if (orders is null || orders.Count == 0)
		{
			return;
		}

		await RateLimit.CancelOrder.UseAsync();

		OrderCancellationReason cancellationReason;

		string url;
		// A single order is cancelled through its client ID, and the cancellation counts as the
		// user's; several orders go through the batch endpoints and count as system cancellations.
		if (orders.Count is 1)
		{
			cancellationReason = OrderCancellationReason.User;
			var order = orders[0];
			url = OrderType.Conditional == order.Type ? string.Format(null, GateIoConsts.AbortTriggeredOrderUrl,
				settle, order.ClientID) : string.Format(null, GateIoConsts.AbortOrderWithClientIDUrl, settle, order.ClientID);
		}
		else
		{
			cancellationReason = OrderCancellationReason.System;
			(var availableOrders, var unavailableOrders) = orders.Filter();
			var tasks = new List<Task>();
			if (availableOrders.Count > 0)
			{
				// The batch calls use only the first order's symbol from each group.
				tasks.Add(MergePositionApiAsync(availableOrders[0].Symbol, CompositeFormat.Parse(GateIoConsts.AbortMultipleOpenOrdersUrl), senderID));
			}
			if (unavailableOrders.Count > 0)
			{
				tasks.Add(MergePositionApiAsync(unavailableOrders[0].Symbol, CompositeFormat.Parse(GateIoConsts.AbortMultipleTriggeredOrdersUrl), senderID));
			}
			await Task.WhenAll(tasks);
			// The batch path returns here, so the rejection marking below applies only to a single
			// order.
			return;
		}

		var ex = OrderType.Conditional == orders[0].Type
			? await ProgramCore.CommunicationService.CallAPIAsync(HttpMethod.Delete, url, string.Empty, GateIoConsts.KeyNotFoundMessage, GateIoFuturesOrderCancellationResponseJson.Default.GateIoFuturesOrderCancellationResponse, senderID)
			: await ProgramCore.CommunicationService.CallAPIAsync(HttpMethod.Delete, url, string.Empty, GateIoConsts.KeyNotFoundMessage, GateIoFuturesOrderResponseJson.Default.GateIoFuturesOrderResponse, senderID);
		var code = ex switch
		{
			FuturesOrderCancellationException { ResponseCode: HttpStatusCode.NotFound, ResponseMessage: GateIoConsts.KeyNotFoundMessage } => ClassifyOrderNotFoundANDKeyNotFoundCodes(orders[0].ExchangeOrderID),
			OpenExchangeRequestException => ResultCodes.FailedRetrieveResponse,
			{ } => ResultCodes.IncorrectRetrievedData,
			_ => ResultCodes.Succeed
		};

		if (code.IsSucceed())
		{
			return;
		}

		// When a cancel fails, the orders are marked as rejected with an exchange error and sent
		// back to Account.
		foreach (var item in orders)
		{
			item.Status = OrderStatus.Rejected;
			item.LastTradeTime = DateTime.UtcNow;
			item.RejectionReason = OrderRejectionReason.ExchangeError;
			item.CancellationReason = cancellationReason;
			item.CancellationTime = ConverterUtility.ToUnixTimeMs(DateTime.UtcNow);
		}
		Owner.Account.Append(orders.Cast<Order>());
	}
	private async Task<bool> AbortTriggeredOrdersAsync(GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
	{
		var apiUrl = string.Format(null, GateIoConsts.AbortExistingTriggerOrdersUrl, settlementAsset);
		// Without a caller's source, a token source linked to the module's base token is created
		// for the rate limiter wait.
		await RateLimit.CancelOrder.UseAsync(cancellationTokenSource ?? CancellationTokenSource.CreateLinkedTokenSource(Owner.BaseToken));
		var ex = await ProgramCore.CommunicationService.CallAPIAsync(HttpMethod.Delete, apiUrl);
		return ex is null;
	}
	#endregion

	#region Place orders

	private async Task PlaceOrderAsync(Order order, string senderID)
	{
		switch (order.Type)
		{
			case OrderType.Market:
				// The market size is clamped only when the symbol defines a maximum; the minimum
				// is then assumed to exist too.
				if (order.Symbol.MaximumMarketOrderQuantity is not null)
				{
					if (order.Quantity > order.Symbol.MaximumMarketOrderQuantity)
					{
						order.Quantity = order.Symbol.MaximumMarketOrderQuantity.Value;
					}
					else if (order.Quantity < order.Symbol.MinimumMarketOrderQuantity!)
					{
						order.Quantity = order.Symbol.MinimumMarketOrderQuantity!.Value;
					}
				}

				await SendOrderWithLimitAsync(order, senderID);
				break;

			case OrderType.Conditional:
				await InsertConditionalOrderAsync(order, senderID);
				break;

			case OrderType.TrailingStop:
				await InsertTrailingStopOrderAsync(order, senderID);
				break;

			default:
				await InsertLimitOrderAsync(order, senderID);
				break;
		}
	}
	/// <summary>
	/// Gate.io futures order can be canceled between its acceptance and market fill even after confirmation until we have only one order,
	/// because order cancelation confirmation of a client does not mean that it has already stored in database and will be filled.If we check the order's confirmation using "x-gate-exptime" header after cancelation confirmation, this unique request will receive a rate limit of order cancelation.
	/// However, we don't know how long order stays flying before the market match. Therefore, if we want to adjust parameters of a market or place and cancel reduce-only orders not simultaneously but one after another with defined delay,
	/// and also have more than one reduce-only orders, order cancelations by client confirmation don't give us necessary guaranty results to continue to adjust parameters in this way.
	/// Form this moment, we make it only for one order. The responses from such requests receive the e-mail from gate.io.
	/// Unless we decide to continuous cancelation confirmation request it's the best reason not to make request flow for them as it is for order placement,
	/// because we otherwise will get too many unnecessary answers and too quick rate limit consumption for this action.
	/// We can periodically check using, which orders are left on the market (in chunks because of a limitation of Gate.io API design) and to cancel remnant orders when all are adjusted.
	/// It's automated in WatchWindow dialog. At the same time this solution will be not optimum because it gives us last defined list of reduce-only orders.
	/// It will be extremely good if we know orders in flight are already present in rest responses, which isn't true.
	/// </summary>
	private async Task InsertLimitOrderAsync(Order order, string senderID)
	{
		await RateLimit.PlaceOrder.UseAsync();
		var postData = new JsonObject();
		// A new client ID is set on each placement, which replaces any ID the order already had;
		// when none is generated, the "text" field is left out.
		order.ClientID = GenerateClientOrderID();
		if (order.ClientID is not null)
		{
			postData.Add("text", JsonValue.Create(order.ClientID));
		}
		postData.Add("contract", JsonValue.Create(order.Symbol.Name));
		postData.Add("tif", JsonValue.Create(order.TimeInForce.ToShortString()));
		if (order.TimeInForce is TimeInForce.PostOnly)
		{
			postData.Add("price", JsonValue.Create(order.LimitPrice!.Value.Round(order.Symbol.DecimalPrice)));
		}
		else
		{
			// Outside post-only, the rounded price is also truncated to 12 decimals, e.g.
			// 0.1234567890123456 becomes 0.123456789012.
			postData.Add("price", JsonValue.Create(Math.Truncate(order.LimitPrice!.Value.Round(order.Symbol.DecimalPrice) * 1000000000000m) / 1000000000000m));//Gate.io has rounding error https://github.com/gateio/rest-v4/blob/master/go/README.md#price-or-size-is-automatically-modified
		}
		postData.Add("iceberg", JsonValue.Create(order.DisplayQuantity));
		// Gate.io takes the side from the sign of size: a buy of 5 is sent as 5, a sell of 5 as
		// -5.
		postData.Add("size", JsonValue.Create(order.Side is OrderSide.Buy ? order.Quantity : -order.Quantity));
		if (order.StopLoss is not null)
		{
			// The sign of StopLoss picks the field: a positive value is sent as stop_loss_price, a
			// negative one as stop_profit_price, and the price type field follows the side.
			postData.Add(order is { Side: OrderSide.Buy, StopLoss: > 0 } || order is { Side: OrderSide.Sell, StopLoss: < 0 } ? "stop_loss_price_type" : "stop_profit_price_type", JsonValue.Create(0));
			postData.Add(order.StopLoss.Value > 0 ? "stop_loss_price" : "stop_profit_price", JsonValue.Create(order.StopLoss.Value.Round(order.Symbol.DecimalPrice)));
		}
		if (order.TakeProfit is not null)
		{
			postData.Add(order is { Side: OrderSide.Buy, TakeProfit: > 0 } || order is { Side: OrderSide.Sell, TakeProfit: < 0 } ? "stop_profit_price_type" : "stop_loss_price_type", JsonValue.Create(0));
			postData.Add(order.TakeProfit.Value > 0 ? "stop_profit_price" : "stop_loss_price", JsonValue.Create(order.TakeProfit.Value.Round(order.Symbol.DecimalPrice)));
		}
		postData.Add("reduce_only", JsonValue.Create(order.ReduceOnly));
		// Limit orders are always posted under the usdt settle path.
		await ProgramCore.CommunicationService.CallAPIAsync(HttpMethod.Post, string.Format(null, GateIoConsts.InsertLimitOrderUrl, GateIoFuturesSettleAssetType.usdt), postData.ToJsonString(), null, GateIoFuturesOrderResponseJson.Default.GateIoFuturesOrderResponse, senderID);
	}
	#endregion

	#region Request fetched positions

	private async Task<bool> MergePositionApiAsync(Symbol symbol, CompositeFormat url, string senderID)
	{
		return true;
	}
	#endregion
}
