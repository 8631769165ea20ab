/*
 * Holds the Binance futures user connection's order-query building, balance-based sizing,
 * user-data socket dispatch and ADL (auto-deleveraging) risk tracking. Socket messages are routed
 * by their event-type bytes to the account, config, order, algo-order, listen-key and
 * trigger-reject handlers. ADL ranks come from REST loads, either through the risk-tier load, a
 * periodic scheduler loop or an on-demand rebuild. Each load replaces the shared `_adlRanks` cache
 * under `_adlRankLock` and updates `AdlRiskLevel` on open futures positions. Only positions whose
 * level changed are sent to position listeners on the bus. Scheduler state is shared through
 * `_adlSchedulerLock` and two interlocked flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading
{
    internal partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider,
        IAsyncDisposable, IAuthorizable, IBusSender
    {
        public virtual decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
        {
            // A missing quote asset counts as zero available balance, so the size is computed from
            // zero instead of failing.
            var availableBalance =
                Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.AvailableBalance ?? decimal.Zero;
            // Whether the volume is in dollars follows the DOM `OrdersInDollars` setting.
            return NormalizeVolume(symbol, targetLeverage, availableBalance,
                ProgramCore.ConfigManager.DOM.OrdersInDollars);
        }

        public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
        {
            // Without a leverage nothing can be sized, so the result is null rather than zero.
            if (!leverage.HasValue)
                return null;

            // Uses total balance rather than available balance, and always sizes in dollars (the
            // `true` argument).
            var totalBalance =
                Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Future)?.TotalBalance ?? decimal.Zero;
            return NormalizeVolume(symbol, leverage.Value, totalBalance, true);
        }

        public virtual Task<bool> LoadRiskTiersAsync(Symbol symbol,
            CancellationTokenSource cancellationTokenSource = null)
        {
            // Does no per-symbol work and always reports success.
            return Task.FromResult(true);
        }

        public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null)
        {
            return Task.FromResult(true);
        }

        public bool IsSupportType(SymbolType type)
        {
            return type == this.SymbolType;
        }

        /// <summary>
        /// Generate ClientOrderID.
        /// </summary>
        /// <returns>Returns generated ClientOrderID.</returns>
        public string GenerateClientOrderID()
        {
            // Concatenates a fixed prefix with an ID from `GuidUtility`, so every generated ID
            // starts with the same text.
            return "x-BROKER_ID-" + GuidUtility.GenerateOrderID();
        }

        internal static bool CheckIfNeedReduceRequest(Order order, ExchangeAccount account,
            int apiExceptionCode)
        {
            // Only the codes in `ReduceCodes`, plus -4107, can lead to a reduce request; any other
            // error returns false at once.
            if (!BinanceConsts.ReduceCodes.Contains(apiExceptionCode) &&
                apiExceptionCode != -4107)
                return false;

            // No position for the symbol means there is nothing to reduce.
            var symbol = account.GetPosition(order.Symbol);
            if (symbol is null)
                return false;

            var positionQuantity = symbol.Quantity;
            // A buy on a long or flat position, or a sell on a short or flat position, does not
            // reduce it. A zero quantity matches both tests, so a flat position always gives
            // false. Example: quantity -2 with a Buy reaches the next check.
            if (positionQuantity >= 0 && order.Side == OrderSide.Buy ||
                positionQuantity <= 0 && order.Side == OrderSide.Sell)
                return false;
            // True only when the order opposes the position but was not already sent as
            // reduce-only.
            if (!order.ReduceOnly)
                return true;

            return false;
        }

        internal static Dictionary<string, object> GeneratePlaceOrderQuery(Order order, string apiKey, bool isBatch)
        {
            // Batch requests need string values, so the enum and number fields below are
            // stringified only when `isBatch` is set. Single requests keep the raw typed values.
            var convertedOrderType = BinanceEnumConverters.ConvertOrderTypeToFutures(order.Type);
            Dictionary<string, object> query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["symbol"] = order.Symbol.Name,
                ["type"] = isBatch ? (object)convertedOrderType.ToString() : convertedOrderType,
                // IMPORTANT order the same as are in API swagger otherwise very rarely invalid signature
                ["apiKey"] = apiKey
            };
            // Side is added after `apiKey`, keeping the key order the comment above requires.
            if (isBatch)
                query.Add("side", BinanceEnumConverters.ConvertOrderSide(order.Side).AsString());
            else
                query.Add("side", BinanceEnumConverters.ConvertOrderSide(order.Side));

            // Set when a stop closes the whole position, which suppresses the `reduceOnly` flag at
            // the end.
            bool isStopForPositionClose = false;
            switch (convertedOrderType)
            {
                // LIMIT needs `Price`; a null `Price` makes `.Value` throw.
                case BinanceFuturesOrderType.LIMIT:
                    query.Add("newClientOrderId", order.ClientID);
                    query.Add("timeInForce", BinanceEnumConverters.ConvertTimeInForce(order.TimeInForce));
                    query.Add("price", isBatch
                        ? order.Symbol.GetRealPrice(order.Price.Value)
                            .ToString(CultureInfoUtility.DefaultCultureInfo)
                        : order.Symbol.GetRealPrice(order.Price.Value));
                    query.Add("quantity", isBatch
                        ? order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo)
                        : order.Quantity);
                    break;
                case BinanceFuturesOrderType.MARKET:
                    query.Add("newClientOrderId", order.ClientID);
                    query.Add("quantity", isBatch
                        ? order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo)
                        : order.Quantity);
                    break;
                // STOP is sent as a conditional algo order with `clientAlgoId`, and needs both
                // `StopPrice` and `Price`.
                case BinanceFuturesOrderType.STOP:
                    query.Add("clientAlgoId", order.ClientID);
                    query.Add("algoType", "CONDITIONAL");
                    query.Add("quantity", isBatch
                        ? order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo)
                        : order.Quantity);
                    query.Add("triggerPrice",
                        isBatch
                            ? order.Symbol.GetRealPrice(order.StopPrice.Value)
                                .ToString(CultureInfoUtility.DefaultCultureInfo)
                            : order.Symbol.GetRealPrice(order.StopPrice.Value));
                    query.Add("price",
                        isBatch
                            ? order.Symbol.GetRealPrice(order.Price.Value)
                                .ToString(CultureInfoUtility.DefaultCultureInfo)
                            : order.Symbol.GetRealPrice(order.Price.Value));
                    // `timeInForce` is sent for STOP only when it is FOK; any other value is
                    // omitted.
                    if (order.TimeInForce is TimeInForce.FOK)
                        query.Add("timeInForce", "FOK");
                    break;
                case BinanceFuturesOrderType.STOP_MARKET:
                case BinanceFuturesOrderType.TAKE_PROFIT_MARKET:
                    // An explicit positive quantity wins. With no quantity and `IsPositionClose`,
                    // `closePosition` is sent instead. With neither, the query carries no size
                    // field.
                    if (order.Quantity > 0)
                        query.Add("quantity", isBatch
                            ? order.Quantity.ToString(CultureInfoUtility.DefaultCultureInfo)
                            : order.Quantity);
                    else if (order.IsPositionClose)
                    {
                        query.Add("closePosition", "true");
                        isStopForPositionClose = true;
                    }

                    query.Add("timeInForce", BinanceEnumConverters.ConvertTimeInForce(order.TimeInForce));
                    query.Add("clientAlgoId", order.ClientID);
                    query.Add("algoType", "CONDITIONAL");
                    query.Add("triggerPrice",
                        isBatch
                            ? order.Symbol.GetRealPrice(order.StopPrice.Value)
                                .ToString(CultureInfoUtility.DefaultCultureInfo)
                            : order.Symbol.GetRealPrice(order.StopPrice.Value));
                    break;
            }

            // Reduce-only also applies when the symbol only allows closing, but not alongside
            // `closePosition`. Order types without a case above get only symbol, type, apiKey,
            // side and possibly this flag.
            if (order.ReduceOnly || order.Symbol.Status == TradeStatus.CloseOnly)
            {
                if (isStopForPositionClose == false)
                    query.Add("reduceOnly", "true");
            }

            return query;
        }

        internal void InitializeForTesting(BinanceRestService restService, ConnectionStatus status)
        {
            // Sets the REST service and status directly, bypassing normal connection setup.
            _restService = restService;
            _status = status;
        }

        internal void SocketOnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long receivedAtMs)
        {
            try
            {
                // Reads the value of the event key from the raw UTF-8 bytes without deserializing;
                // messages without that key are ignored.
                var eventType = BinaryPrimitivesUtility.ExtractKeyValueString(BinanceConsts.EventKey, message);
                if (eventType.Length == 0)
                    return;

                // Checks use prefix matching in this order, so the first matching branch wins.
                // Event types that match none fall through and are ignored.
                if (eventType.StartsWith(BinanceConsts.AccountUpdateEventBytes))
                {
                    // Records whether this event arrived while initialization was running.
                    _needReinitialize = _isInitializing;
                    var update = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceFuturesAccountMessage>(
                        message);
                    ProcessOrderWs_OnBinanceAccountUpdate(update);
                    return;
                }

                if (eventType.StartsWith(BinanceConsts.AccountConfigUpdateEventBytes))
                {
                    _needReinitialize = _isInitializing;
                    var update =
                        SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceAccountConfigMessage>(
                            message);
                    // Leverage is applied as a one-item batch for the symbol named in the config
                    // update.
                    UpdateLeverages(new List<(string, int?)>
                        { (update.AccountConfig.Symbol, update.AccountConfig.Leverage) });
                    return;
                }

                if (eventType.StartsWith(BinanceConsts.OrderTradeUpdateEventBytes))
                {
                    _needReinitialize = _isInitializing;
                    var update =
                        SpanJson.JsonSerializer.Generic.Utf8
                            .Deserialize<BinanceFuturesOrderMessage<BinanceFuturesOrderDataMessage>>(message);
                    ProcessOrderWs_OnOrderUpdateMessage(update.UpdateData);
                    return;
                }

                if (eventType.StartsWith(BinanceConsts.AlgoUpdateEventBytes))
                {
                    _needReinitialize = _isInitializing;
                    var update =
                        SpanJson.JsonSerializer.Generic.Utf8
                            .Deserialize<BinanceFuturesOrderMessage<BinanceFuturesAlgoOrderDataMessage>>(message);
                    ProcessOrderWs_OnAlgoOrderUpdateMessage(update.UpdateData);
                    return;
                }

                // Either of two listen-key-expired constants triggers a refresh through the
                // exchange lifecycle; this branch leaves `_needReinitialize` alone.
                if (eventType.StartsWith(BinanceConsts.ListenKeyExpiredEventBytes) ||
                    eventType.StartsWith(BinanceConsts.LISTENKEYEXPIREDEventBytes))
                {
                    var update = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceListenKey>(message);
                    TradingCore.ExchangeStorage[this.ExchangeType].Lifecycle.RefreshExpiredListenKey(update.ListenKey);
                    return;
                }

                if (eventType.StartsWith(BinanceConsts.ConditionalOrderTriggerEventBytes))
                {
                    _needReinitialize = _isInitializing;
                    var update =
                        SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceFuturesOrderRejectMessage>(
                            message);
                    // Reject reasons are matched by text, ignoring case: an exact margin message,
                    // then a position-limit prefix, then anything else. Only the first two carry
                    // error codes and notify both ways; the rest raise a toast with the reason. A
                    // null reason passes the first test, throws in `StartsWith` and ends in the
                    // catch below.
                    if (string.Equals(update.RejectData.Reason, "Margin is insufficient.",
                            System.StringComparison.OrdinalIgnoreCase))
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExtendedOrderRejectedInsufficientBalanceForStopNotification,
                            new object[] { update.RejectData.OrderId, update.RejectData.Symbol });
                        var notification = new NotificationSettings(NotificationType.Both)
                            .WithExchange(ExchangeType)
                            .WithErrorCode(2018);
                        ProgramCore.Notifier.Publish(AppNotification.ExchangeBalanceNotSufficient, notification,
                            update.RejectData.Symbol);
                    }
                    else if (update.RejectData.Reason.StartsWith("Exceeded the maximum allowable position", System.StringComparison.OrdinalIgnoreCase))
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExtendedOrderRejectedForMaxLeverageRatio,
                            new object[] { update.RejectData.OrderId, update.RejectData.Symbol });
                        var notification = new NotificationSettings(NotificationType.Both)
                            .WithExchange(ExchangeType)
                            .WithErrorCode(2027);
                        ProgramCore.Notifier.Publish(AppNotification.ExchangeMaxLeverageRatio, notification,
                            update.RejectData.Symbol);
                    }
                    else
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExtendedOrderRejectedForStopNotification,
                            new object[]
                                { update.RejectData.OrderId, update.RejectData.Symbol, update.RejectData.Reason });
                        var notification = new NotificationSettings(NotificationType.Toast)
                            .WithExchange(ExchangeType);
                        ProgramCore.Notifier.Publish(AppNotification.ExtendedOrderRejectedForStopNotification, notification,
                            update.RejectData.Symbol, update.RejectData.Reason);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including deserialization, is logged with the message decoded as
                // UTF-8 and never rethrown to the socket.
                var messageUtf8 = System.Text.Encoding.UTF8.GetString(message);
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, messageUtf8, ex);
            }
        }

        protected virtual async Task<bool> LoadRiskTiersAsync(
            CancellationTokenSource cancellationTokenSource = null)
        {
            if (!IsRestServiceUsable)
                return false;

            // Without a caller token source, a 5-second watchdog is created, and it is cancelled
            // only if the ADL load fails.
            var watchdogSource = cancellationTokenSource ?? new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var needDisposeSource = cancellationTokenSource is null;
            var adlRanks = await LoadAdlQuantiles(watchdogSource).ConfigureAwait(false);

            if (adlRanks is null)
            {
                if (needDisposeSource)
                    watchdogSource.Cancel();
                return false;
            }

            // ADL levels are applied before the leverage brackets load, and the method's result is
            // the bracket load's result. That load gets the caller's source, which may be null,
            // not the watchdog.
            ApplyAdlUpdate(adlRanks, GetFuturesPositionsSnapshot());
            return await LoadLeverageBracket(cancellationTokenSource).ConfigureAwait(false);
        }

        private static PeriodicSocketSubscriptionArgs CreatePeriodicPingArgs()
        {
            // Builds a GET_PROPERTY request with request id 2, serialized to a UTF-16 string; the
            // 5 is passed on as is.
            var message = new BinanceSocketRequest("GET_PROPERTY", BinanceConsts.PingParams, 2);
            return new PeriodicSocketSubscriptionArgs(
                SpanJson.JsonSerializer.Generic.Utf16.Serialize(message), 5);
        }

        private static byte? GetAdlRiskLevel(
            Dictionary<string, BinanceAdlRank> adlQuantilesBySymbol, Position position)
        {
            // A null cache or a symbol with no rank gives a null level.
            if (adlQuantilesBySymbol == null || !adlQuantilesBySymbol.TryGetValue(position.Symbol.Name,
                    out var adlQuantile))
                return null;

            // If both sides exist, use the side corresponding to the current position.
            var adl = adlQuantile.AdlRank;
            // With `Hedge` set, the side is chosen by position sign (zero counts as long).
            // Otherwise `Both` is used, falling back to the side value. Example: Hedge null, Both
            // 2 gives 2; Hedge set, quantity -1, Short 0 gives 0.
            var quantileValue =
                adl.Hedge.HasValue ? position.Quantity >= 0 ? adl.Long : adl.Short : adl.Both ??
                (position.Quantity >= 0 ? adl.Long : adl.Short);
            return quantileValue.HasValue ? (byte?)NormalizeAdlQuantile(quantileValue.Value) : null;
        }

        private static byte NormalizeAdlQuantile(byte value)
        {
            // Shifts the quantile up by one and caps it at 5: 0 becomes 1, 4 becomes 5, 7 becomes
            // 5. The sum is computed as int, so 255 cannot wrap.
            return (byte)Math.Min(value + 1, 5);
        }

        private void ReplaceAdlCaches(BinanceAdlRank[] adlRanks)
        {
            // Callers hold `_adlRankLock`. A duplicate symbol makes `Add` throw, leaving only the
            // entries added before it.
            _adlRanks.Clear();
            foreach (var adlRank in adlRanks) _adlRanks.Add(adlRank.Symbol, adlRank);
        }

        private void RunAdlMarginRatioJobs()
        {
            if (!IsRestServiceUsable)
            {
                return;
            }

            // Only one scheduler loop runs; a call while the task is still running does nothing.
            using var _ = _adlSchedulerLock.EnterScope();
            if (_adlSchedulerTask?.IsCompleted == false)
                return;

            // The previous source belongs to a finished or absent task, so it can be disposed
            // before being replaced.
            _adlSchedulerTokenSource?.Dispose();
            var cancellationTokenSource = new CancellationTokenSource();
            _adlSchedulerTokenSource = cancellationTokenSource;
            _adlSchedulerTask = Task.Run(() => SchedulerLoopAsync(cancellationTokenSource.Token),
                cancellationTokenSource.Token);
        }

        private void StopAdlMarginRatioJobs()
        {
            CancellationTokenSource cancellationTokenSource;
            Task schedulerTask;

            // The fields are swapped out under the lock so a concurrent start sees no running
            // task, while cancellation happens outside the lock.
            using (_adlSchedulerLock.EnterScope())
            {
                cancellationTokenSource = _adlSchedulerTokenSource;
                schedulerTask = _adlSchedulerTask;
                _adlSchedulerTokenSource = null;
                _adlSchedulerTask = null;
            }

            if (cancellationTokenSource is null)
                return;

            cancellationTokenSource.Cancel();
            if (schedulerTask is null)
            {
                cancellationTokenSource.Dispose();
                return;
            }

            // Never Wait on the scheduler task here :-)
            _ = schedulerTask.ContinueWith(static (_, state) => ((CancellationTokenSource)state).Dispose(),
                cancellationTokenSource, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private async Task SchedulerLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Sets the mark to 1 and reads its old value. A turn rebuilds only when the
                    // mark was 0; while it stays 1 the loop just waits the idle delay.
                    // `RequestAdlRebuild` also sets it to 1, so the loop skips its own rebuild
                    // after a direct one.
                    if (Interlocked.Exchange(ref _adlRebuildMark, 1) == 1)
                        await Task.Delay(TimeSpan.FromMilliseconds(BinanceConsts.SchedulerIdleMs), token);
                    else
                    {
                        await RunAdlRebuildAsync(token);
                        await Task.Delay(BinanceConsts.AdlRebuildIntervalMs, token);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown path.
            }
            finally
            {
                // Clearing this flag on exit lets a later `RequestAdlRebuild` run a direct rebuild
                // again.
                Interlocked.Exchange(ref _adlDirectRebuildRunning, 0);
            }
        }

        private void RequestAdlRebuild()
        {
            Interlocked.Exchange(ref _adlRebuildMark, 1);
            // Only one direct rebuild starts at a time. In this code the flag is cleared only when
            // `SchedulerLoopAsync` exits.
            if (Interlocked.CompareExchange(ref _adlDirectRebuildRunning, 1, 0) != 0)
                return;

            CancellationToken linkedToken;
            using (_adlSchedulerLock.EnterScope())
            {
                // The direct rebuild is tied to the scheduler's token so stopping the jobs also
                // cancels it; with no scheduler it cannot be cancelled.
                linkedToken = _adlSchedulerTokenSource?.Token ?? CancellationToken.None;
            }

            // Fire-and-forget; the caller does not wait for the REST round trip.
            _ = RunAdlRebuildAsync(linkedToken);
        }

        private async Task RunAdlRebuildAsync(CancellationToken token)
        {
            if (!IsRestServiceUsable)
                return;

            // The caller's token is linked with a timeout, so either one ends the request.
            using var watchdogSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            watchdogSource.CancelAfter(TimeSpan.FromSeconds(BinanceConsts.AdlRequestTimeoutSeconds));

            var adlRanks = await LoadAdlQuantiles(watchdogSource).ConfigureAwait(false);
            // A failed load keeps the previous ADL levels and cache.
            if (adlRanks is null)
                return;

            ApplyAdlUpdate(adlRanks, GetFuturesPositionsSnapshot());
        }

        private async Task RefreshPositionsFromAccountAsync(CancellationToken token)
        {
            if (!IsRestServiceUsable)
                return;

            using var watchdogSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            watchdogSource.CancelAfter(TimeSpan.FromSeconds(BinanceConsts.AdlRequestTimeoutSeconds));

            var account = await LoadAccountInformationAsync(watchdogSource).ConfigureAwait(false);
            if (account is null)
                return;

            // Positions that convert to null are dropped by `OfType`, but leverages are still
            // taken from every REST position.
            ApplyPositionsFromRest(account.Positions.Select(x => x.ToPosition(Exchange)).OfType<Position>().ToList(),
                account.Positions.Select(x => (x.Symbol, x.Leverage)).ToList());
        }

        private void ApplyAdlUpdate(BinanceAdlRank[] adlRanks, IReadOnlyCollection<Position> positions)
        {
            List<Position> changedPositions = null;
            // The cache is replaced and levels compared under the same lock, so readers never see
            // ranks from one load mixed with levels from another.
            using (_adlRankLock.EnterScope())
            {
                ReplaceAdlCaches(adlRanks);

                foreach (var position in positions)
                {
                    var adlRiskLevel = GetAdlRiskLevel(_adlRanks, position);
                    // An unchanged level, for example 3 and 3, sends nothing.
                    if (position.AdlRiskLevel == adlRiskLevel)
                        continue;

                    position.AdlRiskLevel = adlRiskLevel;
                    changedPositions ??= [];
                    changedPositions.Add(position);
                }
            }

            if (changedPositions is null)
                return;

            // Bus messages are sent after the lock is released, keyed by the symbol's hash code.
            foreach (var position in changedPositions)
                ProgramCore.BusService.SendMessage(this, typeof(IPositionListener),
                    new PositionChangedMessage(position), position.Symbol.GetHashCode());
        }

        private List<Position> GetFuturesPositionsSnapshot()
        {
            var positions = new List<Position>();
            foreach (var position in Owner.Account.GetPositions())
            {
                // Only open futures positions with a nonzero quantity get ADL levels; closed or
                // flat ones keep whatever level they had.
                if (position.Symbol.Type != SymbolType.Future || position.IsClosed || position.Quantity == 0)
                    continue;
                positions.Add(position);
            }

            return positions;
        }
    }
}
