/*
 * Keeps the Binance futures user-data listen key alive, measures REST latency while tracking the
 * exchange's temporary request ban, places orders and loads a symbol's trades into the account's
 * daily trades. Each REST call first checks that `_restService` exists and is not disposed, and
 * gives the request a 15-second timeout. A failed listen-key ping re-authorizes and reconnects the
 * user stream. A failed order placement either hands off to a reduce request or clears the
 * position's closing flag and raises `OnOrderPlacedError`.
 */
using System.Globalization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading
{
    internal partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
    {
        /// <summary>
        /// Returns true if the keep-alive PUT succeeds, or if it fails with a REST exception and
        /// re-authorization then reconnects the user stream. All other outcomes return false. The
        /// key sent is the `listenKey` argument, not `_listenKey`.
        /// </summary>
        public async Task<bool> SendPingListenKeyAsync(string listenKey)
        {
            if (_restService == null || _restService.IsDisposed)
                return false;
            try
            {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));
                await _restService.SendPublicAsync<object>("/fapi/v1/listenKey", HttpMethod.Put, cts.Token, new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "listenKey", listenKey }
                }).ConfigureAwait(false);
                return true;
            }
            //Invalid listenKey
            catch (Models.TradingSystem.DefaultRestException e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangePingListenKeyFailed, [Owner.Type, SymbolType, Owner.Settings.Title], e);
                // The reconnect URL is built from `_listenKey` as read after `AuthorizeAsync`
                // completes, not from the key that failed.
                if (await AuthorizeAsync().ConfigureAwait(false))
                {
                    // If authorization succeeds but there is no user socket or no key, the method
                    // still falls through and returns false.
                    if (_futureUserHandler is { } webSocket && _listenKey?.Key is { } newListenKey)
                    {
                        await webSocket.ReconnectAsync(ConnectionIssueReason.ListenKeyExpired, BinanceConsts.FuturesDefaultUserStreamUrl + newListenKey).ConfigureAwait(false);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangePingListenKeyFailed, [Owner.Type, SymbolType, Owner.Settings.Title], e);
                return false;
            }
        }

        /// <summary>
        /// Returns the round-trip time in milliseconds of a GET ping. It returns null when the
        /// service is missing or the request fails, so a null result never means zero latency.
        /// </summary>
        private async Task<long?> PingOrderAPIAsync(bool isLoggable)
        {
            if (_restService == null || _restService.IsDisposed)
                return null;
            try
            {
                long pingMs;
                using (CancellationTokenSource cts = new(TimeSpan.FromSeconds(15)))
                {
                    // The stopwatch covers only the awaited request, not setting up the token
                    // source.
                    Stopwatch sw = Stopwatch.StartNew();
                    await _restService.SendPublicAsync<object>("/fapi/v1/ping", HttpMethod.Get, cts.Token).ConfigureAwait(false);
                    sw.Stop();
                    pingMs = sw.ElapsedMilliseconds;
                }
                // Any successful ping ends a recorded ban, so trading can resume as soon as the
                // exchange answers again.
                BannedUntil = null;
                IsBanned = false;
                return pingMs;
            }
            //Request weight used. We are temporary banned. Stop ping interface
            catch (Models.TradingSystem.DefaultRestException e)
            {
                switch (e.ApiException?.Code)
                {
                    case -1003:
                        // Only the first -1003 while not banned processes the exception and stores
                        // its `stopTrading` time. Later pings during the ban skip processing, so
                        // `BannedUntil` is not overwritten.
                        if (!IsBanned)
                        {
                            e.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out DateTime? stopTrading);
                            BannedUntil = stopTrading;
                            IsBanned = true;
                        }
                        break;
                    // Code -1099 returns null with no processing or logging.
                    case -1099:
                        break;
                    default:
                        e.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out _);
                        break;
                }
            }
            catch (Exception e)
            {
                // `isLoggable` only silences non-REST failures; REST exceptions are handled above
                // regardless of it.
                if (isLoggable)
                    ProgramCore.LogManager.Logging(AppNotification.ExchangePingFailed, [Owner.Type, SymbolType, Owner.Settings.Title], e);
            }
            return null;
        }

        #region Common REST-methods
        /// <summary>
        /// On success it records the request time in `order.Ping`, raises `OnOrderPlaced` with the
        /// exchange order ID as an invariant-culture string plus the client ID, then refreshes
        /// assets.
        /// </summary>
        public async Task PlaceNewOrderAsync(Order order, string senderID)
        {
            if (_restService == null || _restService.IsDisposed)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Futures.PlaceNewOrder");
                return;
            }
            // Both are declared outside the try so the catch blocks can use them. If the failure
            // happens before timing starts, `sw` stays null and `Ping` becomes 0.
            Stopwatch? sw = null;
            Dictionary<string, object?>? query = null;
            try
            {
                query = GeneratePlaceOrderQuery(order, Owner.Settings.Credential.APIKey, false);
                sw = Stopwatch.StartNew();
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));
                // Limit, Market and LimitGTD go to the regular order endpoint (their query names
                // newClientOrderId). Every other type goes to the algo order endpoint. The cast gives both arms a common
                // result type.
                var createdOrder = order.Type switch
                {
                    OrderType.Limit or OrderType.Market or OrderType.LimitGTD => (BinanceBaseOrder)await _restService.SendSignedAsync<BinanceOrder>("/fapi/v1/order", HttpMethod.Post, SyncDateTime, 45000, cts.Token, query).ConfigureAwait(false),
                    _ => await _restService.SendSignedAsync<BinanceAlgoOrder>("/fapi/v1/algoOrder", HttpMethod.Post, SyncDateTime, 45000, cts.Token, query).ConfigureAwait(false),
                };
                sw.Stop();
                // The cast to uint keeps whole milliseconds; for example, 312 ms stores 312.
                order.Ping = (uint)sw.ElapsedMilliseconds;
                OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(createdOrder.OrderID.ToString(CultureInfo.InvariantCulture), createdOrder.ClientOrderID));
                await UpdateAssetsAsync().ConfigureAwait(false);
            }
            catch (Models.TradingSystem.DefaultRestException e)
            {
                sw?.Stop();
                order.Ping = sw == null ? 0U : (uint)sw.ElapsedMilliseconds;
                //Если заявка была отправлена слишком быстро, тогда необходимо повторить отправку заявки
                if (CheckIfNeedReduceRequest(order, Owner.Account, e.ApiException?.Code ?? -1))
                {
                    e.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, query, out DateTime? _);
                    SendReduceRequest(order, senderID);
                    return;
                }
                // Clearing `IsClosing` lets the position be closed again after the placement
                // failed.
                if (order.Position != null)
                    order.Position.IsClosing = false;
                // The error event carries whatever exchange and client IDs the order held before
                // the call.
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                e.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, query, out _);
            }
            catch (Exception e)
            {
                sw?.Stop();
                order.Ping = sw == null ? 0U : (uint)sw.ElapsedMilliseconds;
                if (order.Position != null)
                    order.Position.IsClosing = false;
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, [Owner.Type, Owner.Settings.Title, order], e);
            }
            finally
            {
                // This runs on every path, including the early return after a reduce request.
                // Stopping an already stopped stopwatch keeps its elapsed time, so `Ping` stays at
                // the measured value.
                sw?.Stop();
                order.Ping = sw == null ? 0U : (uint)sw.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Loads trades with both bounds null, maps each one for this exchange and symbol type, and
        /// skips any the mapper returns as null. If loading returns null, daily trades are left
        /// untouched. An empty array still passes an empty list to `UpdateDailyTrades`.
        /// </summary>
        private async Task SendGetAllUserTradesAsync(Symbol symbol)
        {
            var userTrades = await LoadTrades(symbol, null, null).ConfigureAwait(false);
            if (userTrades != null)
            {
                // The list's capacity is the raw trade count, which is an upper bound since
                // unmapped trades are skipped.
                var trades = new List<Trade>(userTrades.Length);
                foreach (var userTrade in userTrades)
                {
                    var trade = BinanceTradeMapper.ToTrade(userTrade, Exchange, symbol.Type);
                    if (trade == null)
                        continue;
                    trades.Add(trade);
                }
                Owner.Account.UpdateDailyTrades(symbol, trades);
            }
        }
        #endregion


    }
}
