/*
 * Keeps the account's per-symbol leverage in step with the exchange and cancels several futures
 * orders in one signed REST call. The polling loop runs until its token is cancelled. On each pass
 * it reads symbols from the owner account's positions, loads leverage for each one and, when the
 * value differs, updates the account and sends a LeverageChangedMessage to DomViewModel. The batch
 * cancel sends the orders' exchange IDs and raises a cancelled or cancel-error event for each
 * result item. If the whole request fails, it raises errors for every order in the list, clears
 * their positions' closing flags and records the elapsed time as ping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.TradingSystem.Messages;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading
{
    internal sealed partial class KucoinFuturesUserConnection : KucoinBaseUserConnection
    {
        
        /// <summary>
        /// The loop ends only through the token, either when the loop head sees it is cancelled or
        /// when an awaited call throws OperationCanceledException.
        /// </summary>
        private async Task LeveragePollingLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Symbols are read again on every pass, so positions opened or closed since
                    // the last pass are picked up.
                    var symbols = Owner.Account.GetPositions().Select(position => position.Symbol).ToList();
                    if (symbols.Count == 0)
                    {
                        // With no open positions the loop waits 5 seconds and checks again,
                        // without making any REST call.
                        await Task.Delay(5000, token).ConfigureAwait(false);
                        continue;
                    }

                    foreach (var symbol in symbols)
                    {
                        var positionResponse = await LoadCrossLeverageAsync(symbol, token).ConfigureAwait(false);
                        // A result whose Leverage is -1 is skipped, and so is a null result.
                        if (positionResponse != null && positionResponse!=null && positionResponse.Leverage!=-1)
                        {
                            // The account is updated and the message sent only when the value
                            // changed, so repeated identical polls produce no updates.
                            if(Owner.Account.GetCurrentLeverage(symbol) != positionResponse.Leverage)
                            {
                                Owner.Account.AddOrUpdateLeverage(symbol, null, null, positionResponse.Leverage, false, LeverageSetupType.User);
                                ProgramCore.BusService.SendMessage(this, typeof(DomViewModel), new LeverageChangedMessage(symbol,Owner,positionResponse.Leverage), symbol.GetHashCode());
                            }
                        }
                        // Random.Shared.Next(0, 500) gives a pause of 0 to 499 ms between symbols.
                        await Task.Delay(Random.Shared.Next(0, 500), token).ConfigureAwait(false);
                    }

                    await Task.Delay(5000, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, ex);
                    // This delay uses the token, so a cancellation here throws out of the catch
                    // block, which ends the task instead of breaking the loop.
                    await Task.Delay(5000, token).ConfigureAwait(false);
                }
            }
        }

        private async Task CancelOrdersBatchAsync(List<Order> orders, string? senderID)
        {
            // A null or disposed RestService only logs and returns, so no order receives a
            // cancelled or error event.
            if (RestService?.IsDisposed ?? true)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Kucoin.Futures.CancelOrders", null);
                return;
            }

            var parameters = new Dictionary<string, object>(StringComparer.Ordinal);
            var ordersId = new List<string>(orders.Count);
            foreach (var order in orders)
            {
                ordersId.Add(order.ExchangeOrderID);
            }
            // For two orders the serialized body is {"orderIdsList":["id1","id2"]}, with IDs in
            // the list's order.
            parameters.Add("orderIdsList", ordersId);
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                var json = JsonConvert.SerializeObject(parameters);
                // When this 15-second token fires, the exception that results is not a
                // DefaultRestException, so the general catch marks every order as failed.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var response = await RestService.SendSignedAsync<KucoinRestResponse<KucoinFuturesBatchCanelOrderResponse[]>>(
                   "/api/v1/orders/multi-cancel", 
                   HttpMethod.Delete, 
                   SyncDateTime, 45000, cts.Token,
                   content: json)
               .ConfigureAwait(false);
                // A null Data payload means the request failed as a whole. Throwing here sends
                // control to the DefaultRestException handler for all orders.
                if (response.Data == null)
                {
                    var err = (response.Message ?? string.Empty);
                    throw new DefaultRestException(err)
                    { ApiException = new DefaultApiException(err, response.Code) };
                }
                sw.Stop();
                foreach (var item in response.Data)
                {
                    // Only an item whose Message equals "success", ignoring case, counts as
                    // cancelled. Any other message, including an empty one, is an error.
                    if (!string.IsNullOrWhiteSpace(item.Message) && item.Message.Equals("success", StringComparison.OrdinalIgnoreCase))
                    {
                        RaiseOnOrderCancelled(this, new OrderCancelledEventArgs(item.OrderId, item.ClientOrderId));
                    }
                    else
                    {
                        RaiseOnOrderCancelledError(this, item.ClientOrderId);
                        var err = (item.Message ?? string.Empty);
                        DefaultRestException ex = new DefaultRestException(err);
                        ex.ApiException = new DefaultApiException(err, item.Code);
                        // Failures are matched by ClientOrderId. If no order matches,
                        // ProcessException gets a null order and symbol.
                        var order = orders.Find(ord => ord.ClientID == item.ClientOrderId);
                        ex.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order?.Symbol, order, parameters);
                    }
                }
            }
            catch (DefaultRestException rex)
            {
                sw.Stop();
                foreach (var order in orders)
                {
                    // The elapsed milliseconds are cast to uint and stored on each order.
                    order.Ping = (uint)sw.ElapsedMilliseconds;
                    if (order.Position != null)
                    {
                        // The flag is cleared because the cancel did not take effect.
                        order.Position.IsClosing = false;
                    }
                    RaiseOnOrderCancelledError(this, order.ClientID);
                    rex.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, parameters);
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                foreach (var order in orders)
                {
                    order.Ping = (uint)sw.ElapsedMilliseconds;
                    if (order.Position != null)
                    {
                        order.Position.IsClosing = false;
                    }
                    RaiseOnOrderCancelledError(this, order.ClientID);
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, order.ClientID,
                        Owner.Type, SymbolType, Owner.Settings.Title, ex);
                }
            }
            finally
            {
                // Stop is harmless when the watch is already stopped, so it runs here whichever
                // path was taken.
                sw.Stop();
            }
        }
    }
}
