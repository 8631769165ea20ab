/*
 * Sends futures orders and leverage changes to the Aster REST API as signed requests, rebuilds a
 * position's trade history from paged fills, and detaches the user websocket. PlaceOrders turns
 * the orders into a single batch request. It pairs each result with the order at the same index
 * and raises __OrderPlacingError or __OrderPlaced. Failures that CheckIfNeedReduceRequest accepts
 * are routed to SendReduceRequest. UpdatePositionDataFromTrades pages through LoadTrades until
 * signed trade quantities net to the position size. SetLeverage adds the symbol to WaitedLeverages
 * before the call and removes it on any failure.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading
{
    internal partial class AsterFuturesUserConnection :
        IExchangeUserConnectionByType,
        IRestProvider,
        IAsyncDisposable,
        IAuthorizable,
        IBusSender
    {
        /// <summary>
        /// If baseService is null or disposed, the method only logs and returns, so no events are
        /// raised for any order.
        /// </summary>
        public async Task PlaceOrders(List<Order> orders, string senderID)
        {
            if (baseService?.IsDisposed ?? true)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.PlaceOrders");
                return;
            }

            Stopwatch? stopwatch = null;
            Dictionary<string, object>? parameters = null;

            try
            {
                // Each order becomes its own parameter dictionary. The list is serialized to one
                // JSON string under batchOrders, so the whole batch goes out as a single signed
                // request.
                List<Dictionary<string, object>> batchOrders = new List<Dictionary<string, object>>(orders.Count);
                foreach (Order order in orders)
                {
                    batchOrders.Add(GeneratePlaceOrderQuery(order, Owner.Settings.Credential.APIKey, true, this.Owner.Settings.ConnectionType == UserConnectionType.Wallet));
                }
                var payload = new Dictionary<string, object>(1, StringComparer.OrdinalIgnoreCase)
                {
                    { "batchOrders", JsonSerializer.Generic.Utf16.Serialize(batchOrders) }
                };
                // parameters is declared outside the try so the catch handlers can pass the
                // payload that was sent to ProcessException.
                parameters = payload;
                stopwatch = Stopwatch.StartNew();

                // Only this 15-second token is passed to SendSignedAsync for cancellation.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var batchResult = await baseService.SendSignedAsync<AsterFuturesModifyOrder[]>(
                    "/fapi/v3/batchOrders",
                    HttpMethod.Post,
                    SyncDateTime,
                    45000,
                    timeoutCts.Token,
                    parameters
                ).ConfigureAwait(false);

                stopwatch.Stop();

                // Results are paired with orders by index, so this relies on the response array
                // following request order. The loop runs over batchResult's length, not the orders
                // count.
                for (int i = 0; i < batchResult.Length; i++)
                {
                    var result = batchResult[i];
                    var order = orders[i];

                    // A nonzero Code rejects only this order; other entries in the same batch may
                    // still have succeeded.
                    if (result.Code != 0)
                    {
                        // When the code qualifies for a reduce request, the error is still
                        // processed and the order goes to SendReduceRequest. No
                        // __OrderPlacingError is raised in that case.
                        if (CheckIfNeedReduceRequest(order, Owner.Account, result.Code))
                        {
                            var exception = new DefaultRestException(result.Message)
                            {
                                ApiException = new AsterAPIException(result.Message, result.Code)
                            };
                            exception.ProcessException(this.ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, parameters);
                            SendReduceRequest(order, senderID);
                        }
                        else
                        {
                            __OrderPlacingError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                            var exception = new DefaultRestException(result.Message)
                            {
                                ApiException = new AsterAPIException(result.Message, result.Code)
                            };
                            exception.ProcessException(this.ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, parameters);
                        }
                    }
                    else
                    {
                        // Ping holds the round-trip time of the whole batch, and every successful
                        // order gets the same value.
                        order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                        __OrderPlaced?.Invoke(this, new OrderPlacedEventArgs(result.Id.ToString(CultureInfo.InvariantCulture), result.ClientOrderId));
                    }
                }
            }
            catch (DefaultRestException exception)
            {
                // A DefaultRestException fails the whole batch. Each order is checked against the
                // API code, or -1 when no ApiException is attached.
                stopwatch?.Stop();
                foreach (Order order in orders)
                {
                    order.Ping = (uint)(stopwatch is null ? 0 : stopwatch.ElapsedMilliseconds);
                    if (CheckIfNeedReduceRequest(order, Owner.Account, exception.ApiException?.Code ?? -1))
                    {
                        exception.ProcessException(this.ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, parameters, out _);
                        SendReduceRequest(order, senderID);
                    }
                    else
                    {
                        // On a plain failure the position is no longer marked as closing, before
                        // the error event is raised.
                        if (order.Position != null) order.Position.IsClosing = false;
                        __OrderPlacingError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                        exception.ProcessException(this.ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, parameters, out _);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any other exception fails every order with no reduce path: each one gets an
                // error event and its own log entry.
                stopwatch?.Stop();
                foreach (Order order in orders)
                {
                    order.Ping = (uint)(stopwatch is null ? 0 : stopwatch.ElapsedMilliseconds);
                    if (order.Position != null) order.Position.IsClosing = false;
                    __OrderPlacingError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed,
                        order.ClientID, Owner.Type, this.SymbolType, Owner.Settings.Title, exception: exception);
                }
            }
            finally
            {
                // This runs on every path and overwrites Ping on all orders. If the failure came
                // before the stopwatch started, such as during serialization, Ping is 0.
                stopwatch?.Stop();

                foreach (var o in orders)
                    o.Ping = (uint)(stopwatch is null ? 0 : stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Walks each batch from its last element back, subtracting signed quantities from
        /// position.Quantity until zero is reached. For example, position 5 with Buy 2 then Buy 3:
        /// 5-2=3, then 3-3=0, and the loop stops. Sells count as -1, so they add to the remainder.
        /// </summary>
        protected async Task<bool> UpdatePositionDataFromTrades(Position position, CancellationTokenSource cancellationTokenSource)
        {
            var symbol = position.Symbol;
            long requiredQty = position.Quantity;
            List<Trade> tradesForThisPosition = new List<Trade>();
            // A default fromDate makes the first LoadTrades call pass null as the start.
            DateTime fromDate = default;

            while (true)
            {
                long? fromDateMs = fromDate != default(DateTime)
                    ? DateTimeUtility.ConvertToMilliseconds(fromDate)
                    : null;

                // A null batch means loading failed, and the method returns false without touching
                // the position. An empty batch ends paging.
                var tradeBatch = await LoadTrades(symbol, fromDateMs, cancellationTokenSource).ConfigureAwait(false);
                if (tradeBatch == null)
                    return false;
                if (tradeBatch.Length == 0)
                    break;

                for (int i = tradeBatch.Length - 1; i >= 0; i--)
                {
                    var rawTrade = tradeBatch[i];
                    // Trades stamped exactly at fromDate came back again at the page boundary and
                    // are skipped.
                    if (fromDate.Equals(rawTrade.DateTime))
                        continue;

                    var trade = AsterTradeMapper.ToTrade(rawTrade, this.Exchange, symbol.Type);
                    // A trade the mapper cannot convert stops the scan of this batch only; paging
                    // then continues from the next timestamp.
                    if (trade == null)
                        break;

                    tradesForThisPosition.Add(trade);

                    var direction = trade.Side == OrderSide.Sell ? -1 : 1;
                    requiredQty -= trade.Quantity * direction;

                    if (requiredQty == 0)
                        break;
                }

                if (requiredQty == 0)
                    break;

                // stop if same ms (else infinite loop)
                if (tradeBatch[0].DateTime == fromDate)
                    break;

                // The next page starts at the timestamp of the batch's first element.
                fromDate = tradeBatch[0].DateTime;
            }

            // If the trades never net to zero, the position is restored manually and true is still
            // returned. Only a failed load returns false.
            if (requiredQty != 0)
            {
                position.RestorePositionManually();
                ProgramCore.LogManager.Logging(AppNotification.RestorePositionTradeFailed, symbol.Name);
                return true;
            }

            // Trades were collected newest first. Reversing them replays oldest first, after
            // Quantity and UnrealizedPnl are reset, so AddTrade rebuilds the position from zero.
            tradesForThisPosition.Reverse();
            position.Quantity = 0;
            position.UnrealizedPnl = decimal.Zero;
            foreach (var trade in tradesForThisPosition)
                position.AddTrade(trade);

            return true;
        }

        public async Task<bool> SetLeverage(global::Braroro.Enums.SymbolType symbolType, Symbol symbol, object? leverage, CancellationTokenSource? cancellationTokenSource = null)
        {
            if (baseService?.IsDisposed ?? true)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.SetLeverage");
                return false;
            }

            try
            {
                // TryAdd keeps any existing entry for the symbol. The stored value is the argument
                // when it is a LeverageSetupType, otherwise default.
                WaitedLeverages.TryAdd(symbol, leverage is TradeApp.Models.TradingSystem.Enums.LeverageSetupType setup ? setup : default);

                // The cast only succeeds for a boxed decimal. Anything else throws into the
                // general catch, which removes the entry and returns false. F0 sends a whole
                // number, so 12.6 becomes "13".
                decimal leverageValue = (decimal)leverage!;
                var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["symbol"] = symbol.Name,
                    ["leverage"] = leverageValue.ToString("F0", CultureInfo.InvariantCulture)
                };

                // A caller-supplied token replaces the 15-second timeout rather than being
                // combined with it.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var result = await baseService.SendSignedAsync<AsterFuturesLeverageResponse>(
                        "/fapi/v3/leverage",
                        HttpMethod.Post,
                        SyncDateTime,
                        45000,
                        cancellationTokenSource?.Token ?? timeoutCts.Token,
                        parameters
                ).ConfigureAwait(false);

                // Any non-null response counts as success, and the WaitedLeverages entry stays in
                // place.
                if (result != null)
                    return true;

                WaitedLeverages.Remove(symbol);
                return false;

            }
            catch (DefaultRestException exception)
            {
                WaitedLeverages.Remove(symbol);
                exception.ProcessException(this.Exchange.Type, SymbolType.Future, null, null, null, null, null);
                return false;
            }
            catch (Exception exception)
            {
                WaitedLeverages.Remove(symbol);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, this.Owner.Type, exception, exception: exception);
                return false;
            }
        }

        public async Task CloseUserWebSocket()
        {
            // Handlers are detached before disposal so the socket's events no longer reach this
            // connection. Setting socket to null lets a repeat call return at this guard.
            if (this.socket == null) return;
            socket.OnMessageReceived -= HandleUserData;
            socket.OnStatusChanged -= CB_ExchangeWebSocket_StatusChanged;
            socket.OnReconnected -= CB_ExchangeWebSocket_ConnectionIssueChanged;
            await this.socket.DisposeAsync().ConfigureAwait(false);
            this.socket = null;
        }

    }
}
