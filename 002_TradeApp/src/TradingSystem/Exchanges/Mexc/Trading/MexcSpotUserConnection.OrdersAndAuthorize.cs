/*
 * Sends signed REST requests to the exchange's spot API to place a batch of orders, cancel one
 * order or cancel every open order of a symbol, and obtains a listen key through the exchange
 * authorizer. Each order method checks the REST service, builds a parameter dictionary and sends
 * it with a 15-second cancellation token. It then reports the outcome through the placed or
 * cancelled events and their error events. REST exceptions go to OnWebSocketException together
 * with the request parameters, while other exceptions are only logged.
 */
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace TradeApp.TradingSystem.Exchanges.Mexc.Trading;

internal sealed partial class MexcSpotUserConnection : IExchangeUserConnectionByType
{
    private async Task PlaceOrdersAsync(List<Models.TradingSystem.Order> newOrders, string senderID)
    {
        // A null or disposed REST service ends the call before any order gets a client ID and
        // before any event is raised.
        if (_restService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, $"Mexc.{SymbolType}.ModifyOrders");
            return;
        }

        var batchOrderParams = new List<Dictionary<string, object>>(newOrders.Count);
        for (var i = 0; i < newOrders.Count; i++)
        {
            var order = newOrders[i];
            // Every order gets a new client ID, replacing any earlier one, before
            // GetOrderArguments reads it. GuidUtility is used when GenerateClientOrderID returns
            // null.
            order.ClientID = GenerateClientOrderID() ?? GuidUtility.GenerateOrderID();
            var p = GetOrderArguments(order, true);
            batchOrderParams.Add(p);
        }

        var sw = Stopwatch.StartNew();

