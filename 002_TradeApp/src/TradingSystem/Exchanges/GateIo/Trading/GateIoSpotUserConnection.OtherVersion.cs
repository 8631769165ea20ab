// Members of GateIoSpotUserConnection written against another version's order, account, logger
// and socket API. Each repeats a role that a compiled piece fills (README, "What stays out of the
// build"), so this file stays out of the build (LeftOut.props).
namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoSpotUserConnection
{
    // From GateIoSpotUserConnection.cs; ValidateCredentialsAsync (.UserStreamAndCredentials) does the check.
    public async Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken)
    {
        // A throwaway connection is built for the credential check. Network use is blocked through
        // an empty handler when the options forbid network access.
        var userConn = new GateIoSpotUserConnection(new ForeignExchangeUserConnection(new SyncFileExchange(ExchangeType), handler: TradingCore.Options.ForbidNetwork ? new EmptyHttpMessageHandler() : null));
        try
        {
            await userConn.ConnectAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ProgramCore.LogService.Log(this, nameof(IsValidAsync), ex);
            return new CredentialValidationResult(false, ValidationFailureReason.NetworkError, userConn.LastConnectionIssue);
        }
        finally
        {
            // The probe connection is always disposed. The result comes from AccountCanTrade,
            // which ConnectAsync sets only when both the account and socket setup succeeded.
            await userConn.DisposeAsync();
        }

        return userConn.AccountCanTrade
            ? new CredentialValidationResult(true, null, null)
            : new CredentialValidationResult(false, ValidationFailureReason.InvalidCredentials, userConn.LastConnectionIssue);
    }

    // From GateIoSpotUserConnection.cs; GetPingAsync (.ModifyAndHeartbeat) measures the ping.
    /// <summary>
    /// This uses a fixed 3-second timeout and the account's first symbol, so it throws if the
    /// account has no symbols. It returns null when the request is not valid.
    /// </summary>
    public async Task<long?> PingAsync(bool isLoggable)
    {
        using var rest = new GateIoRestService(this);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var (valid, response) = await rest.GetAsync<bool>(Owner.Account.Symbols[0], "", cts, false).ConfigureAwait(false);

        return valid is false ? null : response!.Item2;
    }

    // From GateIoSpotUserConnection.QueriesAndSocketMessages.cs, LoadTradesAsync's body; UpdateDailyTradesAsync (.ModifyAndHeartbeat) loads the trades.
        Pagination pagination = new()
        {
            Page = 1,
            Limit = 1000,
            From = ((DateTimeOffset)DateTime.UtcNow.AddMonths(-TimeWindow.Month6.ToResolveWindowOrZero())).ToUnixTimeSeconds()
        };
        return Task.CompletedTask;

    // From GateIoSpotUserConnection.QueriesAndSocketMessages.cs; IsValidAPIKeyByExchange (.UserStreamAndCredentials) does the check.
    internal Task IsValidAPIKeyByExchange()
    {
        return Task.CompletedTask;
    }

    // From GateIoSpotUserConnection.QueriesAndSocketMessages.cs; the balances, open orders and trigger orders are read over REST by GetSpotBalancesWithoutCacheAsync, GetSpotOrderGroupList and GetTriggerOrdersList (.RestLoads).
    /// <summary>
    /// Races a one-shot balances subscription against a 15-second delay. The call returns null on
    /// timeout or on a non-completed state, and an empty array on an exception.
    /// </summary>
    private async Task<GateIoSpotBalance[]?>
    GetSpotBalanceByWebSocket(CancellationTokenSource? cancellationTokenSource = null)
    {
        // When the caller passes no source, the 15-second source also cancels the delay and the
        // continuation, so a timeout ends as a cancelled task.
        cancellationTokenSource ??= new(TimeSpan.FromSeconds(15));
        Task<GateIoSpotBalance[]?> op = Task.Delay(TimeSpan.FromSeconds(15), cancellationTokenSource.Token).ContinueWith(static _ => default(GateIoSpotBalance[]), cancellationTokenSource.Token);
        List<ISocketRequest> l =
        [
            new GateIoSocketAuthRequest(static r => r.ToAuthString(), "spot.balances", "subscribe", null)
        ];
        try
        {
            Task<GateIoSpotBalance[]?> oA = (await Owner.SendPrivateWebSocketMessage<GateIoSpotBalance[]?>([.. l])).ContinueWith(o => o.Result?.State == GateIoConsts.CompletedResult ? o.Result.Result : null);
            Task<GateIoSpotBalance[]?> oB = await Task.WhenAny(oA, op);
            // Cancels the losing delay so it does not keep running after the reply arrives.
            _ = cancellationTokenSource?.CancelAsync();
            return await oB;
        }
        catch (Exception ex)
        {
            _ = cancellationTokenSource!.CancelAsync();
            ProgramCore.LogManager.Logging(AppNotification.BadRestApiFromConnection, "Expectation 200 result code. Result for state: " + string.Concat(l.ConvertAll(r => '(' + r.ToJson() + $") for id={r.Id}.\n")), ex);
            return [];
        }
    }

    private async Task<GateIoSpotSymbolOrders[]?>
    GetSpotOrderByRestAPI(int page, CancellationTokenSource? cancellationTokenSource = null)
    {
        SpanJsonRestApiQuery req = new(RestApiRequestFormat.JSON, method: GateIoConsts.Get);
        req.Add(nameof(page), page);
        return null;
    }

    private async Task<GateIoSpotTriggerOrder[]?>

    // From GateIoSpotUserConnection.QueriesAndSocketMessages.cs; GetTriggerOrdersList and GetSymbolMyTradesAsync (.RestLoads) read these over REST, and the subscribe acknowledgements reach OnConnected (.SocketAuthAndAccount) through ParseMessage.
    private async Task<GateIoSpotTriggerOrder[]?>
 GetTriggerOrderByRestAPI(int offset, CancellationTokenSource? cancellationTokenSource = null)
    {
        SpanJsonRestApiQuery req = new(RestApiRequestFormat.JSON, method: GateIoConsts.Get);
        req.Add(nameof(offset), offset);
        if (offset != 0)
        {
            PaginationForOffsetMode pagination = new()
            {
                Page = 1,
                Limit = 100,
                offset = offset
            };
            req.Add("request", pagination.ToSpanHelperSpanEncoded());
        }
        return null;
    }

    private async Task<GateIoSpotUserTrade[]?>
 RequestSpotOrderHistory(Symbol symbol)
    {
        Pagination pagination = new()
        {
            Page = 1,
            Limit = 100,
            From = DateTime.UtcNow - GateSpotUnit.H8 * 16,
        };
        SpanJsonRestApiQuery req = new(RestApiRequestFormat.JSON)
        {
            Method = GateIoConsts.Get,
            Querys = [
                new("currency_pair", symbol.Name),
                new("request", pagination.ToSpanHelperSpanEncoded())
            ]
        };
        return null;
    }

    /// <summary>
    /// Этот метод предназначен при переходе нового подключения к подтверждению входа в сокет из этого следует что новые сообщения приватные сообщения с сервера должны откладываться
    /// </summary>
    private async Task<bool> ConfirmPrivateWebSocketSubscribe(CancellationTokenSource? cancellationTokenSource = null)
    {
        cancellationTokenSource ??= new(TimeSpan.FromSeconds(15));
        int current = 0;
        while (!_restartInitializeRequested && Owner.IsSessionOwner && current++ < 30)
        {
            try
            {
                await Task.Delay(250, cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                if (_restartInitializeRequested)
                {
                    ProgramCore.LogManager.Logging(AppNotification.WebSocketSubscribedByTimeLimit, TimeSpan.FromSeconds(15));
                }
                else
                {
                    // The post-decrement passes the step count minus one into the logged wait time
                    // and then lowers current.
                    ProgramCore.LogManager.Logging(AppNotification.WebSocketSubscribedByTimeLimit, TimeSpan.FromSeconds(15).Add(TimeSpan.FromMilliseconds(250 * current--)));
                }
                break;
            }
            AppNotification.WebSocketHasNotReceivedData.Log(current, 30);
        }

        return _restartInitializeRequested;
    }

    // From GateIoSpotUserConnection.SocketAuthAndAccount.cs; orders are placed by PlaceNewOrderAsync and PlaceNewTriggerOrderAsync (.PlaceOrdersAndConnect), cancelled by CancelOrderAsync, CancelOrdersAsync and CancelTriggerOrder (.CancelOrders) and modified by ModifyOrdersAsync.
    private async Task OnUpdateOrdersAsync(List<Order> orders, string senderID)
    {
        foreach (var order in orders)
        {
            order.CanTrade = false;
            // The loop stops at the first order that is neither confirmed nor modifying. Later
            // orders in the list are not sent, although this order's CanTrade is already false.
            if (order.Status is not (OrderStatus.Confirmed or OrderStatus.Modifying))
            {
                break;
            }

            var content = order.ParseToObject<GateIoSpotPriceOrder>(Exchange);
            if (content is null)
            {
                continue;
            }

            content.ExchangeConnectionID = Owner.ID;
            // Only a stop-limit order with a last-price or unknown trigger is flagged as
            // stop-limit for the exchange.
            content.IsStopLimit = order is { Type: OrderType.StopLimit, TriggerPriceType: TriggerPriceType.Last or TriggerPriceType.Unknown };

            try
            {
                // Stop-limit and take-profit orders go to the trigger-order path of the same
                // endpoint.
                string[] method = order.Type is OrderType.StopLimit or OrderType.TakeProfit ? ["triggers"] : [];
                var result = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult>(
                    "/api/v4/spot/orders", HttpMethod.Patch, SyncDateTime, 10000, null, null, content, method
                )
                .ConfigureAwait(false);

                OnOrderTransferredEvent?.Invoke(this, result.Id, order);
            }
            catch (DefaultRestException exception)
            {
                exception.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order);
                // A REST error ends the whole batch. Any other error only fails this order, and
                // the loop goes on.
                break;
            }
            catch (Exception exception)
            {
                LogManager.Logging(
                    AppNotification.ExchangeUpdateOrderFailed,
                    [Exchange.Type, Owner.Settings.Title, SymbolType, order.Symbol.Title],
                    exception
                );

                // The modification is marked completed on failure so that the order does not stay
                // in the modifying state.
                order.ModifyingStatus = OrderModifyingStatus.Completed;
                OnOrderModifyingFailedEvent?.Invoke(this, order.ExchangeOrderID, order.ClientOrderID);
            }
        }
    }

    private async Task OnCreateOrderAsync(Order order, string senderID)
    {
        // Trading on the order is blocked before any check, including when the order is not sent.
        order.CanTrade = false;
        if (order.Status != OrderStatus.Confirmed)
        {
            return;
        }

        var content = order.ParseToObject<GateIoSpotPriceOrder>(Exchange);
        if (content is null)
        {
            return;
        }

        content.ExchangeConnectionID = Owner.ID;

        try
        {
            string[] method = order.Type is OrderType.StopLimit or OrderType.TakeProfit ? ["triggers"] : [];
            var result = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult>(
                "/api/v4/spot/orders", HttpMethod.Post, SyncDateTime, 10000, null, null, content, method
            )
            .ConfigureAwait(false);

            OnOrderCreatedEvent?.Invoke(this,
                result.Id,
                order.Symbol.Name,
                result.Text,
                Math.Abs(result.Price),
                result.CreateTime,
                result.UpdateTime,
                null,
                Math.Abs(result.FilledTotal),
                result.AvgDealPrice,
                result.Side,
                result.Type,
                result.Status,
                result.FillPolicy);
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, content);
        }
        catch (Exception exception)
        {
            LogManager.Logging(
                AppNotification.ExchangeCreateOrderFailed,
                [Exchange.Type, Owner.Settings.Title, SymbolType, order.Symbol.Title],
                exception
            );

            OnOrderCreatedFailedEvent?.Invoke(this, senderID, order.Symbol, order);
        }
    }

    private async Task OnCancelOrderAsync(Order order, string senderID)
    {
        order.CanTrade = false;
        if (order.Status != OrderStatus.Confirmed)
        {
            return;
        }

        var content = order.ParseToObject<GateIoSpotCancelOrder>(Exchange);
        if (content is null)
        {
            return;
        }

        content.ExchangeConnectionID = Owner.ID;

        try
        {
            string[] method = order.Type is OrderType.StopLimit or OrderType.TakeProfit ? ["triggers"] : [];
            var result = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult>(
                "/api/v4/spot/orders", HttpMethod.Delete, SyncDateTime, 10000, null, null, content, method
            )
            .ConfigureAwait(false);

            OnOrderCancelledEvent?.Invoke(this, result.Id, result.Text);
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(
                ExchangeType, SymbolType, this, senderID, order.Symbol, order, content
            );
        }
        catch (Exception exception)
        {
            LogManager.Logging(
                AppNotification.ExchangeCancelOrderFailed,
                [Exchange.Type, Owner.Settings.Title, SymbolType, order.Symbol.Title],
                exception
            );

            OnOrderCancellingFailedEvent?.Invoke(this, senderID, order.ExchangeOrderID, order.ClientOrderID, order.Symbol);
        }
    }

    // From GateIoSpotUserConnection.SocketAuthAndAccount.cs; the confirmation timer runs DoHeartbeat (.ModifyAndHeartbeat), which resends the subscriptions and restarts the socket through OnWebSocketCloseFailed.
