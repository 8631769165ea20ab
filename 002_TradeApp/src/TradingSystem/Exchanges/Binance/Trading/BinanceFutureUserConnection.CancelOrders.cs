/*
 * Cancels Binance futures orders over signed REST calls and reports each outcome through the
 * OnOrderCancelled and OnOrderCancelledError events. CancelOrderAsync handles one order and picks
 * the plain-order or algo-order endpoint by order type. CancelOrdersAsync sends algo-type orders
 * through CancelOrderAsync one at a time, splits large sets into slices and sends each small set
 * as one batch delete. Both methods write the request round-trip time into each order's Ping.
 * Failures go through the exception's ProcessException or through the log manager.
 */
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading {
    partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender {
        public async Task CancelOrderAsync(Order order, string senderID) {
            // If the REST service is missing or disposed, the attempt is only logged, and neither
            // event is raised for the order.
            if (_restService?.IsDisposed ?? true) {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.CancelOrder", null);
            } else {
                var param = new Dictionary<string, object>(StringComparer.Ordinal)
					{
						{ "symbol", order.Symbol.Name }
					};
                var stopwatch = Stopwatch.StartNew();
                // Ping is cleared first, so a stale time does not stay on the order while the
                // request runs.
                order.Ping = default;
                try {
                    // This 15-second token bounds the wait on the call, separately from the
                    // numeric argument passed alongside it.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    BinanceBaseOrder restOrder;
                    // Limit, Market and LimitGTD orders are deleted on the plain order endpoint,
                    // keyed by origClientOrderId. Every other type is treated as an algo order and
                    // keyed by clientalgoid.
                    switch (order.Type) {
                        case OrderType.Limit:
                        case OrderType.Market:
                        case OrderType.LimitGTD:
                            param.Add("origClientOrderId", order.ClientID);
                            restOrder = await _restService.SendSignedAsync<BinanceOrder>("/fapi/v1/order", HttpMethod.Delete, SyncDateTime, 45000, cts.Token, param).ConfigureAwait(false);
                            break;
                        default:
                            param.Add("clientalgoid", order.ClientID);
                            restOrder = await _restService.SendSignedAsync<BinanceAlgoOrder>("/fapi/v1/algoOrder", HttpMethod.Delete, SyncDateTime, 45000, cts.Token, param).ConfigureAwait(false);
                            break;
                    }

                    stopwatch.Stop();
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;

                    // The cancelled event carries the IDs from the exchange response, not the ones
                    // stored on the local order.
                    OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(restOrder.OrderID.ToString(CultureInfo.InvariantCulture), restOrder.ClientOrderID));

                    // Balances are refreshed after a successful cancel, and the returned value is
                    // discarded.
                    _ = await UpdateAssetsAsync().ConfigureAwait(false);
                } catch (DefaultRestException ex) {
                    stopwatch.Stop();
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    // An "Unknown order" reply means the exchange no longer has the order. It is
                    // marked Cancelled and reported as cancelled with OrderNotExist set, rather
                    // than as an error.
                    if (ex.ApiException?.Message != null && ex.ApiException.Message.Contains("Unknown order", StringComparison.Ordinal)) {
                        order.Status = OrderStatus.Cancelled;
                        OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID) { OrderNotExist = true });
                    } else {
                        OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                    }

                    // Both the "Unknown order" case and other API errors still pass through
                    // ProcessException, with the request parameters attached.
                    ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, param, out _);
                } catch (Exception ex) {
                    stopwatch.Stop();
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    // Non-API failures, such as the 15-second timeout, are logged with the order,
                    // exchange, symbol type and owner title, then reported as a cancel error.
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, new object[] { order, Exchange.Type, SymbolType, Owner.Settings.Title }, ex);
                    OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                } finally {
                    if (stopwatch.IsRunning) {
                        stopwatch.Stop();
                        order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    }
                }
            }
        }

        /// <summary>
        /// Cancels a set of orders that all share the symbol of the first order. Orders without a
        /// position are skipped. Algo orders are cancelled one by one, and plain orders go in batch
        /// calls of at most ten.
        /// </summary>
        public async Task CancelOrdersAsync(List<Order> orders, string senderID) {
            if (orders.Count == 0) {
                return;
            }
            if (_restService?.IsDisposed ?? true) {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.CancelOrders", null);
                return;
            }
            var symbol = orders[0].Symbol;

            // Orders with a null Position are dropped before either path, so they get no request
            // and no event.
            var useFor = orders.Where(w => w.Position != null).ToList();
            // All types other than Market, Limit and LimitGTD take the single-cancel path. Those three
            // types stay in useFor for the batch.
            var futureOrders = useFor.Where(w => w.Type is not (OrderType.Market or OrderType.Limit or OrderType.LimitGTD)).ToArray();
            if (futureOrders.Length != 0) {
                foreach (var futureOrder in futureOrders) {
                    _ = useFor.Remove(futureOrder);
                    CancelOrderAsync(futureOrder, senderID);
                }
            }

            // Only Market, Limit and LimitGTD orders are left here.
            var sOrders = useFor.ToArray();
            if (sOrders.Length == 0) {
                return;
            }
            // Larger sets are cut into slices no bigger than the batch limit, and each slice comes
            // back through this method as a single batch. With a limit of 10, 23 orders give
            // slices 0–9, 10–19 and 20–22. Math.Min keeps the last slice inside the array.
            if (sOrders.Length > BinanceConsts.MaxBatchCancelOrdersCount) {
                for (var i = 0; i < sOrders.Length; i += BinanceConsts.MaxBatchCancelOrdersCount) {
                    CancelOrdersAsync([.. sOrders[i..Math.Min(i + BinanceConsts.MaxBatchCancelOrdersCount, sOrders.Length)]], senderID);
                }

                return;
            }

            var param = new Dictionary<string, object>(StringComparer.Ordinal) {
                { "symbol", symbol.Name },
                { "origClientOrderIdList", $"[{string.Join(',', sOrders.Select(s=>s.ClientID))}]" }
            };
            var stopwatch = Stopwatch.StartNew();
            try {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var result = await _restService.SendSignedAsync<BinanceFuturesModifyOrder[]>("/fapi/v1/batchOrders", HttpMethod.Delete, SyncDateTime, 45000, cts.Token, param).ConfigureAwait(false);
                stopwatch.Stop();
                // Each result is paired with the request order at the same index, so the response
                // is read in request order.
                for (var i = 0; i < result.Length; i++) {
                    var restOrder = result[i];
                    var order = sOrders[i];
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    // A nonzero per-item Code marks only that order as failed. The code is wrapped
                    // in a DefaultRestException so it gets the same handling as a single-cancel
                    // error.
                    if (restOrder.Code != 0) {
                        OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                        var error = new DefaultRestException(restOrder.Message) { ApiException = new BinanceAPIException(restOrder.Message, restOrder.Code) };
                        error.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, param);
                    } else {
                        OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(restOrder.Id.ToString(CultureInfo.InvariantCulture), restOrder.ClientOrderId));
                    }
                }
            } catch (DefaultRestException ex) {
                stopwatch.Stop();
                foreach (var order in sOrders) {
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    // When the whole batch call fails, each order's position has its IsClosing
                    // flag cleared, and every order is reported as a cancel error.
                    if (order.Position != null) {
                        order.Position.IsClosing = false;
                    }

                    OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                    ex.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, param);
                }
            } catch (Exception ex) {
                stopwatch.Stop();
                // On any other failure, every order in the batch gets the elapsed time, an error
                // event and its own log entry.
                foreach (var order in sOrders) {
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, new object[] { order, Exchange.Type, SymbolType, Owner.Settings.Title }, ex);
                }
            } finally {
                if (stopwatch.IsRunning) {
                    stopwatch.Stop();
                }
            }
        }
    }
}
