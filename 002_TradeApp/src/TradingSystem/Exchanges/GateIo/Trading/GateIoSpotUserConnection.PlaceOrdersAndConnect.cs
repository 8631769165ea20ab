/*
 * Places Gate.io spot orders through signed REST calls and manages the private connection for this
 * partial class. Stop-limit orders go to the price-order endpoint and all other orders go to the
 * plain order endpoint. Both paths time the request into Order.Ping and report the outcome through
 * OnOrderPlaced or OnOrderPlacedError. ConnectAsync reloads the account under a cancellation
 * source that each new call replaces. InitPrivateSocketAsync tears the old socket down with
 * CloseAsync before it builds a new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Diagnostics;
using System.Reactive.Disposables;
using Braroro.Utils;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Net;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using SpanJson;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using QRCoder;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading
{
    internal sealed partial class GateIoSpotUserConnection : IExchangeUserConnectionByType
    {
        public async Task PlaceNewOrderAsync(Order order, string senderID)
        {
            // Stop-limit orders need the price-order endpoint, so they are handed off and this
            // method does nothing more.
            if (order.Type is OrderType.StopLimit)
            {
                await PlaceNewTriggerOrderAsync(order, senderID).ConfigureAwait(false);
                return;
            }
            // This is true when the trader service is null or already disposed; the order is then
            // only logged, and no error event is raised.
            if (_currentTraderService?.IsDisposed != false)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{SymbolType}.PlaceNewOrder");
                return;
            }
            // These are declared outside the try so the catch blocks can pass the built query to
            // error handling; it is null if building the query threw.
            Dictionary<string, object>? parameters = null;
            Stopwatch? stopwatch = null;
            try
            {
                parameters = GeneratePlaceOrderQuery(order, order.Symbol.LastTick);
                // Ping measures the signed request only, not the time spent generating the query.
                stopwatch = Stopwatch.StartNew();
                using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // The request is cancelled after 15 seconds. The exchange's numeric order id is
                // reported in invariant format together with the returned text field.
                GateIoSpotOrder result = await _currentTraderService.SendSignedAsync<GateIoSpotOrder>("/api/v4/spot/orders", HttpMethod.Post,
                    SyncDateTime, 45_000, cts.Token, content: parameters).ConfigureAwait(false);
                stopwatch.Stop();
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(result.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), result.Text));
            }
            catch (DefaultRestException rex)
            {
                stopwatch?.Stop();
                // If the failure came before the stopwatch started, Ping falls back to 0.
                order.Ping = (uint?)stopwatch?.ElapsedMilliseconds ?? 0;
                // Resets the closing flag so the position is not left marked as closing by an
                // order that was never placed.
                if (order.Position != null) order.Position.IsClosing = false;
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                // Errors reported by the exchange are handled with the sender id and the request
                // parameters; any other exception below is only logged.
                ProcessDefaultRestException(rex, senderID, order.Symbol, order, parameters);
            }
            catch (Exception ex)
            {
                stopwatch?.Stop();
                order.Ping = (uint?)stopwatch?.ElapsedMilliseconds ?? 0;
                if (order.Position != null) order.Position.IsClosing = false;
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, Exchange.Type,
                    Owner.Settings.Title, order, ex);
            }
        }

        public async Task PlaceNewTriggerOrderAsync(Order order, string senderID)
        {
            if (_currentTraderService?.IsDisposed != false)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{SymbolType}.PlaceNewTriggerOrder");
                return;
            }
            Dictionary<string, object>? parameters = null;
            Stopwatch? stopwatch = null;
            try
            {
                parameters = ToTriggerPlaceOrderQuery(order);
                stopwatch = Stopwatch.StartNew();
                // The semaphore serializes placement together with the id map, so the entry from
                // exchange id to client id exists before OnOrderPlaced is raised. Ping therefore
                // also includes time spent waiting for the semaphore.
                await _listIdSemaphoreSlim.WaitAsync().ConfigureAwait(false);
                long id;
                try
                {
                    using CancellationTokenSource cts1 = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    GateIoBaseTriggerOrder result = await _currentTraderService.SendSignedAsync<GateIoBaseTriggerOrder>("/api/v4/spot/price_orders", HttpMethod.Post,
                        SyncDateTime, 45_000, cts1.Token, content: parameters).ConfigureAwait(false);
                    // Maps the trigger order's exchange id to the local client id; the event below
                    // reports that client id rather than a value from the response.
                    _listIds.Add(result.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), order.ClientID);
                    id = result.Id;
                }
                finally
                {
                    // Releasing in finally keeps a failed request from blocking later trigger
                    // placements.
                    _listIdSemaphoreSlim.Release();
                }
                stopwatch.Stop();
                order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(id.ToString(System.Globalization.CultureInfo.InvariantCulture), order.ClientID));
            }
            catch (DefaultRestException rex)
            {
                stopwatch?.Stop();
                order.Ping = (uint?)stopwatch?.ElapsedMilliseconds ?? 0;
                if (order.Position != null) order.Position.IsClosing = false;
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                ProcessDefaultRestException(rex, senderID, order.Symbol, order, parameters);
            }
            catch (Exception ex)
            {
                stopwatch?.Stop();
                order.Ping = (uint?)stopwatch?.ElapsedMilliseconds ?? 0;
                if (order.Position != null) order.Position.IsClosing = false;
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, Exchange.Type,
                    Owner.Settings.Title, order, ex);
            }
        }

        /// <summary>
        /// Loads the account again after a reconnect and cancels any load still in progress.
        /// Exceptions are absorbed, and Status only changes on success.
        /// </summary>
        public async Task ConnectAsync()
        {
            CancellationToken connectionToken;
            // Cancelling and replacing the source under the lock means a newer ConnectAsync call
            // stops an older account load that is still running.
            lock (_socketLock)
            {
                _subscribeCancellationTokenSource?.Cancel();
                _subscribeCancellationTokenSource?.Dispose();
                _subscribeCancellationTokenSource = new CancellationTokenSource();
                connectionToken = _subscribeCancellationTokenSource.Token;
            }
            bool isConnected = false;
            using CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
            try
            {
                // The pipeline runs InitializeAccountAsync with the linked source; the delegate
                // ignores the token argument the pipeline passes in.
                isConnected = await PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(
                    async token => await InitializeAccountAsync(linkedSource).ConfigureAwait(false),
                    linkedSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled load, for example one replaced by a newer call, is treated as not
                // connected and is not logged.
                isConnected = false;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
                isConnected = false;
            }
            if (isConnected) Status = ConnectionStatus.Connected;
        }

        public async Task<bool> InitPrivateSocketAsync(int reconnectionCount)
        {
            // Closing first detaches handlers and disposes any previous socket, so only the new
            // socket feeds ParseMessage.
            await CloseAsync().ConfigureAwait(false);
            bool result = await InitializeSocketAsync(null).ConfigureAwait(false);
            // The reconnection count is recorded only after a successful init that leaves a socket
            // status object in place.
            if (result && _socketStatus != null)
            {
                _socketStatus.ReconnectionCount = reconnectionCount;
                return true;
            }
            return result;
        }

        public async Task CloseAsync()
        {
            if (_currentSocket != null)
            {
                // Handlers are detached before disposal so events raised while the socket shuts
                // down do not reach this instance.
                _currentSocket.OnMessageReceived -= ParseMessage;
                _currentSocket.OnStatusChanged -= Socket_StateChanged;
                _currentSocket.OnReconnected -= Socket_Opening;
                await _currentSocket.DisposeAsync().ConfigureAwait(false);
                _currentSocket = null;
            }
            _socketStatus?.ResetSocketState();
            _socketStatus?.Dispose();
            // The private status is set to Disconnected even when no socket was open.
            _privateSocketStatus = PrivateSocketStatus.Disconnected;
        }
    }
}