#pragma warning disable VSTHRD100 // Avoid async void methods
    /// <summary>
    /// This is an async void callback, so every exception has to be caught here. An escaping
    /// exception would not reach any caller.
    /// </summary>
    private async void OnPreCloseWebSocket(object? state)
    {
        try
        {
            if (this._socketStatus is null)
            {
                return;
            }

            // Once the close-and-unsubscribe cycle has run the allowed number of times, a full
            // reconnect replaces another unsubscribe.
            if (this._socketStatus.ReconnectionCount >= PrivateWebSocketState.MaxReconnectionAmount)
            {
                await TryReconnectSocketAsync(this._socketStatus.ReconnectionCount)
                .ConfigureAwait(false);

                return;
            }

            // Confirmed channels are cleared before unsubscribing. OnConnected then reports
            // connected only after every required channel has been confirmed again.
            this._socketStatus.ConfirmedChannels.Clear();

            _ = await this._socketStatus.Socket.SendAsync(new GateIoSocketAuthRequest(
                "spot.unsubscribe",
                AllPairsPayload
            ))
            .ConfigureAwait(false);

            // The counter grows only after the unsubscribe was sent. A failed send is logged and
            // leaves it unchanged.
            ++this._socketStatus.ReconnectionCount;
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.SocketReconnectionFailed,
            [
                this.ExchangeType,
                this.SymbolType,
                this._socketStatus!.ReconnectionCount,
                this._socketStatus!.Endpoint.EndpointName
            ],
            exception
            );
        }
    }
