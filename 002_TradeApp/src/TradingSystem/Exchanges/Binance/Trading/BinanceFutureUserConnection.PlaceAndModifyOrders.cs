/*
 * Runs the Binance USD-M futures REST calls for this user connection: server time sync, replacing
 * orders by cancelling and re-placing them, batch price changes on live orders, and a permission
 * check after initialization. RequestPingAsync stores the SyncDateTime that ModifyOrdersAsync
 * passes to its signed request. Before any request goes out, both order methods register waited
 * bus messages with Owner under the caller's chainID. ModifyOrdersAsync reports the result of each
 * order through OnOrderPlaced or OnOrderPlacedError. On every path it resets Ping and
 * ModifyingStatus on all the orders it was given.
 */
#region

using Avalonia.Controls;
using Avalonia.Layout;
using ReactiveUI;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using TradeApp.Core.Bus;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;
using static Avalonia.Controls.Grid;
#endregion

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading
{
    internal partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
    {
        #region HTTP Operations
        /// <summary>
        /// Синхронизация времени сервера
        /// </summary>
        public async Task<SyncDateTime> RequestPingAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            // When the REST service is missing or disposed, no request is made and callers get a
            // default SyncDateTime instead of an exception.
            if(_restService?.IsDisposed ?? true)
            {
                return default;
            }

            try
            {
                //создаём таймаут
                CancellationTokenSource? timeoutCts = cancellationTokenSource == null
                    ? new CancellationTokenSource()
                    : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                try
                {
                    // The 120 second limit is set on the linked source as well, so the request
                    // ends on caller cancellation or after 120 seconds, whichever comes first.
                    timeoutCts.CancelAfter(TimeSpan.FromSeconds(120));
                    BinanceServerTime serverTime = await _restService.SendPublicAsync<BinanceServerTime>("/fapi/v1/time", HttpMethod.Get, timeoutCts.Token).ConfigureAwait(false);
                    // The server time is paired with the local UTC time at which the reply
                    // arrived, and the result is kept on the property for later signed requests.
                    SyncDateTime = new SyncDateTime(serverTime.ServerTime, DateTime.UtcNow, 15000);
                    return SyncDateTime;
                }
                finally
                {
                    // Disposing the linked source also unregisters it from the caller's token.
                    timeoutCts?.Dispose();
                }
            }
            catch(DefaultRestException DefaultRestException)
            {
                // REST errors go through the shared handler with no order context, and the unban
                // date is discarded.
                DefaultRestException.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out DateTime? unbanDate);
                return default;
            }
            catch(Exception ex)
            {
                // Any other failure is logged with the exchange type, symbol type and account
                // title.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
                return default;
            }
        }

        /// <summary>
        /// Выставление списков позиций
        /// </summary>
        public async Task PlaceOrdersAsync(List<Order> orders, string senderID, Guid chainID = default)
        {
            List<Order> modifiedOrders = new(orders.Count);

            foreach(Order order in orders)
            {
                // Each replacement gets a fresh client ID and the current local time, and the
                // original order is then mapped onto it.
                Order modifiedOrder = new(GenerateClientOrderID(), order.Symbol, order.Type, order.Side, DateTime.Now);

                order.Map(modifiedOrder);

                modifiedOrders.Add(modifiedOrder);

                // Old and new client IDs are both registered under the same chainID. For example,
                // three orders give six waited messages, one cancel call for three orders and one
                // post-only place call for three orders.
                Owner.AddWaitedMessage(order.ClientID, new BusMessage(this, new OutputModifyOrder(order), chainID));
                Owner.AddWaitedMessage(modifiedOrder.ClientID, new BusMessage(this, new OutputModifyOrder(modifiedOrder), chainID));
            }

            // The cancellation is awaited first, so the replacements are sent only after the
            // cancel call has returned.
            await CancelOrdersAsync(orders, senderID).ConfigureAwait(false);
            await PlacePostOnlyOrdersAsync(modifiedOrders, senderID).ConfigureAwait(false);
        }

        /// <summary>
        /// Изменение списка ордеров
        /// </summary>
        public async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID = default)
        {
            if(_restService?.IsDisposed ?? true)
            {
                // Order state is left untouched here, so ModifyingStatus is not reset on this
                // path.
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.ModifyLimitOrders");
                return;
            }

            List<Dictionary<string, object>> orders = new(modifiedOrders.Count);
            List<Order> sentOrders = new(modifiedOrders.Count);

            foreach(Order modifiedOrder in modifiedOrders)
            {
                // An order without a price is not sent, not registered and not added to
                // sentOrders, but the finally block still resets it.
                if(modifiedOrder.Price == null) continue;

                Owner.AddWaitedMessage(modifiedOrder.ClientID, new BusMessage(this, new OutputModifyOrder(modifiedOrder), chainID));

                // The quantity sent is remaining plus executed, so Quantity 0.3 with
                // ExecutedQuantity 0.2 sends 0.5. The price is passed through Symbol.GetRealPrice
                // before formatting.
                Dictionary<string, object> order = new(StringComparer.Ordinal)
                {
                    { "orderId", modifiedOrder.ExchangeOrderID },
                    { "origClientOrderId", GuidUtility.GenerateNotCryptoQualityGuid().ToString() },
                    { "symbol", modifiedOrder.Symbol.Name },
                    { "side", BinanceEnumConverters.ConvertOrderSide(modifiedOrder.Side).AsString() },
                    { "quantity", (modifiedOrder.Quantity + modifiedOrder.ExecutedQuantity).ToString(CultureInfoUtility.DefaultCultureInfo) },
                    { "price", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.Price.Value).ToString(CultureInfoUtility.DefaultCultureInfo) },
                };

                orders.Add(order);
                sentOrders.Add(modifiedOrder);
            }

            // The whole list goes as one JSON string in a single batchOrders parameter. An empty
            // list still sends a request.
            Dictionary<string, object> requestParameters = new(StringComparer.Ordinal)
            {
                { "batchOrders", SpanJson.JsonSerializer.Generic.Utf16.Serialize(orders) }
            };
            // The elapsed round-trip time is later stored as each order's Ping.
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    // The request is signed using the stored SyncDateTime and is cancelled after
                    // 15 seconds.
                    BinanceFuturesModifyOrder[] modifiedOrdersResult = await _restService.SendSignedAsync<BinanceFuturesModifyOrder[]>("/fapi/v1/batchOrders", HttpMethod.Put, SyncDateTime, 45000, timeoutCts.Token, requestParameters).ConfigureAwait(false);
                    stopwatch.Stop();

                    // Each result is paired with the order at the same position in the sent batch.
                    for(int i = 0; i < modifiedOrdersResult.Length; i++)
                    {
                        BinanceFuturesModifyOrder modifiedOrder = modifiedOrdersResult[i];
                        Order order = sentOrders[i];
                        // A non-zero Code marks a failure of one item inside a batch whose HTTP
                        // call itself succeeded.
                        if(modifiedOrder.Code != 0)
                        {
                            // Price and StopPrice are restored from the original with the same
                            // ClientID, so the local order again matches the unchanged order on
                            // the exchange.
                            Order? originalOrder = originalOrders.Find(o => o.ClientID == order.ClientID);
                            if(originalOrder != null)
                            {
                                order.Price = originalOrder.Price;
                                order.StopPrice = originalOrder.StopPrice;
                            }
                            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                            // The item's message and code are wrapped in a DefaultRestException,
                            // so per-item errors go through the same handler as whole-request
                            // errors, with the order and the request parameters.
                            new DefaultRestException(modifiedOrder.Message)
                            {
                                ApiException = new BinanceAPIException(modifiedOrder.Message, modifiedOrder.Code),
                            }.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, requestParameters, out DateTime? unbanDate);
                        }
                        else
                        {
                            // The success event carries the exchange order ID and client order ID
                            // taken from the response, not from the local order.
                            order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                            OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(modifiedOrder.Id.ToString(CultureInfo.InvariantCulture), modifiedOrder.ClientOrderId));
                        }
                        order.ModifyingStatus = OrderModifyingStatus.None;
                    }
                }
            }
            catch(DefaultRestException exception)
            {
                stopwatch.Stop();
                // A whole-request failure is applied to every order in modifiedOrders, including
                // those skipped for having no price.
                foreach(Order order in modifiedOrders)
                {
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    // The API code is -1 when the exception carries none. When the check passes,
                    // the error is processed and a reduce request is sent for the order.
                    if(CheckIfNeedReduceRequest(order, Owner.Account, exception.ApiException?.Code ?? -1))
                    {
                        exception.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, requestParameters, out DateTime? unbanDate);
                        SendReduceRequest(order, senderID);
                    }
                    else
                    {
                        // Clearing IsClosing leaves the position no longer marked as closing after
                        // the failed change.
                        if(order.Position != null)
                        {
                            order.Position.IsClosing = false;
                        }
                        OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                        exception.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, requestParameters, out DateTime? unbanDate);
                    }
                }
            }
            catch(Exception exception)
            {
                // Non-REST failures get the same cleanup, but they are only logged per order and
                // never reach ProcessException.
                stopwatch.Stop();
                foreach(Order order in modifiedOrders)
                {
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    if(order.Position != null)
                    {
                        order.Position.IsClosing = false;
                    }
                    OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                    ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed,
                    [
                        order.ClientID, Owner.Type, SymbolType, Owner.Settings.Title,
                    ],
                    exception);
                }
            }
            finally
            {
                // This runs on every path, including the early-failure paths. It overwrites Ping
                // with the final elapsed time and sets ModifyingStatus back to None for all
                // orders.
                stopwatch.Stop();
                foreach(Order order in modifiedOrders)
                {
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    order.ModifyingStatus = OrderModifyingStatus.None;
                }
            }
        }

        public async Task<bool> CheckPermissionsAsync(CancellationTokenSource? cancellationTokenSource = default)
        {
            // If initialization fails, the method returns false at once and
            // _authorizationCheckStarted keeps its current value.
            BinanceInitializationResult BinanceFuturesModifyOrder = await InitializeAsync(cancellationTokenSource).ConfigureAwait(false);
            if(!BinanceFuturesModifyOrder.Result)
            {
                return false;
            }

            Guid chainId = GuidUtility.GenerateNotCryptoQualityGuid();

            // The account is sent to the trading system on the bus under a new chain ID before its
            // stored data is restored.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, chainId);

            Owner.Account.RestoreAccountData(Owner, SymbolType.Future);

            bool permission = Owner.Account.Permissions.HasPermission(SymbolType);
            // Trading is allowed only when the exchange reports CanTrade and the account also has
            // permission for this SymbolType.
            AccountCanTrade = BinanceFuturesModifyOrder.CanTrade && permission;

            // The toast and log fire only when permission exists but the exchange reports the
            // account unable to trade.
            if(!BinanceFuturesModifyOrder.CanTrade && permission)
            {
                ProgramCore.Notifier.Publish(AppNotification.UserConnectionByTypeAccountDisabledByBalanceFutures, new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type), [Owner.Settings.Title]);
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountDisabledByBalanceFutures, [SymbolType, Owner.Type, Owner.Settings.Title]);
            }

            // When trading is possible, the earlier can't-trade critical error is marked resolved.
            if(AccountCanTrade) ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);

            // The return value is true whenever initialization succeeded, even if AccountCanTrade
            // ended up false.
            _authorizationCheckStarted = false;
            return true;
        }
        #endregion
    }
}
