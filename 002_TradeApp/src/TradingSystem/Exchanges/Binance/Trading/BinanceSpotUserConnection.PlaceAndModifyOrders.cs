/*
 * Places, cancel-replaces and re-creates Binance spot orders through signed REST calls, checks
 * REST reachability, and retries socket subscriptions. ModifyOrders splits a batch: the first
 * market order is cancelled, the others are cancel-replaced in parallel by ModifyOrder, and the
 * market order is then re-created through PlaceNewOrderAsync. Before sending, ModifyOrder
 * registers waited bus messages with Owner under the order ClientIDs. On failure it restores the
 * original prices, clears the position's closing flag, and raises error events before passing the
 * exception to ProcessException or the log. PingRESTServerAsync times a public ping and keeps the
 * BannedUntil/IsBanned state current.
 */
using System.Globalization;
using Avalonia.Media;
using MessagePack;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal partial class BinanceSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
                                                   ISecureConnection, IBusSender
{
   /// <summary>
   /// Replaces one resting order in a single cancelReplace call and reports the cancel leg and the
   /// new leg through separate events.
   /// </summary>
   private async Task ModifyOrder(Order modifiedOrder, List<Order> originalOrders, string? senderID, Guid chainID)
   {
      // A null or disposed service returns here, before any waited message is registered, so
      // nothing is left waiting for this order.
      if (_binanceRestService?.IsDisposed ?? true)
      {
         ProgramCore.LogManager.Logging(
            AppNotification.RestServiceDisposed, $"Binance.{SymbolType}.ModifyOrder", null);
         return;
      }

      Order createOrder = modifiedOrder.Clone(this, true);
      Stopwatch? stopwatch = null;
      Dictionary<string, object?>? query = null;

      // The cancel is registered under the existing ClientID and the modify under the clone's
      // ClientID, so each leg has its own waited entry.
      Owner.AddWaitedMessage(modifiedOrder.ClientID, new BusMessage(this, new OutputCancelOrder
      {
         CancelOrder = modifiedOrder
      }, chainID));
      Owner.AddWaitedMessage(createOrder.ClientID, new BusMessage(this, new OutputModifyOrder(createOrder), chainID));

      try
      {
         query = GeneratePlaceOrderQuery(createOrder);
         query.Add("cancelReplaceMode",
            BinanceCancelReplaceMode.STOP_ON_FAILURE);
         // The order to cancel is found by its ClientID, and the same ClientID is reused as the
         // identifier of the cancel itself.
         query.Add("cancelOrigClientOrderId", modifiedOrder.ClientID);
         query.Add("cancelNewClientOrderId", modifiedOrder.ClientID);

         stopwatch = Stopwatch.StartNew();
         // The token stops the client after 15 seconds no matter what the 45000 argument allows.
         using var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

         BinanceSpotReplaceOrderResult? response = await _binanceRestService
                                                         .SendSignedAsync<BinanceSpotReplaceOrderResult>(
                                                            "/api/v3/order/cancelReplace", HttpMethod.Post, SyncDateTime,
                                                            45000, tokenSource.Token,
                                                            query)
                                                         .ConfigureAwait(false);
         stopwatch.Stop();
         // Both orders get the same round-trip time, since one request served both legs.
         modifiedOrder.Ping = createOrder.Ping = (uint) stopwatch.ElapsedMilliseconds;

         if (response != null && response.CancelResult == BinanceOrderOperationResult.SUCCESS)
         {
            // Exchange order IDs are formatted with the invariant culture, so the event text does
            // not depend on the machine's locale.
            OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(response.CancelResponse.OrderID.ToString(CultureInfo.InvariantCulture),
                                                                    response.CancelResponse.ClientOrderID));
            if (response.NewOrderResult == BinanceOrderOperationResult.SUCCESS)
            {
               OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(response.NewOrderResponse.OrderID.ToString(CultureInfo.InvariantCulture),
                                                                  response.NewOrderResponse.ClientOrderID));
            }
            else
            {
               // The cancel has already succeeded at this point, so the exception is processed
               // here and not thrown. The catch block does not run, and the original price is not
               // restored.
               OnOrderPlacedError?.Invoke(this, new OrderIdInfo(createOrder.ExchangeOrderID, createOrder.ClientID));
               string msg = response.NewOrderResponse?.Message ?? string.Empty;
               new DefaultRestException(msg)
               {
                  ApiException = new BinanceAPIException(msg, (int) (response.NewOrderResponse?.Code ?? -1))
               }.ProcessException(
                  ExchangeType, SymbolType.Spot, this, senderID, modifiedOrder.Symbol, modifiedOrder, query,
                  out var correctRequestDateTime
               );
            }
         }
         else
         {
            // This branch runs on a null response or a failed cancel. With STOP_ON_FAILURE nothing
            // new was placed, so it goes to the catch below as a refused request: the original keeps
            // its price and both waited messages are answered. The exchange error code falls back to
            // -1 when no cancel response is present.
            var msg = response?.CancelResponse?.Message ?? string.Empty;
            throw new DefaultRestException(msg)
            {
               ApiException = new BinanceAPIException(msg, (int) (response?.CancelResponse?.Code ?? -1))
            };
         }
      }
      catch (DefaultRestException ex)
      {
         stopwatch?.Stop();
         // The pre-edit price and stop price come from the entry in originalOrders with the same
         // ClientID. If there is no match, the edited values stay on the order.
         Order? original = originalOrders.Find(o => o.ClientID == modifiedOrder.ClientID);
         if (original != null)
         {
            modifiedOrder.Price = original.Price;
            modifiedOrder.StopPrice = original.StopPrice;
         }
         if (modifiedOrder.Position != null)
            modifiedOrder.Position.IsClosing = false;
         // If the query could not be built, the stopwatch is still null and Ping becomes 0.
         modifiedOrder.Ping = createOrder.Ping = (uint) (stopwatch?.ElapsedMilliseconds ?? 0);
         // Both error events are raised because neither the cancel nor the new order took effect.
         OnOrderCancelledError?.Invoke(this, new OrderIdInfo(modifiedOrder.ExchangeOrderID, modifiedOrder.ClientID));
         OnOrderPlacedError?.Invoke(this, new OrderIdInfo(createOrder.ExchangeOrderID, createOrder.ClientID));
         ex.ProcessException(ExchangeType, SymbolType.Spot, this, senderID, modifiedOrder.Symbol, modifiedOrder,
                             query);
      }
      catch (Exception ex)
      {
         // Exceptions other than DefaultRestException are only logged; unlike the case above, the
         // prices are not rolled back.
         stopwatch?.Stop();
         modifiedOrder.Ping = createOrder.Ping = (uint) (stopwatch?.ElapsedMilliseconds ?? 0);
         if (modifiedOrder.Position != null)
            modifiedOrder.Position.IsClosing = false;
         OnOrderCancelledError?.Invoke(this, new OrderIdInfo(modifiedOrder.ExchangeOrderID, modifiedOrder.ClientID));
         OnOrderPlacedError?.Invoke(this, new OrderIdInfo(createOrder.ExchangeOrderID, createOrder.ClientID));
         ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed,
                                        [modifiedOrder, Owner.Type, SymbolType, Owner.Settings.Title], ex);
      }
      finally
      {
         // This runs after every path and writes the same elapsed time again, because the
         // stopwatch is already stopped, or 0 if it was never started.
         stopwatch?.Stop();
         modifiedOrder.Ping = createOrder.Ping = (uint) (stopwatch?.ElapsedMilliseconds ?? 0);
      }
   }
   /// <summary>
   /// Only the first market order found is handled as a cancel followed by a fresh placement; any
   /// later market orders go through cancelReplace like the rest.
   /// </summary>
   public async Task ModifyOrders(List<Order> modifiedOrders, List<Order> originalOrders, string? senderID, Guid chainID)
   {
      Order? first = modifiedOrders.Find(o => o.Type == OrderType.Market);
      Order? createOrder = null;
      if (first != null)
      {
         // The replacement gets a newly generated ClientID and a local timestamp, so it is tracked
         // separately from the cancelled order.
         createOrder = new Order(
            GenerateClientOrderID(), first.Symbol, first.Type,
            first.Side, DateTime.Now
         );
         first.Map(createOrder);
         Owner.AddWaitedMessage(first.ClientID, new BusMessage(this, new OutputModifyOrder(first), chainID));
         Owner.AddWaitedMessage(createOrder.ClientID, new BusMessage(this, new OutputModifyOrder(createOrder), chainID));
         // The cancel is awaited before the loop below starts any cancel-replace task.
         await CancelOrderAsync(first, senderID).ConfigureAwait(false);
      }
      // The 8 is only the starting capacity, not a limit on the batch size.
      List<Task> tasks = new(8);
      foreach (var modifiedOrder in modifiedOrders)
      {
         if (!ReferenceEquals(modifiedOrder, first))
            tasks.Add(ModifyOrder(modifiedOrder, originalOrders, senderID, chainID));
      }
      // The method waits for the cancel-replace tasks only when a market order was taken out;
      // otherwise it returns while they are still running.
      if (createOrder != null)
      {
         await Task.WhenAll(tasks).ConfigureAwait(false);
         // The placement is started without being awaited. Its failures are handled inside
         // PlaceNewOrderAsync.
         _ = PlaceNewOrderAsync(createOrder, senderID);
      }
   }
   /// <summary>
   /// Sends one new order, then reports success with the exchange IDs or reports a placement error.
   /// </summary>
   public async Task PlaceNewOrderAsync(Order order, string? senderID = null)
   {
      if (_binanceRestService?.IsDisposed ?? true)
      {
         ProgramCore.LogManager.Logging(
            AppNotification.RestServiceDisposed, "Binance.Spot.PlaceNewOrder", null);
         return;
      }

      Stopwatch? stopwatch = null;
      Dictionary<string, object?>? query = null;

      try
      {
         query = GeneratePlaceOrderQuery(order);
         stopwatch = Stopwatch.StartNew();
         using var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

         BinanceOrder response = await _binanceRestService
                                       .SendSignedAsync<BinanceOrder>(
                                          "/api/v3/order", HttpMethod.Post, SyncDateTime,
                                          45000, tokenSource.Token,
                                          query)
                                       .ConfigureAwait(false);
         stopwatch.Stop();
         order.Ping = (uint) stopwatch.ElapsedMilliseconds;
         OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(response.OrderID.ToString(CultureInfo.InvariantCulture), response.ClientOrderID));
      }
      catch (DefaultRestException ex)
      {
         stopwatch?.Stop();
         order.Ping = (uint) (stopwatch?.ElapsedMilliseconds ?? 0);
         // The closing flag is cleared so that a failed closing order does not leave the position
         // marked as closing.
         if (order.Position != null)
            order.Position.IsClosing = false;
         OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
         // SymbolType is passed here, whereas ModifyOrder passes SymbolType.Spot explicitly.
         ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, query);
      }
      catch (Exception ex)
      {
         stopwatch?.Stop();
         order.Ping = (uint) (stopwatch?.ElapsedMilliseconds ?? 0);
         if (order.Position != null)
            order.Position.IsClosing = false;
         OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
         ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed,
                                        [Exchange.Type, Owner.Settings.Title, order], ex);
      }
   }
   /// <summary>
   /// Returns the round-trip time in milliseconds, or null when the service is unavailable or the
   /// ping fails.
   /// </summary>
   public async Task<long?> PingRESTServerAsync(bool isLoggable = true)
   {
      if (_binanceRestService?.IsDisposed ?? true)
         return null;

      try
      {
         using CancellationTokenSource tokenSource = new(TimeSpan.FromSeconds(15));
         var stopwatch = Stopwatch.StartNew();
         await _binanceRestService.SendPublicAsync<object>(
            "/api/v3/ping", HttpMethod.Get,
            tokenSource.Token
         ).ConfigureAwait(false);
         stopwatch.Stop();
         // A successful ping clears any recorded ban.
         BannedUntil = null;
         IsBanned = false;
         return stopwatch.ElapsedMilliseconds;
      }
      catch (DefaultRestException ex)
      {
         // For this code, ProcessException runs only while IsBanned is false. The time it returns
         // becomes BannedUntil, and repeated pings during the ban do not process the error again.
         if (ex.ApiException?.Code == -1003)
         {
            if (!IsBanned)
            {
               ex.ProcessException(
                  ExchangeType, SymbolType, this, null, null,
                  null, null, out var datetime
               );
               BannedUntil = datetime;
               IsBanned = true;
            }
         }
         else if (ex.ApiException?.Code != -1099)
         {
            ex.ProcessException(
               ExchangeType, SymbolType, this, null, null,
               null, null, out _
            );
         }
      }
      catch (Exception ex)
      {
         // The isLoggable flag lets callers suppress logging for routine failures that are not
         // DefaultRestException.
         if (isLoggable)
            ProgramCore.LogManager.Logging(AppNotification.ExchangePingFailed,
                                           [Owner.Type, SymbolType, Owner.Settings.Title], ex);
      }
      return null;
   }
   /// <summary>
   /// This is async void, so its exceptions cannot be observed by whoever invokes the callback.
   /// </summary>
   private async void ResendSocketRequests(object? state)
   {
      // The field is read once so that the whole pass works on a single state object, even if the
      // field is replaced meanwhile.
      WebSocketState? webSocketState = _webSocketState;
      if (state is ExchangeWebSocket && webSocketState != null)
      {
         switch (Status)
         {
            case ConnectionStatus.Connecting:
            case ConnectionStatus.Reconnecting:
               // Retries happen only while fewer channels are confirmed than required.
               if (webSocketState.ConfirmedChannels.Count < webSocketState.RequiredChannels.Count)
               {
                  // The check is made before incrementing, so there are four attempts: a count of
                  // 0 becomes 1, then 2, 3 and 4, and a later call with count 4 closes and
                  // disposes the connection instead.
                  if (webSocketState.ReconnectionCount <= 3)
                  {
                     int reconnectionCount = ++webSocketState.ReconnectionCount;
                     if (await ReInitializeSocketAsync(reconnectionCount).ConfigureAwait(false))
                        ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend,
                                                       [ExchangeType, reconnectionCount], null);
                     else HandleReconnectFailure(webSocketState);
                  }
                  else
                  {
                     await CloseAndDisposeAsync().ConfigureAwait(false);
                     HandleReconnectFailure(webSocketState);
                  }
               }
               break;
         }
      }
   }
}
