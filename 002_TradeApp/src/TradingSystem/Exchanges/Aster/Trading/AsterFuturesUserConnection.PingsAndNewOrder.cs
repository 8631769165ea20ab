/*
 * Sends the Aster futures account's REST requests for latency pings, listen-key keep-alives and
 * order placement. Each method returns early when baseService is null or disposed, and otherwise
 * sends its request under a 15-second cancellation token. PingAsync times a public ping and keeps
 * IsBanned and BannedUntil in step with the exchange's -1003 code. PingListenKeyAsync renews the
 * listen key, and on a REST error re-authorizes and reconnects the private socket to the field's
 * key. PlaceNewOrderAsync times the signed order request, raises the placed or error event and
 * refreshes assets after success.
 */
using System.Globalization;
using EnumsNET;
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading
{
    internal partial class AsterFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
    {
        /// <summary>
        /// Returns the round-trip time in milliseconds, or null when the service is unavailable or
        /// any exception is caught; only a successful ping clears the ban state.
        /// </summary>
        public async Task<long?> PingAsync(bool isLoggable)
        {
            if (baseService == null || baseService.IsDisposed)
            {
                return null;
            }

            try
            {
                using var pingCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                var pingSw = Stopwatch.StartNew();

                await baseService
                    .SendPublicAsync<dynamic>("/fapi/v3/ping", HttpMethod.Get, pingCts.Token)
                    .ConfigureAwait(false);

                pingSw.Stop();

                BannedUntil = null;
                IsBanned = false;

                return pingSw.ElapsedMilliseconds;
            }
            catch (DefaultRestException drexc)
            {
                // Code -1003 is processed only on the first occurrence, so BannedUntil keeps the
                // value from the first failure until a successful ping resets it.
                if (drexc.ApiException?.Code == -1003)
                {
                    if (!IsBanned)
                    {
                        drexc.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out var bannedUntil);

                        BannedUntil = bannedUntil;
                        IsBanned = true;
                    }
                }
                else if (drexc.ApiException?.Code != -1099)
                {
                    // A null ApiException makes the comparison with -1099 true, so such errors are
                    // processed too; only -1099 is skipped silently.
                    drexc.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out _);
                }
            }
            catch (Exception exc)
            {
                // Non-REST failures are logged only when the caller asks for it; either way the
                // method falls through to return null.
                if (isLoggable)
                {
                    LogManager.Logging(AppNotification.ExchangePingFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exc);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when the listen key was renewed or the socket was reconnected with a key
        /// after re-authorization.
        /// </summary>
        public async Task<bool> PingListenKeyAsync(string listenKey)
        {
            if (baseService == null || baseService.IsDisposed)
            {
                return false;
            }

            try
            {
                using var pingCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                await baseService
                    .SendSignedAsync<dynamic>("/fapi/v3/listenKey", HttpMethod.Put, SyncDateTime, 45000, pingCts.Token, new Dictionary<string, object>(StringComparer.Ordinal) { { "listenKey", listenKey } })
                    .ConfigureAwait(false);

                return true;
            }
            catch (DefaultRestException drexc)
            {
                LogManager.Logging(AppNotification.ExchangePingListenKeyFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, drexc);

                // this.listenKey below is the field, not the parameter, and is read after
                // AuthorizeAsync.
                if (await AuthorizeAsync().ConfigureAwait(false))
                {
                    if (socket is ExchangeWebSocket wsPrivate && this.listenKey?.Key is string newListenKey)
                    {
                        // The socket URL is the default futures URL followed by "/ws/" and the
                        // key.
                        await wsPrivate.ReconnectAsync(ConnectionIssueReason.ListenKeyExpired, AsterConsts.DefaultFuturesSocketUrl + $"/ws/{newListenKey}").ConfigureAwait(false);
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                LogManager.Logging(AppNotification.ExchangePingListenKeyFailed, new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, exc);
            }

            // Reached when re-authorization fails, the socket is not an ExchangeWebSocket, the
            // field holds no key, or a non-REST exception occurred.
            return false;
        }

        /// <summary>
        /// Reports the outcome only through order.Ping, the placed or error events, and
        /// ProcessException or logging; nothing is returned to the caller.
        /// </summary>
        public async Task PlaceNewOrderAsync(Order order, string? senderID)
        {
            if (baseService == null || baseService.IsDisposed)
            {
                LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Futures.PlaceNewOrder");
                return;
            }

            Dictionary<string, object>? query = null;
            Stopwatch? sw = null;

            try
            {
                query = GeneratePlaceOrderQuery(order, Owner.Settings.Credential.APIKey, false, Owner.Settings.ConnectionType == UserConnectionType.Wallet);

                // Timing starts after the query is built, so order.Ping covers only the HTTP
                // request.
                sw = Stopwatch.StartNew();

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var response = await baseService.SendSignedAsync<AsterOrder>("/fapi/v3/order", HttpMethod.Post, SyncDateTime, 45000, cts.Token, query).ConfigureAwait(false);

                sw.Stop();

                order.Ping = (uint?)sw.ElapsedMilliseconds;

                // The numeric exchange order ID is formatted with the invariant culture so the
                // string does not depend on the machine's locale.
                __OrderPlaced?.Invoke(this, new OrderPlacedEventArgs(response.OrderID.ToString(CultureInfo.InvariantCulture), response.ClientOrderID));

                await UpdateAssetsAsync().ConfigureAwait(false);
            }
            catch (DefaultRestException exc)
            {
                sw?.Stop();

                order.Ping = (uint?)(sw?.ElapsedMilliseconds ?? 0);

                // A missing ApiException is passed as -1. On this path the error event is not
                // raised and the position's IsClosing flag is left unchanged.
                if (CheckIfNeedReduceRequest(order, Owner.Account, exc.ApiException?.Code ?? -1))
                {
                    exc.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, query, out _);

                    // Reduce the number of requests
                    SendReduceRequest(order, senderID);

                    return;
                }

                // Clearing IsClosing lets the position be closed again after a failed placement.
                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                __OrderPlacingError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                exc.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, query, out _);
            }
            catch (Exception exc)
            {
                sw?.Stop();

                order.Ping = (uint?)(sw?.ElapsedMilliseconds ?? 0);

                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                __OrderPlacingError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, new object[] { Owner.Type, Owner.Settings.Title, order }, exc);
            }
            finally
            {
                // Runs on every path, including the early return above; if query generation threw,
                // sw is still null and Ping becomes 0.
                sw?.Stop();

                order.Ping = (uint?)(sw?.ElapsedMilliseconds ?? 0);
            }
        }

    }
}