#pragma warning restore VSTHRD100 // Avoid async void methods

    private async Task<bool> TryReconnectSocketAsync(int reconnectionCount)
    {
        // If the connection is neither up nor coming up, the socket state is dropped and account
        // loading is cancelled. The socket is then opened from scratch.
        if (Status is not (ConnectionStatus.Connected or ConnectionStatus.Connecting))
        {
            this._socketStatus = null;
            _isInitialized = false;
            if (Tasks.TryRemove(nameof(InitializeAccountAsync), out var task))
            {
                task.Cancel();
            }

            Status = ConnectionStatus.Connecting;
            await this.ConnectWebSocketAsync()
            .ConfigureAwait(false);

            return true;
        }

        // After many attempts, a random 125 to 349 ms pause spreads out repeated restarts.
        if (reconnectionCount >= PublicWebSocketState.ReconnectCount)
        {
            await Task.Delay(Random.Shared.Next(125, 350))
            .ConfigureAwait(false);
        }

        _isInitialized = false;
        await this.RestartInitializeAccountAsync()
        .ConfigureAwait(false);

        return true;
    }

    // From GateIoSpotUserConnection.SocketAuthAndAccount.cs; InitializeAsync (.UserStreamAndCredentials) loads the snapshot.
    private async Task<bool> InitializeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // This flag guards against overlapping runs, and a second call returns false straight
        // away. The finally block clears the flag even when loading throws.
        if (_restartInitializeRequested)
        {
            return false;
        }

        _restartInitializeRequested = true;
        try
        {
            cancellationTokenSource?.Token.ThrowIfCancellationRequested();
            if (!await this.InitializeAccountAsync(cancellationTokenSource)
            .ConfigureAwait(false))
            {
                return false;
            }

            if (!await this.InitializeDataAsync(cancellationTokenSource)
            .ConfigureAwait(false))
            {
                return false;
            }

            // Account data counts as loaded only after both steps succeed. A false result from
            // either step leaves it unset.
            _isInitialized = true;
            return true;
        }
        finally
        {
            _restartInitializeRequested = false;
        }
    }

    // From GateIoSpotUserConnection.RestLoads.cs; LoadSymbolTradesAsync (.ModifyAndHeartbeat) reads the symbol's trades.
    /// <summary>
    /// Check GateIoSpotUserTrade at documentation about batchSize
    /// </summary>
    public async Task<GateIoSpotUserTrade[]?> GetSymbolMyTradesAsync(Symbol symbol)
    {
        if (_currentTraderService?.IsDisposed is not false)
            return null;

        try
        {
            $"{Owner.Type} {SymbolType} {Owner.Settings.Title} GetSpotSymbolMyTrades".LogInformation();

            // Gate.io expects the pair as base and quote joined by an underscore, e.g. BTC and
            // USDT become "BTC_USDT".
            var queryParams = new Dictionary<string, object>(StringComparer.Ordinal) { { "currency_pair", $"{symbol.BaseAsset}_{symbol.QuoteAsset}" } };

            // This public call has no caller token, so only the 120-second timeout can cancel it.
            using var cancellationTokenSource = new CancellationTokenSource();

            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            return await _currentTraderService.SendSignedAsync<GateIoSpotUserTrade[]>("/api/v4/spot/my_trades", HttpMethod.Get, SyncDateTime, 45_000, cancellationTokenSource.Token, queryParams).ConfigureAwait(false);
        }
        catch (DefaultRestException ex)
        {
            ProcessDefaultRestException(ex, null, null);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
        }

        return null;
    }

    // From GateIoSpotUserConnection.ModifyAndHeartbeat.cs: a margin-account order opening (isolated, cross and custom margin, price offsets); PlaceNewOrderAsync (.PlaceOrdersAndConnect) places the spot orders.
	public async Task OpenOrderAsync(Order order, string senderID)
	{
		try
		{
			// The stopwatch is rented from a shared pool and must be returned on every path that
			// reaches the request.
			Stopwatch watch = Account.Exchange.StopwatchPool.Rent();
			Dictionary<string, object> urlParams = new Dictionary<string, object>(StringComparer.Ordinal)
			{
				{ "currency_pair", order.Symbol.Name },
				{ "account", GateIoSpotAccountType.spot }
			};
			if (order.IsReduceOnly)
			{
				urlParams.Add("4_eOy8FsEP", true);
			}
			if (!string.IsNullOrWhiteSpace(order.ClientID) && order.ClientID.StartsWith(AppSettings.OrderClientIdPrefix))
			{
				urlParams.Add("text", order.ClientID);
			}
			decimal price;
			switch (order.Type)
			{
			case OrderType.Limit:
				urlParams.Add("type", GateIoSpotOrderSide.limit);
				// Prices are in ticks. A sell is lowered by the symbol's negative offset and
				// floored, and a buy is raised by the positive offset and ceiled. For example,
				// 10050 minus 3 gives 10047 ticks.
				if (order.Side == OrderSide.Sell && order.Symbol.Negative.Price != null)
				{
					price = order.Symbol.GetRealPrice(Math.Floor(order.Price.Value - order.Symbol.Negative.Price.Value));
				}
				else if (order.Side == OrderSide.Buy && order.Symbol.Positive.Price != null)
				{
					price = order.Symbol.GetRealPrice(Math.Ceiling(order.Price.Value + order.Symbol.Positive.Price.Value));
				}
				else
				{
					price = order.Symbol.GetRealPrice(order.Price.Value);
				}
				urlParams.Add("price", price.ToString(CultureInfoUtility.DefaultCultureInfo));
				break;
			case OrderType.Market:
				// Market orders go out as limit orders at an offset price, paired below with
				// immediate-or-cancel, so they never rest on the book.
				urlParams.Add("type", GateIoSpotOrderSide.limit);
				if (order.Symbol.Negative.Price != null)
				{
					price = order.Symbol.GetRealPrice(Math.Floor(order.Price.Value - order.Symbol.Negative.Price.Value));
				}
				else
				{
					price = order.Symbol.GetRealPrice(order.Price.Value);
				}
				urlParams.Add("price", price.ToString(CultureInfoUtility.DefaultCultureInfo));
				break;
			default:
				throw new AppException(AppNotification.ExchangeOrderNotSupportedType, Owner.Type, order);
			}
			// A reduce-only spot order takes precedence over the market and user time-in-force
			// choices.
			if (order.IsReduceOnly && order.Symbol.Type == SymbolType.Spot)
			{
				urlParams.Add("time_in_force", GateIoSpotTimeInForce.PendingOrCancelled);
			}
			else if (order.Type == OrderType.Market)
			{
				urlParams.Add("time_in_force", GateIoSpotTimeInForce.ImmediateOrCancelled);
			}
			else
			{
				switch (order.TimeInForce)
				{
				case OrderTimeInForce.FillOrKill:
					urlParams.Add("time_in_force", GateIoSpotTimeInForce.FillOrKill);
					break;
				case OrderTimeInForce.ImmediateCancel:
					urlParams.Add("time_in_force", GateIoSpotTimeInForce.ImmediateOrCancelled);
					break;
				case OrderTimeInForce.GoodTillCancel:
					urlParams.Add("time_in_force", GateIoSpotTimeInForce.GoodTillCancelled);
					break;
				default:
					throw new AppException(AppNotification.ExchangeOrderNotSupportedTimeInForce, Owner.Type, order);
				}
			}
			// Quantity offsets mirror the price offsets. For example, selling 10.4 with an offset
			// of 0.5 sends floor(9.9), which is 9.
			if (order.Side == OrderSide.Sell && order.Symbol.Negative.Quantity != null)
			{
				decimal value = Math.Floor(order.Quantity - order.Symbol.Negative.Quantity.Value);
				urlParams.Add("amount", value.ToString(CultureInfoUtility.DefaultCultureInfo));
			}
			else if (order.Side == OrderSide.Buy && order.Symbol.Positive.Quantity != null)
			{
				decimal value2 = Math.Ceiling(order.Quantity + order.Symbol.Positive.Quantity.Value);
				urlParams.Add("amount", value2.ToString(CultureInfoUtility.DefaultCultureInfo));
			}
			else
			{
				urlParams.Add("amount", order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo));
			}
			// The exchange expects the side as a lowercase enum name, "buy" or "sell".
			urlParams.Add("side", order.Side.ToString().ToLower());
			switch (Account.Settings.MarginType)
			{
			case MarginModeType.Isolated:
				// The indexer is used because "account" was already added above, and Add would
				// throw on the duplicate key.
				urlParams["account"] = "margin";
				if (!order.IsReduceOnly)
				{
					// Opening orders borrow automatically, while reduce-only orders repay
					// automatically.
					urlParams.Add("auto_borrow", true);
				}
				else
				{
					urlParams.Add("auto_repay", true);
				}
				break;
			case MarginModeType.Cross:
				urlParams["account"] = "cross_margin";
				if (!order.IsReduceOnly)
				{
					urlParams.Add("auto_borrow", true);
				}
				else
				{
					urlParams.Add("auto_repay", true);
				}
				break;
			case MarginModeType.Custom:
			{
				string customMarginType = order.Symbol.CustomMarginType;
				string text = customMarginType;
				// Custom mode reads the per-symbol setting. Only "isolated" and "cross" are
				// accepted, and anything else, including null, throws.
				if (!(text == "isolated"))
				{
					if (!(text == "cross"))
					{
						throw new AppException(AppNotification.ExchangeInvalidCustomSymbolMarginMode, Owner.Type, SymbolType, Account.Settings.Title, order.Symbol.ToString());
					}
					urlParams["account"] = "cross_margin";
				}
				else
				{
					urlParams["account"] = "margin";
				}
				if (!order.IsReduceOnly)
				{
					urlParams.Add("auto_borrow", true);
				}
				else
				{
					urlParams.Add("auto_repay", true);
				}
				break;
			}
			default:
				throw new AppException(AppNotification.ExchangeInvalidSymbolMarginMode, Owner.Type, order.Symbol.MarginMode);
			}
			// The order is marked as opening and registered before sending, so a socket update
			// that beats the REST reply still finds it.
			order.ModifyingStatus = OrderModifyingStatus.Opening;
			order.Status = OrderStatus.New;
			Owner.AddWaitedMessage(order.ClientID, new BusMessage(this, new OutputOpenOrder(order), Guid.Empty));
			try
			{
				using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15.0));
				GateIoSpotOrder gateIoSpotOrder = await _currentTraderService.SendSignedAsync<GateIoSpotOrder>("/api/v4/spot/orders", HttpMethod.Post, SyncDateTime, 45000, cts.Token, urlParams).ConfigureAwait(continueOnCapturedContext: false);
				// The open timestamp is taken right after the response, before the other
				// bookkeeping.
				long ts = Stopwatch.GetTimestamp();
				watch.Stop();
				order.OpenedTimestamp = ts;
				order.Ping = (uint)watch.ElapsedMilliseconds;
				this.OrderPlaced?.Invoke(this, new OrderPlacedEventArgs(gateIoSpotOrder.Id, gateIoSpotOrder.Text));
				Account.Exchange.StopwatchPool.Return(watch);
			}
			catch (DefaultRestException ex)
			{
				watch.Stop();
				order.ModifyingStatus = OrderModifyingStatus.None;
				order.Status = OrderStatus.Cancelled;
				order.Ping = (uint)watch.ElapsedMilliseconds;
				// The exchange ID is sent as null when blank, so the rejection is matched by
				// client ID.
				this.OrderRejected?.Invoke(this, new OrderIdInfo((!string.IsNullOrWhiteSpace(order.ExchangeOrderID)) ? order.ExchangeOrderID : null, order.ClientID, PositionIdType.Common));
				ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, urlParams);
				Account.Exchange.StopwatchPool.Return(watch);
			}
			catch (Exception arg2)
			{
				watch.Stop();
				Account.Exchange.StopwatchPool.Return(watch);
				ProgramCore.LogManager.Logging(AppNotification.ExchangeOpenOrderFailed, new object[] { order.Symbol, Owner.Type, SymbolType, Owner.Settings.Title }, arg2);
				order.ModifyingStatus = OrderModifyingStatus.None;
				order.Status = OrderStatus.Cancelled;
				order.Ping = (uint)watch.ElapsedMilliseconds;
				this.OrderRejected?.Invoke(this, new OrderIdInfo((!string.IsNullOrWhiteSpace(order.ExchangeOrderID)) ? order.ExchangeOrderID : null, order.ClientID, PositionIdType.Common));
			}
		}
		catch (Exception ex2)
		{
			// This catches failures while building the request, such as an unsupported type,
			// time-in-force or margin mode. The order state is left unchanged.
			ProgramCore.LogManager.Logging(ex2);
		}
	}
}
