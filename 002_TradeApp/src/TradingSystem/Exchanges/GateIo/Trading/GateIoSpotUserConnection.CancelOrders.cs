/*
 * Cancels Gate.io spot orders through signed REST calls and reports each outcome through the
 * connection's cancel events. Single orders go to DELETE /api/v4/spot/orders/{id}, while stop-type
 * orders are sent to DELETE /api/v4/spot/price_orders/{id}. A list of orders goes in one POST to
 * cancel_batch_orders, and per-symbol cancel-all uses either the orders or the price_orders
 * endpoint. Each method first checks that _currentTraderService exists and is not disposed, and
 * limits the call with a 15-second token. On failure, a DefaultRestException goes to
 * ProcessDefaultRestException and any other exception is logged; the order-level methods also set
 * Order.Ping to the measured round-trip milliseconds once the request ends.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reactive.Linq;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
                                                         ISecureConnection, IBusSender {
    /// <summary>Cancels the symbol's open (non-trigger) orders: DELETE /api/v4/spot/orders for its currency pair.</summary>
    private async Task<bool> OnCancelAllOrdersAsync(Symbol symbol, string senderID)
    {
        // A null or disposed REST service ends the call with false and a log entry, so no request
        // is sent and no event is raised.
        if (_currentTraderService is null || _currentTraderService.IsDisposed)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{SymbolType}.CancelAllOrders");
            return false;
        }

        // The symbol's Name is sent unchanged as the currency_pair query value, and the ordinal
        // comparer makes key lookups case-sensitive.
        var parameters = new Dictionary<string, object>(StringComparer.Ordinal) { ["currency_pair"] = symbol.Name };
        try
        {
            // The token stops waiting after 15 seconds, and the using declaration disposes it when
            // control leaves the try block.
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await _currentTraderService.SendSignedAsync<GateIoSpotOrderResult[]>("/api/v4/spot/orders", HttpMethod.Delete, SyncDateTime, 45000,
                cancellationTokenSource.Token, parameters).ConfigureAwait(false);
            // Each returned order becomes an OrderCancelledEventArgs whose exchange ID is its
            // numeric Id as invariant-culture text and whose client ID is its Text field.
            // Subscribers therefore receive the exchange's own list of cancelled orders, not a
            // list kept locally.
            OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(symbol, response.Select(x => new OrderCancelledEventArgs(x.Id.ToString(CultureInfo.InvariantCulture), x.Text))));
            // True means the request succeeded, not that any order was open; an empty response
            // array also returns true.
            return true;
        }
        catch (DefaultRestException exception)
        {
            // The null argument and the query dictionary are passed to the shared handler along
            // with the exception, sender and symbol; the method then falls through to return
            // false.
            ProcessDefaultRestException(exception, senderID, symbol, null, parameters);
        }
        catch (Exception exception)
        {
            // Any other exception is logged with the exchange type, owner title and symbol title,
            // and the method then returns false.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed, [Exchange.Type, Owner.Settings.Title, symbol.Title], exception);
        }

        return false;
    }

    // Cancel all trigger orders
    public async Task<bool> CancelOrdersAsync(string senderID, Symbol symbol) {
        // With ?? true, a null service counts the same as a disposed one, so both cases log and
        // return false here.
        if (_currentTraderService?.IsDisposed ?? true) {
            ProgramCore.LogManager.Logging(notification: AppNotification.RestServiceDisposed, messageParameter: $"GateIO.{SymbolType}.CancelAllTriggerOrders", exception: null);

            return false;
        }

        // Trigger-order cancel-all filters by a "market" key rather than "currency_pair", and
        // gives it the same symbol Name.
        Dictionary<string, object> parameters = new(StringComparer.Ordinal) { { "market", symbol.Name } };

        try {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

            // The DELETE goes to the price_orders endpoint with the market filter as its query and
            // no body; the response lists the cancelled trigger orders.
            GateIoSpotTriggerOrder[] response = await _currentTraderService
                                               .SendSignedAsync<GateIoSpotTriggerOrder[]>(requestUri: "/api/v4/spot/price_orders",
                                                                                          httpMethod: HttpMethod.Delete,
                                                                                          syncDateTime: SyncDateTime,
                                                                                          recvWindow: 45000,
                                                                                          token: cts.Token,
                                                                                          query: parameters,
                                                                                          content: null)
                                               .ConfigureAwait(continueOnCapturedContext: false);

            // For a trigger order the client text sits on its nested Order, so a missing nested
            // order gives a null client ID; the ! operator does not change that runtime value.
            OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(symbol: symbol,
                                                                         cancelledOrders: response.Select(selector: x =>
                                                                                                new OrderCancelledEventArgs(
                                                                                                 exchangeOrderID: x.Id.ToString(
                                                                                                     provider: NumberFormatInfo.CurrentInfo),
                                                                                                 clientOrderID: x.Order?.Text!)
                                                                                           )));

            return true;
        } catch (DefaultRestException exc) {
            // The handler gets the market query as its request, so its report reflects what was
            // sent.
            ProcessDefaultRestException(exception: exc,
                                           senderID: senderID,
                                           symbol: symbol,
                                           request: parameters);
        } catch (Exception exc) {
            // This path uses the same notification as the plain cancel-all, so the two cannot be
            // told apart from this log entry alone.
            ProgramCore.LogManager.Logging(notification: AppNotification.ExchangeCancelAllOrdersFailed,
                                           messageParameters: new object[] { Exchange.Type, Owner.Settings.Title, symbol.Title },
                                           exception: exc);
        }

        return false;
    }

    // Cancel order
    public async Task CancelOrderAsync(Order order, string senderID) {
        // Stop-limit, stop-market and stop-loss orders are cancelled by CancelTriggerOrder, which
        // does its own disposal check, so the check below applies only to regular orders.
        if (order.Type is OrderType.StopLimit or OrderType.StopMarket or OrderType.StopLoss) {
            await CancelTriggerOrder(order: order, senderID: senderID).ConfigureAwait(continueOnCapturedContext: false);

            return;
        }

        if (_currentTraderService?.IsDisposed ?? true) {
            ProgramCore.LogManager.Logging(notification: AppNotification.RestServiceDisposed, messageParameter: $"GateIO.{SymbolType}.CancelOrder", exception: null);

            return;
        }

        // The order ID goes in the path and the pair goes in the query, so both must be set on the
        // order.
        Dictionary<string, object> parameters = new(StringComparer.Ordinal) {
                                                                                { "currency_pair",
                                                                                  order.Symbol.Name }
                                                                            };

        // The timer starts before the request so Ping covers the whole signed round trip. Clearing
        // Ping first means an older value is not shown while this request is in flight.
        Stopwatch sw = Stopwatch.StartNew();
        order.Ping = null;

        try {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

            GateIoSpotOrder response = await _currentTraderService
                                            .SendSignedAsync<GateIoSpotOrder>(requestUri:
                                                                              $"/api/v4/spot/orders/{order.ExchangeOrderID}",
                                                                              httpMethod: HttpMethod.Delete,
                                                                              syncDateTime: SyncDateTime,
                                                                              recvWindow: 45000,
                                                                              token: cts.Token,
                                                                              query: parameters,
                                                                              content: null)
                                            .ConfigureAwait(continueOnCapturedContext: false);

            sw.Stop();
            // For example, 230 ms elapsed gives Ping = 230; the long elapsed value is narrowed to
            // uint.
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // The reported IDs come from the exchange response, not from the local order object.
            OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(exchangeOrderID: response.Id.ToString(CultureInfo.InvariantCulture), clientOrderID: response.Text!));
        } catch (DefaultRestException exc) {
            sw.Stop();
            // Ping is recorded on the error paths too, so it reflects the latest attempt whatever
            // its outcome.
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // Already deleted in exchange
            if (exc.ApiException?.Label is not null &&
                exc.ApiException.Label.Contains(value: "ORDER_NOT_FOUND", comparisonType: StringComparison.Ordinal)) {
                // A label containing ORDER_NOT_FOUND (case-sensitive substring match) means the
                // order no longer exists on the exchange. It is marked Cancelled locally and
                // reported as a cancellation with OrderNotExist set, not as an error.
                order.Status = OrderStatus.Cancelled;
                OnOrderCancelled?.Invoke(this,
                                         new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID) {
                                                                               OrderNotExist = true
                                                                           });
            } else {
                // Any other API error is reported as a cancel failure keyed by both the exchange
                // ID and the client ID.
                OnOrderCancelledError?.Invoke(this, new OrderIdInfo(exchangeId: order.ExchangeOrderID, clientOrderId: order.ClientID));
            }

            // The shared handler runs in both branches, after the event, with the order and the
            // query that was sent.
            ProcessDefaultRestException(exception: exc,
                                           senderID: senderID,
                                           symbol: order.Symbol,
                                           order: order,
                                           request: parameters);
        } catch (Exception exc) {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // The exception is logged and then reported as a cancel error; it is not rethrown, so
            // the returned Task completes normally.
            ProgramCore.LogManager.Logging(notification: AppNotification.ExchangeCancelOrderFailed,
                                           messageParameters: new object[] { order, Exchange.Type, SymbolType, Owner.Settings.Title },
                                           exception: exc);
            OnOrderCancelledError?.Invoke(this, new OrderIdInfo(exchangeId: order.ExchangeOrderID, clientOrderId: order.ClientID));
        }
    }

    // Cancel multiple orders
    public async Task CancelOrdersAsync(List<Order> orders, string senderID) {
        if (_currentTraderService?.IsDisposed ?? true) {
            ProgramCore.LogManager.Logging(notification: AppNotification.RestServiceDisposed, messageParameter: $"GateIO.{SymbolType}.CancelOrders", exception: null);

            return;
        }

        // One dictionary is built per order, in list order, so the i-th result can be matched with
        // orders[i] by position.
        List<Dictionary<string, object>> parameters = new(capacity: orders.Count);

        for (int i = 0; i < orders.Count; i++) {
            Order order = orders[index: i];

            // The id field falls back to ClientID when ExchangeOrderID is null, empty or
            // whitespace; for example, ExchangeOrderID "" with ClientID "c-7" sends id "c-7".
            Dictionary<string, object> dict = new(StringComparer.Ordinal) {
                                                                                { "currency_pair",
                                                                                  order.Symbol.Name },
                                                                                {
                                                                                    "id",
                                                                                    string.IsNullOrWhiteSpace(value: order
                                                                                             .ExchangeOrderID)
                                                                                        ? order.ClientID
                                                                                        : order.ExchangeOrderID
                                                                                }
                                                                            };

            // An empty orders list still reaches the request below, with an empty parameter list.
            parameters.Add(item: dict);
        }

        // One stopwatch times the whole batch, so every order handled below gets the same Ping
        // value.
        Stopwatch sw = Stopwatch.StartNew();

        try {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

            // The batch is sent as the POST body with no query string, unlike the single-order
            // DELETE calls.
            GateIoSpotCancelOrderResult[] result = await _currentTraderService
                                                        .SendSignedAsync<GateIoSpotCancelOrderResult[]>(requestUri:
                                                                                                        "/api/v4/spot/cancel_batch_orders",
                                                                                                        httpMethod: HttpMethod
                                                                                                           .Post,
                                                                                                        syncDateTime:
                                                                                                        SyncDateTime,
                                                                                                        recvWindow:
                                                                                                        45000,
                                                                                                        token: cts.Token,
                                                                                                        query: null,
                                                                                                        content: parameters)
                                                        .ConfigureAwait(continueOnCapturedContext: false);

            sw.Stop();

            // The loop runs over the result array and pairs each item with the order at the same
            // index.
            for (int i = 0; i < result.Length; i++) {
                GateIoSpotCancelOrderResult item = result[i];
                Order order = orders[index: i];
                order.Ping = (uint)sw.ElapsedMilliseconds;

                // A failed item raises a cancel error for its order only; the other items in the
                // batch are still processed.
                if (!item.Succeeded) {
                    OnOrderCancelledError?.Invoke(this,
                                            new OrderIdInfo(exchangeId: order.ExchangeOrderID,
                                                            clientOrderId: order.ClientID));

                    // fake exception
                    DefaultRestException exc = new(message: item.ErrorMessage ?? string.Empty) {
                                                                                             ApiException = new
                                                                                                 GateIoApiException(
                                                                                                  item.ErrorMessage,
                                                                                                  0)
                                                                                         };
                    // The whole batch parameter list is forwarded as the request, not just this
                    // order's entry.
                    ProcessDefaultRestException(exception: exc,
                                                   senderID: senderID,
                                                   symbol: order.Symbol,
                                                   order: order,
                                                   request: parameters);
                } else {
                    // Successful items are reported with the order's own local IDs rather than
                    // values read from the result item.
                    OnOrderCancelled?.Invoke(this,
                                             new OrderCancelledEventArgs(exchangeOrderID: order.ExchangeOrderID,
                                                                         clientOrderID: order.ClientID));
                }
            }
        } catch (DefaultRestException exc) {
            sw.Stop();

            // When the whole request fails, every order in the list gets the shared Ping, its
            // position's IsClosing flag cleared, a cancel error event, and its own call to the
            // handler with the same exception.
            foreach (Order order in orders) {
                order.Ping = (uint)sw.ElapsedMilliseconds;
                if (order.Position is not null) {
                    order.Position.IsClosing = false;
                }

                OnOrderCancelledError?.Invoke(this,
                                        new OrderIdInfo(exchangeId: order.ExchangeOrderID, clientOrderId: order.ClientID));

                ProcessDefaultRestException(exception: exc,
                                               senderID: senderID,
                                               symbol: order.Symbol,
                                               order: order,
                                               request: parameters);
            }
        } catch (Exception exc) {
            sw.Stop();

            // The same per-order cleanup runs for any other exception, with one log entry per
            // order instead of the shared handler.
            foreach (Order order in orders) {
                order.Ping = (uint)sw.ElapsedMilliseconds;
                if (order.Position is not null) {
                    order.Position.IsClosing = false;
                }

                OnOrderCancelledError?.Invoke(this,
                                        new OrderIdInfo(exchangeId: order.ExchangeOrderID, clientOrderId: order.ClientID));

                ProgramCore.LogManager.Logging(notification: AppNotification.ExchangeModifyOrderFailed,
                                               messageParameters: new object[] { order.ClientID, Owner.Type, SymbolType, Owner.Settings.Title },
                                               exception: exc);
            }
        }
    }

    // Cancel trigger order
    private async Task CancelTriggerOrder(Order order, string senderID) {
        // Routed calls from CancelOrderAsync reach here without a disposal check of their own, so
        // this check covers them.
        if (_currentTraderService?.IsDisposed ?? true) {
            ProgramCore.LogManager.Logging(notification: AppNotification.RestServiceDisposed, messageParameter: $"GateIO.{SymbolType}.CancelTriggerOrder", exception: null);

            return;
        }

        Stopwatch sw = Stopwatch.StartNew();
        // Ping is cleared before the request for the same reason as in CancelOrderAsync.
        order.Ping = null;

        try {
            // _listIdSemaphoreSlim serializes access to _listIds. The wait sits inside the outer
            // try but before the inner one, so a failing wait reaches the catch blocks without
            // reaching Release.
            await _listIdSemaphoreSlim.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);

            long cancelledTriggerOrderID;

            try {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

                GateIoBaseTriggerOrder response = await _currentTraderService
                                                       .SendSignedAsync<GateIoBaseTriggerOrder>(requestUri:
                                                                                                $"/api/v4/spot/price_orders/{order.ExchangeOrderID}",
                                                                                                httpMethod:
                                                                                                HttpMethod.Delete,
                                                                                                syncDateTime: SyncDateTime,
                                                                                                recvWindow: 45000,
                                                                                                token: cts.Token,
                                                                                                query: null,
                                                                                                content: null)
                                                       .ConfigureAwait(continueOnCapturedContext: false);

                // The cancelled trigger order's exchange ID is recorded together with its client
                // ID while the semaphore is held.
                _listIds.Add(key: response.Id.ToString(provider: CultureInfo.InvariantCulture),
                                              value: order.ClientID);
                // The ID is copied out so the event can be raised after the semaphore is released.
                cancelledTriggerOrderID = response.Id;
            } finally {
                // Releasing in finally keeps a failed request from blocking later trigger-order
                // cancels that wait on the same semaphore.
                _listIdSemaphoreSlim.Release();
            }

            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // The reported exchange ID is the one returned by the DELETE, and the client ID is the
            // local one.
            OnOrderCancelled?.Invoke(this,
                                     new OrderCancelledEventArgs(exchangeOrderID: cancelledTriggerOrderID.ToString(CultureInfo.InvariantCulture),
                                                                 clientOrderID: order.ClientID));
        } catch (DefaultRestException exc) {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // Already deleted in exchange
            if (exc.ApiException?.Label is not null &&
                exc.ApiException.Label.Contains(value: "ORDER_NOT_FOUND", comparisonType: StringComparison.Ordinal)) {
                // As with regular orders, ORDER_NOT_FOUND is treated as already cancelled instead
                // of as a failure.
                order.Status = OrderStatus.Cancelled;
                OnOrderCancelled?.Invoke(this,
                                         new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID) {
                                                                               OrderNotExist = true
                                                                           });
            } else {
                OnOrderCancelledError?.Invoke(this, new OrderIdInfo(exchangeId: order.ExchangeOrderID, clientOrderId: order.ClientID));
            }

            // No query was sent for this call, so an empty string is passed to the handler as the
            // request.
            ProcessDefaultRestException(exception: exc,
                                           senderID: senderID,
                                           symbol: order.Symbol,
                                           order: order,
                                           request: string.Empty);
        } catch (Exception exc) {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            ProgramCore.LogManager.Logging(notification: AppNotification.ExchangeCancelOrderFailed,
                                           messageParameters: new object[] { order, Exchange.Type, SymbolType, Owner.Settings.Title },
                                           exception: exc);
            // The exception is logged and reported, then swallowed, so the caller's await
            // completes normally.
            OnOrderCancelledError?.Invoke(this, new OrderIdInfo(exchangeId: order.ExchangeOrderID, clientOrderId: order.ClientID));
        }
    }
}