        try
        {
            // The per-order dictionaries are serialized into one JSON string and sent as the value
            // of the single batchOrders parameter.
            string ordersJson = JsonConvert.SerializeObject(batchOrderParams);

            var param = new Dictionary<string, object>(StringComparer.Ordinal) { { "batchOrders", ordersJson } };
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            MexcSpotBatchResult[] results = await _restService.SendSignedAsync<MexcSpotBatchResult[]>(
                "/api/v3/batchOrders", HttpMethod.Post, SyncDateTime, 45_000, cts.Token, param).ConfigureAwait(false);

            sw.Stop();
            // Results are matched to orders by position, so result i is treated as the answer for
            // newOrders[i].
            for (int i = 0; i < results.Length; i++)
            {
                var result = results[i];
                var order = newOrders[i];

                // A per-item error raises the error event with the IDs from the result. It wraps
                // the message and code in a DefaultRestException and routes it like a
                // request-level failure, and that order's Ping stays unchanged.
                if (result.ErrorCode.HasValue)
                {
                    OnOrderPlacedError?.Invoke(this, new(result.OrderId, result.ClientOrderId));
                    var ex = new DefaultRestException(result.ErrorMessage)
                    {
                        ApiException = new MexcAPIException(result.ErrorMessage, result.ErrorCode.Value)
                    };
                    OnWebSocketException(ex, senderID, order.Symbol, order, batchOrderParams);
                    continue;
                }

                // Ping is the elapsed time of the whole batch request, so every accepted order in
                // one call gets the same value, for example 120 for each.
                order.Ping = (uint)sw.ElapsedMilliseconds;
                OnOrderPlaced?.Invoke(this, new(result.OrderId, result.ClientOrderId));
            }
        }
        catch (DefaultRestException ex)
        {
            // A request-level REST failure marks every order as failed, using each order's stored
            // ExchangeOrderID and the client ID assigned above.
            sw.Stop();
            foreach (var order in newOrders)
            {
                OnOrderPlacedError?.Invoke(this, new(order.ExchangeOrderID, order.ClientID));
                OnWebSocketException(ex, senderID, order.Symbol, order, batchOrderParams);
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            foreach (var order in newOrders)
            {
                OnOrderPlacedError?.Invoke(this, new(order.ExchangeOrderID, order.ClientID));
                // Non-REST failures are logged per order and are not passed to
                // OnWebSocketException.
                LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, order.ClientID, _owner.Type, SymbolType, _owner.Settings.Title, exception: ex);
            }
        }
    }

    public async Task<bool> AuthorizeAsync()
    {
        LogManager.Logging(AppNotification.ListenKeyAuthorizationStarted, Exchange.Type, SymbolType);

        // A previous key is handed back to the authorizer before a new one is requested. If the
        // new request returns null, _listenKey stays null.
        if (_listenKey != null)
        {
            Exchange.Authorizer.RemoveListenKey(this);
        }

        _listenKey = await Exchange.Authorizer.AuthorizeAsync(this).ConfigureAwait(false);
        if (_listenKey == null)
        {
            LogManager.Logging(AppNotification.ListenKeyAuthorizationFailed, Exchange.Type, SymbolType);
            return false;
        }

        // The expiry handler is attached only after authorization succeeds; a null key leaves
        // _listenKey null and returns false.
        _listenKey.OnExpired += OnListenKeyExpired;
        LogManager.Logging(AppNotification.ListenKeyAuthorizationAuthorized, Exchange.Type, SymbolType);
        return true;
    }

    public async Task CancelOrder(Models.TradingSystem.Order order, string senderID)
    {
        if (_restService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, $"Mexc.{SymbolType}.CancelOrder");
            return;
        }

        // The cancel request identifies the order by its exchange ID; the client ID is used only
        // in the raised events.
        var param = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "symbol", order.Symbol.Name },
            { "orderId", order.ExchangeOrderID }
        };

        var sw = Stopwatch.StartNew();
        // Ping is cleared while the request is in flight, and every exit path below sets it again,
        // including the failure paths.
        order.Ping = null;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            MexcSpotOrder response = await _restService.SendSignedAsync<MexcSpotOrder>(
                "/api/v3/order", HttpMethod.Delete, SyncDateTime, 45_000, cts.Token, param).ConfigureAwait(false);

            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;
            // The event carries the order ID returned by the exchange together with the locally
            // held client ID.
            OnOrderCancelled?.Invoke(this, new(response.OrderId, order.ClientID));
        }
        catch (DefaultRestException ex)
        {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;
            OnOrderCancelledError?.Invoke(this, new(order.ExchangeOrderID, order.ClientID));
            OnWebSocketException(ex, senderID, order.Symbol, order, param);
        }
        catch (Exception ex)
        {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;
            LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, order, Exchange.Type, SymbolType, _owner.Settings.Title, exception: ex);
            OnOrderCancelledError?.Invoke(this, new(order.ExchangeOrderID, order.ClientID));
        }
    }

    public async Task<bool> CancelAllOrders(Symbol symbol, string senderID)
    {
        if (_restService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, $"Mexc.{SymbolType}.CancelOrder");
            return false;
        }

        // This dictionary compares keys case-insensitively, unlike the ordinal dictionaries used
        // for the other requests.
        var param = new Dictionary<string, object>(1, StringComparer.OrdinalIgnoreCase)
        {
            { "symbol", symbol.Name },
        };

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            MexcSpotOrder[] response = await _restService.SendSignedAsync<MexcSpotOrder[]>(
                "/api/v3/openOrders", HttpMethod.Delete, SyncDateTime, 45_000, cts.Token, param).ConfigureAwait(false);
            
            // The Select projection is not materialized, so each handler that enumerates it builds
            // new event args. A null ClientOrderId is passed through despite the null-forgiving
            // operator.
            OnOrdersCancelled?.Invoke(this, new(symbol, response.Select(x => new OrderCancelledEventArgs(x.OrderId, x.ClientOrderId!))));
            return true;
        }
        catch (DefaultRestException ex)
        {
            // No single order applies here, so null is passed and the symbol identifies the
            // request.
            OnWebSocketException(ex, senderID, symbol, null, param);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed, Exchange.Type, _owner.Settings.Title, symbol.Title, exception: ex);
        }
        // Any caught failure ends here with false; true is returned only after the cancelled event
        // has been raised.
        return false;
    }
}
