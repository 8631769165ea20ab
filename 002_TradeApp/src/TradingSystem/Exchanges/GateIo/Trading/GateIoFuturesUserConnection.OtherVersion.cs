// Members of GateIoFuturesUserConnection written against another version's order, account, logger,
// REST and socket API. Each repeats a role that a compiled piece fills, or is one that nothing
// calls (README, "What stays out of the build"), so this file stays out of the build (LeftOut.props).
namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection
{
    // From GateIoFuturesUserConnection.cs; GetServerTimeAsync (.AccountAndDisconnect) syncs the time through the REST service.
    /// <summary>
    /// Synchronizes local time with server time using multiple samples.
    /// </summary>
    /// <param name="cancellationTokenSource">Token to cancel operation.</param>
    /// <returns>Synchronized time information.</returns>
    public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // The REST service is created in InitializeAccountAsync, so this check fails if time sync
        // runs before it.
        if (_restService == null)
        {
            throw new Exception("GetServerTimeAsync: CreateAccountFuturesAsync must be executed first");
        }

        var iterationsCount = 15;

        List<long> serverTimes = [];
        var localDateTimes = new List<DateTime>();
        var delays = new List<long>();
        for (var i = 0; i < iterationsCount; i++)
        {
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
            {
                return SyncDateTime.GetEmpty();
            }

            var localDateTime = DateTime.UtcNow;

            // The per-request timeout is rounded up to whole seconds. Example: 20 s stays 20, and
            // 20.3 s would become 21.
            var requestTimeOuts = (int)Math.Ceiling(_requestTimeout!.Value.TotalSeconds);

            using var httpClient = new HttpClient
            {
                Timeout = new TimeSpan(TimeSpan.TicksPerSecond * requestTimeOuts)
            };

            Stopwatch sw = Stopwatch.StartNew();

            var isSuccess = false;
            try
            {
                using var response = await httpClient.GetAsync($"{BaseURL}/api/v4/futures/{(int)Exchange.ServerType}/time");

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    // A non-OK reply or an empty body still uses up one of the fifteen attempts.
                    // Only successful samples are counted in delays and localDateTimes.
                    continue;
                }

                var timeResponse = System.Text.Json.JsonSerializer.Deserialize<JsonGateIoSpotTimeResponse>(content);

                if (timeResponse == null)
                {
                    continue;
                }

                var serverDateTime = (long)timeResponse.TimeMs;

                isSuccess = true;
                AddServerTime(serverDateTime);

                // Technological stop
                Task.Delay(342, default).Wait();
            }
            catch (Exception ex)
            {
               
            }
            finally
            {
                sw.Stop();

                if (isSuccess)
                {
                    // The stopwatch time includes the 342 ms wait done before the finally block
                    // runs, so each stored delay is at least that long.
                    delays.Add(sw.ElapsedMilliseconds);
                    localDateTimes.Add(localDateTime);
                }
            }
        }

        int iterationDelay = 100;

        // Calculate the offsets of the local time from the server ones at the time of synchronization.

        var offsets = new List<TimeSpan>();
        for (var i = 0; i < serverTimes.Count; i++)
        {
            // Each offset compares only time of day, shifted by the fixed 100 ms delay. The lists
            // line up by index, so serverTimes and localDateTimes must hold the same number of
            // entries.
            offsets.Add(localDateTimes[i].AddMilliseconds(iterationDelay).TimeOfDay - new DateTime(serverTimes[i]).TimeOfDay);
        }

        // Find the average offset of the local time from the server time.

        var startDateTime = DateTime.UtcNow;

        // Each offset gets the current ticks added before averaging and subtracted after, which
        // keeps the average near a real date. Example: offsets of +10 ms and +30 ms give +20 ms.
        // With no samples the offset is zero.
        TimeSpan averageUtcOffset = offsets.Count != 0 ? TimeSpan.FromTicks((long)offsets.Average(o => o.Ticks + startDateTime.Ticks) - startDateTime.Ticks) : TimeSpan.Zero;

        //DateTime = SourceSyncTime + error = (SourceTime + (DateTime.Now - SourceSyncTime)) <--- error ---- (SourceTime + (DateTime.Now - SourceSyncTime) + rtt / 2)
        SyncDateTime = new SyncDateTime(averageUtcOffset, DateTime.UtcNow,
                                          Owner, new TimeSpan(((long)(TimeSpan.TicksPerMillisecond * iterationDelay) + TimeSpan.TicksPerMillisecond / 2) / 2),
                                          iterationsCount);

        ProgramCore.BusService.SendMessage(this, typeof(SyncDateTimeListener), new SyncDateTimeMessage(SyncDateTime));

        return SyncDateTime;
    }

    // From GateIoFuturesUserConnection.cs; RefreshAccount and LoadAccountInfo (.AccountAndDisconnect) load the account, RefreshFeeRatesAsync (.UserStreamAndFees) and LoadRiskTiersAsync (.PositionsAndRiskTiers) the fee rates and risk tiers.
    /// <summary>
    /// Initializes account and loads all futures trading data.
    /// </summary>
    /// <param name="cancellationTokenSource">Token to cancel operation.</param>
    /// <returns>True if initialization succeeded, false otherwise.</returns>
    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: start", Owner);

        // Step 1: Create API service instances
        _restService = new GateIoRestService(HttpHandler, Exchange, [Owner.APIKey, Owner.SecretKey, Owner.Passphrase], BaseURL, Owner);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after CreateAccountFuturesAsync [RestService: {_restService.RestApiService == null}]", Owner);

        // Step 2: Set API key permission flags.
        _accountCanTrade = Owner.APIKey.IsTradesAllowed == true;

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after AccountCanTrade", Owner);

        // Step 3: Synchronize local time with server
        SyncDateTime = await GetServerTimeAsync();

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after GetServerTimeAsync", Owner);

        // Step 4: Get account information

        var (isSuccess, balance) = await _restService.SendQueryBalance();

        if (isSuccess == false)
        {
            return false;
        }

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after GetAccountInfoAsync", Owner);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: start UpdateBalances", Owner);

        // The account for this symbol type is cleared before the fresh balance is written, so no
        // entries are left over from a previous session.
        Owner.Account.ClearAccount(SymbolType);

        Owner.Account.UpdateBalances(
            [new Balance
            {
                Asset = balance.Asset,
                FreeBalance = balance.Free,
                BlockBalance = balance.Used
            }],
            [], SymbolType);
        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: end UpdateBalances", Owner);

        var (isSuccessFuturesOpenOrderResponse, futuresOpenOrderResponse) = await _restService.SendQueryFuturesOpenOrders();

        if (isSuccessFuturesOpenOrderResponse == false)
        {
            return false;
        }

        // Orders are keyed by Id, so two open orders with the same Id would throw here.
        Owner.Account.UpdateOpenedOrders(futuresOpenOrderResponse!.Select(z => z.MapToOrder(GetOrderMappingInfo())).ToDictionary(x => x.Id), SymbolType);
        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after GetFuturesOpenOrdersAsync", Owner);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after UpdateOpenedOrders", Owner);

        var (isSuccessCurrentPositionsResponse, currentPositionsResponse) = await _restService.SendQueryAccountPositions();

        if (isSuccessCurrentPositionsResponse == false)
        {
            return false;
        }

        _positions.Clear();
        foreach (var pos in currentPositionsResponse)
        {
            // An unknown contract aborts the whole initialization with an exception instead of
            // skipping that position.
            Symbol symbol = Symbols.GetSymbolBase(SymbolKind.Future, pos.Contract)
                ?? throw new ArgumentException($"Symbol {pos.Contract} not found [GateIo]");

            _positions[symbol] = pos;
        }

        Owner.Account.UpdateFuturePositions(_positions.Values.Select(position => new FuturesPosition
        {
            Symbol = Symbols.GetSymbolBase(SymbolKind.Future, position.Contract)
                ?? throw new ArgumentException($"Symbol {position.Contract} not found [GateIo]"),
            Type = PositionSide.Long,
            LeverageType = position.Mode switch
            {
                GateIoFuturesPositionMode.DualLong => PositionMarginMode.Hedged,
                GateIoFuturesPositionMode.DualShort => PositionMarginMode.Hedged,
                GateIoFuturesPositionMode.Single => position.Leverage == "0" ? PositionMarginMode.Cross : PositionMarginMode.Isolated,
                _ => throw new Exception($"Unknown PositionMode {position.Mode} [{Exchange.Type}]"),
            },
            PositionStopLoss = null, // Not used for GateIo
            PositionTakeProfit = null, // Not used for GateIo
            TrailingDelta = null, // Not used for GateIo
            TrailingTakeProfitPrice = null, // Not used for GateIo
            Leverage = position.Leverage == "0" ? int.Parse(position.CrossLeverageLimit) : int.Parse(position.Leverage),
            Quantity = Math.Abs(position.Size),
            EntryPrice = position.EntryPrice,
            BreakEvenPrice = position.EntryPrice,
            MarkPrice = position.MarkPrice,
            TimestampUnsigned = DateTimeOffset.FromUnixTimeSeconds(position.UpdatedAt).ToUnixTimeMilliseconds(),
            QuoteProfit = position.RealisedPnl,
        }).ToList());

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after UpdateFuturePositions", Owner);

        var contracts = await _restService.GetFuturesContractsAsync();
        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: retrieved {contracts.Count} contracts", Owner);

        // 1. Build presentSymbols
        var presentSymbols = contracts
            .Where(z => z.InDelisting != true)
            .Select(z => Symbols.GetSymbolFromExchange(SymbolKind.Future, z.Name, Exchange.Type))
            .ToHashSet();

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: built presentSymbols [{presentSymbols.Count}]", Owner);

        // 2. Rebuild risk tiers, fee rates and multiplier symbols
        _riskTiers = contracts
            .Where(z => z.InDelisting != true)
            .Select(c => new
            {
                Symbol = Symbols.GetSymbolFromExchange(SymbolKind.Future, c.Name, Exchange.Type),
                RiskLimitTable = new SortedDictionary<decimal, GateIoFuturesRiskTier>
                {
                    { 0, new GateIoFuturesRiskTier {
                        Tier = 1,
                        LeverageMax = (int)c.LeverageMax,
                        Maintenance = 0m,
                        MaintenanceUpperBound = c.OrderSizeMax ?? int.MaxValue,
                        MaintenanceLowerBound = 0
                    }}
                }
            })
            .ToDictionary(z => z.Symbol, z => z.RiskLimitTable);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] Loaded {_riskTiers.Count} multiplier contracts", Owner);

        _feeRates = contracts
            .Where(z => z.InDelisting != true)
            .Select(c => new
            {
                Symbol = Symbols.GetSymbolFromExchange(SymbolKind.Future, c.Name, Exchange.Type),
                Rate = new GateIoFuturesFeeRate
                {
                    Maker = c.MarkerFeeRate ?? 0,
                    Taker = c.TakerFeeRate ?? 0
                }
            })
            .ToDictionary(z => z.Symbol, z => z.Rate);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] Loaded {_feeRates.Count} multiplier contracts", Owner);

        _multiplierSymbols = contracts
            .Where(z => z.InDelisting != true)
            .Where(c => c.OrderMultiplier != 1)
            .Select(c => Symbols.GetSymbolFromExchange(SymbolKind.Future, c.Name, Exchange.Type))
            .ToHashSet(new SymbolEqualityComparer());

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] Loaded {_multiplierSymbols.Count} multiplier contracts", Owner);

        // Process orders that may have been filled while disconnected
        await ProcessDisconnectedOrdersAsync(ProcessDisconnectedContext.FromReconnect);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: end ProcessDisconnectedOrdersAsync", Owner);

        return true;
    }

    // From GateIoFuturesUserConnection.cs; ConnectUserStreamAsync (.UserStreamAndFees) opens the private sockets.
    /// <summary>
    /// Initializes WebSocket connections for real-time updates.
    /// </summary>
    /// <param name="cancellationTokenSource">Token to cancel operation.</param>
    /// <returns>True if initialization succeeded, false otherwise.</returns>
    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_restService == null)
        {
            throw new Exception("InitializeSocketAsync: CreateAccountFuturesAsync must be executed first");
        }

        var settles = Enum.GetValues<GateIoFuturesSettleAssetType>();
        Dictionary<GateIoFuturesSettleAssetType, GateIoWebSocketParameters> webSocketParametersBySettle = [];

        foreach (var settle in settles)
        {
            // One set of socket parameters is built for every settle asset, so every settle asset
            // gets its own socket.
            GateIoWebSocketParameters parameters = new GateIoFuturesWebSocketParametersFactory().Create(Exchange, Owner, settle);

            webSocketParametersBySettle[settle] = parameters;
        }

        using (_webSocketsLock.EnterScope())
        {
            _webSockets = webSocketParametersBySettle.ToDictionary(
                kvp => kvp.Key,
                kvp => new ExchangeWebSocket(Exchange, kvp.Value, Owner.Type)
            );
        }

        foreach (var socket in _webSockets.Values)
        {
            // The handler is removed before it is added, so calling this again never attaches the
            // same handler twice.
            socket.StatusChanged -= OnWebSocketStatusChanged;
            socket.StatusChanged += OnWebSocketStatusChanged;

            using (_webSocketStatesLock.EnterScope())
            {
                // Every new socket starts out recorded as Closed until its status events arrive.
                _webSocketStates[socket] = WebSocketState.Closed;
            }

            socket.OnReceiveMessage -= OnWebSocketMessage;
            socket.OnReceiveMessage += OnWebSocketMessage;
        }

        return true;
    }

    // From GateIoFuturesUserConnection.cs; DisposeAsync (.AccountAndDisconnect) disposes the connection.
    /// <summary>
    /// Disposes resources and cancels all pending operations.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);

        _restService.RestApiService.Dispose();

        List<ExchangeWebSocket> sockets;
        using (_webSocketsLock.EnterScope())
        {
            sockets = _webSockets.Values.ToList();
        }

        foreach (var socket in sockets)
        {
            await socket.DisposeAsync();
        }

        // The connection token is cancelled after the sockets are disposed, so work still tied to
        // it stops last.
        using (_connectionCtsLock.EnterScope())
            _connectionCts?.Cancel();
    }

  // From GateIoFuturesUserConnection.LeverageAndQueries.cs; CancelAllOrdersAsync points at CancelOrderAsync(Symbol) (.AccountSnapshotAndCancel), LoadTradesAsync at UpdateDailyTradesAsync (.ModifyAndPing), ModifyOrdersAsync is in .ModifyAndPing.
  public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string? senderID)
  {
    // The pattern binds result to false so the early return reports failure when there is nothing
    // tracked to cancel. With no open orders the exchange is never called.
    if (false is var result && _OpenOrders is null || _OpenOrders.Count == 0)
      return result;

    var symbolName = symbol.Name;

    var isSuccess = await CancelAllOrdersWithRetryAsync();

    // The filter runs after the bulk cancel, so local orders for this symbol are still cancelled
    // through CancelOrdersAsync even when the exchange request failed. closeExpIfFilled is false
    // for these.
    var ordersToCancel = _OpenOrders.Where(o => o.Symbol.Name == symbolName).ToArray();
    if (ordersToCancel.Length > 0)
      await CancelOrdersAsync(ordersToCancel, closeExpIfFilled: false, senderID);

    return isSuccess;
  }

  public async Task LoadTradesAsync(Symbol symbol)
  {
    var trades = await GetUserTradesAsync(symbol);

    foreach (var trade in trades ?? [])
      await ProcessUserTradeAsync(trade);
  }

  public async Task ModifyOrdersAsync(
    List<Order> modifiedOrders, // shares Symbol with originalOrders
    List<Order> originalOrders, // already filtred by receiver
    string? senderID, Guid chainID)
  {
    // Spot symbols and order types outside Limit, StopLimit and StopMarket cannot be amended in
    // place, so the whole batch goes through cancel and replace.
    if (modifiedOrders[0].Symbol.Type == SymbolType.Spot ||
        (modifiedOrders[0].Type & (OrderType.Limit | OrderType.StopLimit | OrderType.StopMarket)) == 0)
    {
      await CancelAndReplaceOrdersAsync(modifiedOrders, chainID); // it will be canceled and replaced
      return;
    }

    // All orders in the batch must be of one kind, all trigger or all plain, because a single
    // isTrigger flag picks the endpoint for every order. One mismatch sends the whole batch to
    // cancel and replace.
    bool? isTrigger = null;
    // modifiedOrders and originalOrders are paired by index, so both lists must have the same
    // order and length.
    for (int i = 0; i < modifiedOrders.Count; i++)
    {
      var requestedOrder = modifiedOrders[i];
      var originalOrder = originalOrders[i];
      var isOriginalTrigger = (originalOrder.Type & OrderType.Trigger) != 0;
      if (isOriginalTrigger != ((requestedOrder.Type & OrderType.Trigger) != 0))
      {
        await CancelAndReplaceOrdersAsync(modifiedOrders, chainID); // can't convert from Limit to Trigger. It will be canceled and replaced
        return;
      }
      isTrigger ??= isOriginalTrigger;
    }

    // The parallel amend is tied to the market connection's order channel token, so cancelling
    // that channel stops amendments still waiting to start.
    var options = new ParallelOptions
    {
      MaxDegreeOfParallelism = GateIoConsts.NumberOfConnections,
      CancellationToken = _MarketingConnection._ChannelOrders.Token,
    };
    await Parallel.ForEachAsync(modifiedOrders, options, async (ord, ct) =>
    {
      var foConvertedToOrder = TradeApp.Core.ProgramCore.SymbolManager.ConvertOrder(ord, ord.Price!.Value);
      if (foConvertedToOrder is null)
      {
        // Only the first order triggers cancel and replace for the batch. Any other order that
        // fails is just skipped, so the fallback runs at most once.
        if (ord == modifiedOrders[0])
        {
          // all will be canceled and replaced
          await CancelAndReplaceOrdersAsync(modifiedOrders, chainID);
        }
        return;
      }

      if (!isTrigger!.Value)
      {
        var args = new Dictionary<string, object?>(4, StringComparer.Ordinal)
        {
          ["price"] = foConvertedToOrder.Value.price.ToString(CultureInfoUtility.DefaultCultureInfo)
        };
        // A plain order is amended in place by its client ID, escaped because it goes into the URL
        // path. Only the price changes.
        var order = await $"futures/orders/{Uri.EscapeDataString(ord.ClientID)}"
          .PUT<Dictionary<string, object?>, GateIoFuturesOrder>(_RestClient, ctSource: null, args);

        if (order is null)
        {
          if (ord == modifiedOrders[0])
          {
            // all will be canceled and replaced
            await CancelAndReplaceOrdersAsync(modifiedOrders, chainID);
          }
          return;
        }

        var result = order.ToOrder(ord.Symbol, ord.Quantity, ord.ClientID) with
        {
          ReduceOnly = ord.ReduceOnly,
          TimeInForce = ord.TimeInForce,
          ChainID = chainID,
        };

        // Only the first order's result is published as an event. The other amended orders raise
        // no event here.
        if (ord == modifiedOrders[0])
        {
          try
          {
            var reqeust = new EventRequest(senderID, chainID, ExchangeEventu.GateIoOrderUpdated, result!);
            SendEvent(reqeust);
          }
          catch (Exception ex)
          {
            // A failed event send is logged and reported, but it does not undo the amendment that
            // has already been made on the exchange.
            LogException(ex);
            ReportEventFailure(nameof(ExchangeEventu.GateIoOrderUpdated), senderID, result, chainID);
          }
        }
      }
      else
      {
        var args = new Dictionary<string, object?>(4, StringComparer.Ordinal)
        {
          ["order_id"] = ord.GetExchangeID(Exchange.GateIo),
          ["trigger"] = new Dictionary<string, object?>(2, StringComparer.Ordinal)
          {
            ["price"] = ord.StopPrice!.Value.ToString(CultureInfoUtility.DefaultCultureInfo)
          },
          ["initial"] = new Dictionary<string, object?>(2, StringComparer.Ordinal) {
            ["price"] = ord.Price!.Value.ToString(CultureInfoUtility.DefaultCultureInfo)
          }
        };
        // Trigger orders are addressed by exchange order ID. Any quote asset other than USDT goes
        // to the btc settlement path.
        var order = await $"futures/{(ord.Symbol.QuoteAsset == AssetType.USDT ? "usdt" : "btc")}/price_orders"
          .POST<Dictionary<string, object?>, GateIoFuturesTriggerOrder<string>>(_RestClient, ctSource: null, args);

        if (order is null)
        {
          if (ord == modifiedOrders[0])
          {
            // all will be canceled and replaced
            await CancelAndReplaceOrdersAsync(modifiedOrders, chainID);
          }
          return;
        }

        var result = order.ToOrder(ord.Symbol, ord.Quantity, ord.ClientID) with
        {
          ReduceOnly = ord.ReduceOnly,
          ChainID = chainID,
        };

        if (ord == modifiedOrders[0])
        {
          try
          {
            var reqeust = new EventRequest(senderID, chainID, ExchangeEventu.GateIoTriggerOrderUpdated, result!);
            SendEvent(reqeust);
          }
          catch (Exception ex)
          {
            LogException(ex);
            ReportEventFailure(nameof(ExchangeEventu.GateIoTriggerOrderUpdated), senderID, result, chainID);
          }
        }
      }
    });
  }

  // From GateIoFuturesUserConnection.LeverageAndQueries.cs; the REST reads are in .UserStreamAndFees (accounts, fee rates), .OpenOrders (open orders) and .PositionsAndRiskTiers (positions, risk tiers, trades).
  private async Task<List<GateIoFuturesAccount>?> GetAccountsAsync(CancellationTokenSource? cancellationTokenSource = null)
    => await "futures/accounts".GET<GateIoFuturesAccount[]>(_RestClient, cancellationTokenSource) is GateIoFuturesAccount[] arr
      ? (arr is [] ? [] : [.. arr])
      : null;

  private async Task<GateIoFuturesAccount?> GetAccountAsync(GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
    => await $"futures/{settlementAsset}/accounts".GET<GateIoFuturesAccount>(_RestClient, cancellationTokenSource) is GateIoFuturesAccount account
      ? account
      : null;

  private async Task<(List<GateIoFuturesOrder>? orders, List<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>>? triggerOrders)?> GetOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    List<GateIoFuturesOrder>? orders = null; List<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>>? triggerOrders = null;
    // Orders are gathered from every settlement asset. Plain orders are fetched in a single call,
    // while trigger orders are paged by offset.
    foreach (var settlementAsset in Enum.GetValues<GateIoFuturesSettleAssetType>())
    {
      var tmp = await GetOrdersAsync(settlementAsset, cancellationTokenSource);
      if (tmp is { Length: > 0 })
      {
        orders ??= [];
        orders.AddRange(tmp);
      }

      int i = 0;
      // Trigger order IDs are tracked so that overlapping pages are not added twice. Paging stops
      // on an empty page, on a page with nothing new, or once a duplicate makes the count fall
      // behind the offset.
      var tmp2 = new HashSet<long>();
      do
      {
        var tmp3 = await GetTriggerOrdersAsync(settlementAsset, i, cancellationTokenSource);
        // A failed trigger page throws away everything gathered so far and returns null.
        if (tmp3 is null)
          return null;
        if (tmp3.Length == 0)
          break;
        if (tmp3 is { Length: > 0 })
        {
          triggerOrders ??= [];
          i += tmp3.Length;
          var addedCount = 0;
          foreach (var item in tmp3)
          {
            if (tmp2.Add(item.ID))
            {
              triggerOrders.Add(item); addedCount++;
            }
          }

          if (addedCount == 0)
          {
            break;
          }
        }
      } while (tmp2.Count == i);
    }
    return (orders, triggerOrders);
  }

  private async Task<GateIoFuturesOrder[]?> GetOrdersAsync(GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
  {
    return await $"futures/{settlementAsset}/orders".GET<GateIoFuturesOrder[]>(_RestClient, cancellationTokenSource);
  }

  private async Task<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>[]?> GetTriggerOrdersAsync(GateIoFuturesSettleAssetType settlementAsset, int offset, CancellationTokenSource? cancellationTokenSource = null)
  {
    return await $"futures/{settlementAsset}/price_orders".GET<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>[]>(_RestClient, cancellationTokenSource,
      args: new Dictionary<string, object>(1, StringComparer.Ordinal)
      {
        ["offset"] = offset.ToString(NumericUtility.InvariantCultureInfo),
      });
  }

  private async Task<List<GateIoFuturesPosition>?> GetPositionsAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    List<GateIoFuturesPosition>? allPositions = null;
    foreach (var settlementAsset in Enum.GetValues<GateIoFuturesSettleAssetType>())
    {
      var positions = await GetPositionsPageAsync(settlementAsset, offset: 0, cancellationTokenSource);
      if (positions is null)
        return null;

      int i = 0;
      while (positions.Length > 0)
      {
        allPositions ??= [];
        allPositions.AddRange(positions);

        i += positions.Length;
        var  newPositions = await GetPositionsPageAsync(settlementAsset, i, cancellationTokenSource);
        if (newPositions is null)
          return null;
        // Each new page is reduced to the positions not seen before, which ends the loop when the
        // exchange repeats a page. This relies on GateIoFuturesPosition equality.
        positions = [.. newPositions.Except(allPositions)];
      };
    }
    return allPositions;
  }

  private async Task<GateIoFuturesPosition[]?> GetPositionsPageAsync(GateIoFuturesSettleAssetType settlementAsset, int offset, CancellationTokenSource? cancellationTokenSource = null)
    => await $"futures/{settlementAsset}/positions"
      .GET<GateIoFuturesPosition[]>(_RestClient, cancellationTokenSource, new Dictionary<string, object>(1, StringComparer.Ordinal)
      {
        ["offset"] = offset.ToString(NumericUtility.InvariantCultureInfo)
      });

  private async Task<bool> CancelAllOrdersRequestAsync(CancellationTokenSource? cancellationTokenSource = null) => await "futures/orders".DELETE<string>(_RestClient, cancellationTokenSource) is not null;

  private async Task<GateIoFuturesRiskTier[]?> GetRiskTiersAsync(GateIoFuturesSettleAssetType settlementAsset, int offset, CancellationTokenSource? cancellationTokenSource = null)
    => await $"futures/{settlementAsset}/risk_limit_tiers"
      .GET<GateIoFuturesRiskTier[]>(_RestClient, cancellationTokenSource, new Dictionary<string, object>(1, StringComparer.Ordinal)
      {
        ["offset"] = offset.ToString(NumericUtility.InvariantCultureInfo)
      });

  private async Task<bool> LoadFeesAsync(CancellationTokenSource? cancellationTokenSource = null) => await "fees".GET<GateIoFuture>(_RestClient, cancellationTokenSource) is not null;

  private async Task<Dictionary<string, GateIoFuturesFeeRate>?> GetFeeRatesAsync(GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
  {
    var result = await $"futures/{settlementAsset}/account_book".GET<GateIoFuturesAccountBook[]>(_RestClient, cancellationTokenSource, new Dictionary<string, object?>(1, StringComparer.Ordinal)
    {
      ["type"] = "fee",
    }, linkedNext: false);
    if (result is { Length: > 0 })
    {
      var feeRates = new Dictionary<string, GateIoFuturesFeeRate>(result.Length, StringComparer.Ordinal);
      // Only fee entries from the last two days count. Only the first negative change per symbol
      // is kept, which is the first one in response order.
      var lastTimestamp = DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeSeconds();
      foreach (var item in result)
      {
        if (item.Time < lastTimestamp)
          continue;

        if (item.Change >= 0 || item.Symbol is null || item.Symbol == "null" || feeRates.ContainsKey(item.Symbol))
        {
          continue;
        }

        feeRates[item.Symbol] = new GateIoFuturesFeeRate(item);
      }
      return feeRates;
    }

    return null;
  }

  private async Task<GateIoFuturesUserTrade[]?> GetUserTradesAsync(Symbol symbol, string? lastTradeId = null, CancellationTokenSource? cancellationTokenSource = null)
=> await "futures/usdt/my_trades_timerange".GET<GateIoFuturesUserTrade[]>(_RestClient, cancellationTokenSource, args: new Dictionary<string, object?>(4, StringComparer.Ordinal)
{
  ["contract"] = symbol.Name,
  ["last_id"] = lastTradeId,
  ["from"] = DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeSeconds().ToString(),
  ["to"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
});

  private async Task<bool> CloseAllPositionsAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    var positions = await GetPositionsAsync(cancellationTokenSource);
    if (positions is { Count: > 0 })
    {
      var tasks = new List<Task>();
      foreach (var position in positions)
      {
        var query = new Dictionary<string, object?>(1, StringComparer.Ordinal)
        {
          ["market_type"] = "F",
        };

        // Every position gets two requests at once: a close and a liquidate IOC order. Both run in
        // parallel.
        var task = $"futures/{position.FuturesSettleAsset}/positions/{position.Name}/close"
          .POST<Dictionary<string, object?>, GateIoFuturesOrder>(_RestClient, cancellationTokenSource, query);
        tasks.Add(task);

        var query2 = new Dictionary<string, object?>(3, StringComparer.Ordinal)
        {
          ["settle"] = position.FuturesSettleAsset.ToString(),
          ["contract"] = position.Name,
          ["order_type"] = "liquidate_ioc"
        };
        task = $"futures/{position.FuturesSettleAsset}/liq_orders".POST<Dictionary<string, object?>, GateIoFuturesOrder>(_RestClient, cancellationTokenSource, query2);
        tasks.Add(task);
      }

      // Task.WhenAll rethrows if any request faults, so the status check below only runs when
      // every request finished; a request that failed without faulting returns null, and a
      // position whose close and liquidate both returned null was not closed. The 2-second delay
      // gives the exchange time before the caller carries on.
      await Task.WhenAll(tasks);
      await Task.Delay(2000);
      foreach (var task in tasks)
      {
        if (task.Status != TaskStatus.RanToCompletion)
          return false;
      }
      if (tasks.Chunk(2).Any(pair => pair.All(task => task is Task<GateIoFuturesOrder?> { Result: null })))
        return false;
    }
    return true;
  }

	// From GateIoFuturesUserConnection.SocketMessages.cs; nothing calls these; modify is ModifyOrdersAsync in .ModifyAndPing.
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

		var callsResult = await ProgramCore.BusService.SendMessageAsync(this, GetConnectionModule(), cancellationOrder, insertOrder, chainID);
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
                    $"{GetConnectionModule().Settings.Title} {modifiedOrder.Symbol.Name} {modifiedOrder.Type}", "Schedule placing order", originalOrder.ClientID, modifiedOrder.ClientID
				]);
				break;
			}
			//Cancel the order only if it's successfully placed.
			//This is necessary because each request flow must receive only one response;
			//handling potential errors isn't practical, as this flow runs on a separate thread in the user's module.
			ProgramCore.BusService.SendMessage(this, GetConnectionModule(), cancellationOrder, chainID);
			break;
		}
	}
	private void ResendOrder(Order modifiedOrder, Order originalOrder, string senderID)
	{
		//Create a new ClientOrderID to distinguish between forthcoming modified and original orders.

		ProgramCore.BusService.SendMessage(this, GetConnectionModule(), new InputCancelOrder(originalOrder));

		modifiedOrder.ClientID = GenerateClientOrderID();
		ProgramCore.BusService.SendMessage(this, GetConnectionModule(), new InputPlaceOrder(modifiedOrder));
	}

	// From GateIoFuturesUserConnection.SocketMessages.cs; cancel is in .AccountSnapshotAndCancel and .ConnectAndBatchCancel, placement in .PlaceOrders.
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
		GetConnectionModule().Account.Append(orders.Cast<Order>());
	}
	private async Task<bool> AbortTriggeredOrdersAsync(GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
	{
		var apiUrl = string.Format(null, GateIoConsts.AbortExistingTriggerOrdersUrl, settlementAsset);
		// Without a caller's source, a token source linked to the module's base token is created
		// for the rate limiter wait.
		await RateLimit.CancelOrder.UseAsync(cancellationTokenSource ?? CancellationTokenSource.CreateLinkedTokenSource(GetConnectionModule().BaseToken));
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

    // From GateIoFuturesUserConnection.StatusAndMaxLeverage.cs; nothing calls it.
    private Task<bool> LoadLimitOrdersParametersFromRestAndSendUpdates(Position position, CancellationTokenSource? cancellationTokenSource = null)
    {
        return ActionWithRetry(LoadLimitOrdersParametersFromRestAndSendUpdates, "LoadLimitOrdersParametersForOpenedPosition", cancellationTokenSource);

        async ValueTask<bool> LoadLimitOrdersParametersFromRestAndSendUpdates(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            var restSuccessful = await LoadLimitOrdersParametersForOpenedPositionFromRest(position, cancellationTokenSource)
                .ConfigureAwait(false);
            // When REST loading fails, the current take-profit, stop-loss and position are still
            // pushed so listeners see the existing state; false then reaches the retry wrapper.
            if (!restSuccessful)
            {
                OrderUpdated(position.TakeProfitLimitOrder);
                OrderUpdated(position.StopLossLimitOrder);
                PositionUpdated(position);
                return false;
            }

            return true;
        }
    }

    // From GateIoFuturesUserConnection.StatusAndMaxLeverage.cs; ConnectUserStreamAsync (.UserStreamAndFees) opens the sockets.
    private Task ConnectAllChannels()
    {
        if (_sockets.Values.Any(channel => channel.IsRequiresInitialize()))
        {
            return WebsocketConnect();
        }

        return Task.CompletedTask;
    }

    // From GateIoFuturesUserConnection.StatusAndMaxLeverage.cs; CheckSubscriptionsCallback (.ModifyAndPing) resends or restarts a socket, LoadAccountInfo (.AccountAndDisconnect) reloads the account.
    /// <summary>
    /// async void timer callback: any exception must be caught here or it would escape to the timer
    /// thread.
    /// </summary>
    private async void KeepConnectionAlive(object? state)
    {
        try
        {
            await SendAllPing();
        }
        catch (Exception exception)
        {
            ProgramCore.ErrorManager.SendError(Exchange, exception, "Trade.Ping");
        }
    }

    private async Task WebsocketSubscribeForSocketWithTimer(WebSocketState socketState)
    {
        await ActionWithRetry(socketState.Socket.Subscribe, "Subscribe", default, TimeSpan.FromSeconds(30), 5, LogError);

        Task LogError(Exception exception, string action, int maxRequests)
        {
            ProgramCore.ErrorManager.SendError(Exchange, exception, "Trade.WebsocketSubscribeForSocketWithTimer", LoggingPolicy.Strict);
            // Each failed subscribe attempt reconnects this socket before the next retry.
            return WebsocketConnectInternal(socketState.SubscribeType, socketState.Socket);
        }
    }

    private async Task<bool> ConnectSocketWithRetry(ExchangeWebSocket socket, int reconnectionCount)
    {
        if (!await ConnectSocket(socket))
        {
            await Task.Delay(5000);
            reconnectionCount++;

            // Only on the legacy REST endpoint, every fifth failed attempt gives up and hands the
            // exchange to the restart system; otherwise retries continue every 5 seconds without
            // limit.
            if (reconnectionCount % 5 == 0 && Exchange.RestUrl == GateIoTradingSystem.LegacyRestUrl)
            {
                _restartInit = true;
                ProgramCore.ErrorManager.SendError("Can't connect socket setting:" + Exchange.Settings.ID);
                ProgramCore.RestartSystem.TryStartRestartSystem((TradingSystem)Exchange);
                return false;
            }

            // Recursive retry: each failure adds one await frame until a connect succeeds or the
            // restart branch returns false.
            return await ConnectSocketWithRetry(socket, reconnectionCount);
        }

        return true;
    }

    private async Task WebsocketReconnect(GateIoFuturesSettleAssetType settlementAsset, ExchangeWebSocket socket)
    {
        try
        {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeReconnectingPrivateWebSocket,
                new object[] { SymbolType.GetDescription(), Setting.Settings.Title, Setting.Type, socket.Url });

            _webSocketStatus = PrivateSocketStatus.Connecting;

            if (Status != ConnectionStatus.Reconnecting)
            {
                await StartWebsocketReconnect();
            }

            if (_sockets.TryGetValue(socket, out var state))
            {
                // The old token is cancelled before disposal so work tied to the previous socket
                // stops, and a fresh source is installed for the new socket.
                state.Cancellation.Cancel();
                state.Cancellation.Dispose();
                state.Cancellation = new CancellationTokenSource();

                await ActionWithRetry(state.Socket.Close, "WebsocketClose");

                state.Socket.Dispose();
                // A new socket object is built on the same URL because the closed one has been
                // disposed and is not reused.
                state.Socket = new ExchangeWebSocket(socket.Url);

                // A failed reconnect sets _restartInit, which makes ThrowIfRestartInitRequested
                // abort later initialization steps.
                if (!await ConnectSocket(state.Socket))
                {
                    _restartInit = true;
                    ProgramCore.ErrorManager.SendError("Can't reconnect setting:" + Setting.Exchange.Settings.ID);
                    ProgramCore.RestartSystem.TryStartRestartSystem((TradingSystem)Exchange);
                    return;
                }

                await WebsocketSubscribeForSocketWithTimer(state);
            }
        }
        catch (TaskCanceledException task)
        {
            ProgramCore.ErrorManager.SendError(Exchange, task, context: "WebsocketReconnect",
                loggingPolicy: LoggingPolicy.OnlyOnce);
        }
        catch (Exception e)
        {
            ProgramCore.ErrorManager.SendError(Exchange, e, context: "WebsocketReconnect");
        }
    }

    private Task StartWebsocketReconnect()
    {
        Status = ConnectionStatus.Reconnecting;
        return Task.CompletedTask;
    }

    private async Task<bool> InitializeTradingDataWithRestRetry(CancellationTokenSource? cancellationTokenSource = null)
    {
        return await ActionWithRetry(TokenSource => LoadFromRestActionWithRetry((_, _, _, _, tokenSource) =>
        {
            // No-op first step that cancels its token and reports failure.
            tokenSource.Cancel();
            return Task.FromResult(false);
        }, (_, _, triggerOrders, _, _) =>
        {
            // An empty or missing trigger order list is reported as failure.
            if (triggerOrders is not { Count: > 0}) return Task.FromResult(false);

            const string error = "contract not found";
            // A "contract not found" error or a Failed finish on any trigger order marks the whole
            // load as failed and switches the account into a contract error mode.
            var containsError = triggerOrders.Any(x => x.Error?.Contains(error) == true || x.FinishAs == GateIoFuturesTriggerOrderFinishAs.Failed);

            if (containsError)
            {
                ProgramCore.ErrorManager.SendError("Gate.io trigger orders contain errors:" + string.Join(',', Array.ConvertAll(triggerOrders.ToArray(), x =>
                    $"Trigger id: {x.TriggerId ?? "null"}, Type: {x.TriggerType}, Status: {x.Status}, Reason: {x.FinishAs}, Error: {x.Error ?? "No error message"}")));

                Account.SwitchErrorMode(ErrorMode.FuturesContractNotFoundError);
            }

            return Task.FromResult(!containsError);
        }, TokenSource), "InitializeTradingDataWithRestRetry", cancellationTokenSource, TimeSpan.FromSeconds(30), 5, (exception, _, _) =>
        {
            // Any final failure cancels the caller's token; signature and unknown user errors also
            // set a matching account error mode.
            cancellationTokenSource?.Cancel();

            var e = exception;
            if (e.Message.Contains("INVALID_SIGNATURE", StringComparison.OrdinalIgnoreCase))
            {
                Account.SwitchErrorMode(ErrorMode.ApiError);
                return Task.CompletedTask;
            }

            if (exception.Message.Contains("USER_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
            {
                Account.SwitchErrorMode(ErrorMode.UnregisteredError);
                ProgramCore.ErrorManager.SendError(Exchange, exception, "Trade.USER_NOT_FOUND", LoggingPolicy.Strict);
            }

            return Task.CompletedTask;
        });
    }

    private async Task LoadFromRestActionWithRetry(List<GateIoFuturesAccount> accounts, List<GateIoFuturesPosition> positions, List<GateIoFuturesOrder> openOrders,
        List<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>> triggerOrders, CancellationTokenSource? cancellationTokenSource = null)
    {
        cancellationTokenSource?.Token.ThrowIfCancellationRequested();

        // With no symbols loaded the snapshot cannot be applied, so initialization is restarted.
        if (Symbols.Count > 0)
        {
            var assets = accounts.Where(x => !string.IsNullOrWhiteSpace(x.Asset))
                                 .Select(MapAccountToAsset);
            UpdateAssets(RefreshType.Snapshot, assets);

            // Local orders and positions missing from the REST snapshot are removed with the given
            // callbacks; each call filters by order type so one list does not remove entries owned
            // by another.
            RemoveUnnecessaryValues(Orders, openOrders, item => item.Type is OrderType.Limit or OrderType.LimitGTD, OrderCancelled);
            RemoveUnnecessaryValues(Orders, triggerOrders, item => item.Type is OrderType.StopLimit or OrderType.StopMarket, OrderCancelled);
            RemoveUnnecessaryValues(Positions, positions, item => item.Type is OrderType.StopLoss, p => PositionRemoved(p.ClientID, PositionRemovedReason.NormalConnectionReset));
            // Linked TP/SL trigger orders are matched by their Text field and marked cancelled
            // instead of removed.
            RemoveUnnecessaryValues(Orders, triggerOrders.Where(order => order.TriggerType == GateIoFuturesTriggerOrderType.LinkedTpSl), x => x.Text,
                                    order => UpdateLinkedOrderToCancelled(order.ExchangeOrderID));

            return;
        }

        throw new RestartInitializeException();
    }

    private void ThrowIfRestartInitRequested()
    {
        if (_restartInit)
        {
            throw new RestartInitializeException();
        }
    }

    // From GateIoFuturesUserConnection.PlaceOrders.cs; RefreshAccount (.AccountAndDisconnect) reloads the account, CheckSubscriptionsCallback (.ModifyAndPing) restarts a socket.
    private async Task AccountUpdateLoopAsync(CancellationToken token)
    {
        try
        {
            try
            {
                // Runs only while a request flag was set: swapping it to 0 consumes the request,
                // so requests arriving during the delay or update are coalesced into one more pass
                // rather than queued.
                while (!token.IsCancellationRequested && Interlocked.Exchange(ref _accountUpdateRequested, 0) == 1)
                {
                    await Task.Delay(AccountUpdateDelay, token).ConfigureAwait(false);
                    await UpdateAccountAsync(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            }
        }
        finally
        {
            // Clear the active flag before re-checking the request flag; a request set after the
            // last swap but before this point would otherwise be lost with no loop running to
            // serve it.
            Interlocked.Exchange(ref _accountUpdateLoopActive, 0);
            if (!token.IsCancellationRequested && Volatile.Read(in _accountUpdateRequested) == 1)
                RestartAccountUpdateLoop();
        }
    }
    
    private async Task RefreshAccountPipelineAsync()
    {
        // Cancel any previous refresh and create a new linked CTS
        CancellationToken _disposeToken;
        lock (_socketsLock)
        {
            // Cancelling the previous token stops an earlier refresh still in its retry policy, so
            // only the newest refresh can set the status to Connected.
            _accountRefreshCts?.Cancel();
            _accountRefreshCts?.Dispose();
            _accountRefreshCts = new CancellationTokenSource();
            _disposeToken = _accountRefreshCts.Token;
        }
        var _success = false;
        using var _refreshCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeToken);
        var _refreshToken = _refreshCts.Token;

        try
        {
            _success = await PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(async (ct) =>
            {
                ProgramCore.LogManager.Logging(AppNotification.GateIoConnectionAttempt,
                    [ExchangeType, SymbolType]);
                ProgramCore.LogManager.Logging(AppNotification.GateIoConnectionProcess,
                    [ExchangeType, SymbolType]);

                // USDT positions are always requested. BTC is skipped only for inverse symbols
                // with a sockets pack, and ETH is requested only without a sockets pack.
                await RequestPositionsAsync(QuoteAssetType.USDT, ct).ConfigureAwait(false);
                
                if (SymbolType != SymbolType.Inverse || !_socketSettings.IsSocketsPack)
                {
                    await RequestPositionsAsync(QuoteAssetType.BTC, ct).ConfigureAwait(false);
                    if (!_socketSettings.IsSocketsPack)
                        await RequestPositionsAsync(QuoteAssetType.ETH, ct).ConfigureAwait(false);
                }
                
                // The policy result, and so whether the status becomes Connected, depends only on
                // the balance request; position requests signal failure only by throwing.
                return await RequestAccountBalanceAsync(ct).ConfigureAwait(false);
            }, _refreshToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _success = false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            _success = false;
        }

        if (_success)
            Status = ConnectionStatus.Connected;
    }
    
    private async Task OnNeedReconnectSocketByTimeout(WebSocketState socketState)
    {
        ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionFailed, [ExchangeType, SymbolType]);
        
        // Resets the counter before the full reconnect so the account-level reconnect starts
        // counting from zero.
        socketState.ReconnectionCount = 0;

        // Sockets are stopped before the account reconnect begins so that old and new connections
        // do not run side by side.
        await StopSocketsAsync().ConfigureAwait(false);
        GetAccountConnection().ReconnectAsync();
    }

    private async Task<bool> ReconnectSocketAsync(ExchangeWebSocket socket, int reconnectionCount)
    {
        // The settle asset is found by socket reference; a socket no longer in the map is not
        // reconnected and reports false.
        var _socketBySettleAsset = _sockets.FirstOrDefault(s => s.Value == socket);
        if (_socketBySettleAsset.Value is null)
            return false;

        var _settleAssetType = _socketBySettleAsset.Key;
        await ConnectSocketAsync(_settleAssetType, socket).ConfigureAwait(false);

        var _subscribed = await EnsureSocketsAsync(_settleAssetType, null).ConfigureAwait(false);
        // The map is read again after subscribing because the entry may have been replaced or
        // removed meanwhile; in that case the subscribe result is returned without restoring the
        // counter.
        if (!_subscribed || !_sockets.TryGetValue(_settleAssetType, out var _socketRef) || _socketRef == null)
            return _subscribed;

        if (_socketStates.TryGetValue(_socketRef, out var _socketState))
            _socketState.ReconnectionCount = reconnectionCount;

        return true;
    }
}
