/*
 * Handles the spot side of a Bybit user connection by sending signed REST requests through the
 * inherited RestService. Bulk cancel and bulk amend start one request per order and run them
 * concurrently. An amend sends only the fields that changed; if the exchange rejects it, the local
 * price and stop price go back to the original values and an error event is raised. Open orders
 * are gathered in three filtered passes, each paged by cursor, and trades are fetched one page per
 * call. Positions are always an empty list for this category.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading
{
    /// <summary>
    /// Spot connection: the category and symbol type it reports select the spot variants of the
    /// shared Bybit requests in the base class.
    /// </summary>
    class BybitSpotUserConnection : BybitBaseUserConnection
    {
        public BybitSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null) : base(owner, handler)
        {
        }

        public override SymbolType SymbolType => SymbolType.Spot;
        /// <summary>
        /// Reports zero batch capacity for amends; ModifyOrdersAsync below sends one amend request
        /// per order.
        /// </summary>
        public override int MaxBatchModifyOrdersCount => 0;


        protected override BybitCategory BybitCategory => BybitCategory.spot;

        /// <summary>
        /// Starts a CancelOrderAsync for every order at once and waits for all of them; an empty
        /// list completes at once. The capacity of 8 is only an initial size.
        /// </summary>
        public override async Task CancelOrdersAsync(List<Order> orders, string senderID)
        {
            var tasks = new List<Task>(8);

            foreach (var order in orders)
            {
                tasks.Add(CancelOrderAsync(order, senderID));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Pairs orders by index, so originalOrders must hold at least as many entries as
        /// modifiedOrders, or indexing throws before any request is awaited.
        /// </summary>
        public override async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
        {
            var tasks = new List<Task>(8);

            for (int i = 0; i < modifiedOrders.Count; i++)
            {
                tasks.Add(ModifyOrderAsync(modifiedOrders[i], originalOrders[i], senderID, chainID));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a single /v5/order/amend request that carries only the values that differ from
        /// originalOrder, then records the round-trip time and the outcome on modifiedOrder.
        /// </summary>
        private async Task ModifyOrderAsync(Order modifiedOrder, Order originalOrder, string? senderID, Guid chainID)
        {
            // When there is no usable REST service, this logs and returns before the waited
            // message is registered, so nothing is left waiting for a reply.
            if (RestService is null || RestService.IsDisposed)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bybit.{SymbolType}.ModifyOrder");
                return;
            }

            // The outgoing modify message is registered under the ClientID before the request is
            // sent.
            Owner.AddWaitedMessage(modifiedOrder.ClientID, new BusMessage(this, new OutputModifyOrder(modifiedOrder), chainID));
            var body = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "category", BybitCategory.AsString() },
                { "symbol", modifiedOrder.Symbol.Name },
                { "orderId", modifiedOrder.ExchangeOrderID }
            };

            // The quantity sent is the order's full size, remaining plus executed: Quantity 3 with
            // ExecutedQuantity 2 is sent as "5".
            if (modifiedOrder.Quantity != originalOrder.Quantity)
            {
                body.Add("qty", (modifiedOrder.Quantity + modifiedOrder.ExecutedQuantity).ToString(Exchange.NumberFormatInfo));
            }

            // For sell stop-market, stop-loss and take-profit orders, qty is set or overwritten to
            // the quantity times the real stop price, even when the quantity did not change:
            // Quantity 2 at stop price 100 gives "200".
            if (modifiedOrder is not null && modifiedOrder.Side == OrderSide.Sell && modifiedOrder.Type is OrderType.StopMarket or OrderType.StopLoss or OrderType.TakeProfit)
            {
                var price = modifiedOrder.Symbol.GetRealPrice(modifiedOrder.StopPrice!.Value);
                body["qty"] = (modifiedOrder.Quantity * price).ToString(Exchange.NumberFormatInfo);
            }

            // The price is formatted with the default culture, not Exchange.NumberFormatInfo like
            // the other numbers.
            if (modifiedOrder.Price.HasValue && modifiedOrder.Price != originalOrder.Price)
            {
                body.Add("price", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.Price.Value).ToString(CultureInfoUtility.DefaultCultureInfo));
            }

            // A trigger price is sent only for stop-type orders, and only when the stop price
            // changed; other order types never carry triggerPrice.
            switch (modifiedOrder.Type)
            {
                case OrderType.StopLimit:
                case OrderType.StopMarket:
                case OrderType.StopLoss:
                case OrderType.TakeProfit:
                    if (modifiedOrder.StopPrice.HasValue && modifiedOrder.StopPrice != originalOrder.StopPrice)
                    {
                        body.Add("triggerPrice", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.StopPrice.Value).ToString(Exchange.NumberFormatInfo));
                    }

                    break;
            }

            // Timing starts after the body is built, so Ping measures only the request, on success
            // and on both failure paths.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(body);
                // The token cancels the request after 15 seconds.
                using var receiveTimeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var response = await RestService.SendSignedAsync<BybitRestResponse<BybitOrderResult>>("/v5/order/amend", HttpMethod.Post, SyncDateTime, 45000, receiveTimeoutCts.Token, content: jsonBody).ConfigureAwait(false);

                stopwatch.Stop();
                modifiedOrder.Ping = (uint)stopwatch.ElapsedMilliseconds;
                modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;

                // A response without a result is turned into DefaultRestException, which the
                // handler below catches, so this case is also rolled back like a rejection.
                var result = response.Result ?? throw new DefaultRestException("Bybit response is missing its result.");
                // Success is reported through the placed event with the exchange order id and
                // client id taken from the response.
                RaiseOnOrderPlaced(this, new OrderPlacedEventArgs(result.OrderId, result.ClientOrderId));
            }
            catch (DefaultRestException ex)
            {
                stopwatch.Stop();
                modifiedOrder.Ping = (uint)stopwatch.ElapsedMilliseconds;
                modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;

                // При любом реджекте откатываем локальные изменения
                modifiedOrder.Price = originalOrder.Price;
                modifiedOrder.StopPrice = originalOrder.StopPrice;
                // Clears the closing flag on the linked position, which would otherwise stay set
                // after a failed amend.
                if (modifiedOrder.Position is not null)
                {
                    modifiedOrder.Position.IsClosing = false;
                }

                // The error event fires before the exception is processed, and the sent body is
                // passed along for that processing.
                RaiseOnOrderPlacedError(this, modifiedOrder.ClientID);
                ex.ProcessException(ExchangeType, SymbolType, this, senderID, modifiedOrder.Symbol, modifiedOrder, body);
            }
            catch (Exception ex)
            {
                // Any other failure gets the same rollback and error event, but is logged as a
                // modify failure instead of going through ProcessException.
                stopwatch.Stop();
                modifiedOrder.Ping = (uint)stopwatch.ElapsedMilliseconds;
                modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;

                // При любом реджекте откатываем локальные изменения
                modifiedOrder.Price = originalOrder.Price;
                modifiedOrder.StopPrice = originalOrder.StopPrice;
                if (modifiedOrder.Position is not null)
                {
                    modifiedOrder.Position.IsClosing = false;
                }

                RaiseOnOrderPlacedError(this, modifiedOrder.ClientID);

                ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, [modifiedOrder, Owner.Type, SymbolType, Owner.Settings.Title], ex);
            }
        }

        /// <summary>
        /// Leverage is ignored. The result is the total balance of the symbol's quote asset in the
        /// Unified account, or null when no such asset exists.
        /// </summary>
        public override decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
        {
            var asset = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Unified);

            return asset?.TotalBalance;
        }

        /// <summary>
        /// Spot has no positions, so this returns an empty list and not null; the loaders in this
        /// file use null to mean failure.
        /// </summary>
        protected override Task<List<BybitPosition>?> LoadPositionsAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            return Task.FromResult<List<BybitPosition>?>([]);
        }

        /// <summary>
        /// Collects plain, TP/SL and stop orders in three passes. If any pass returns null, the
        /// whole load returns null and the passes already loaded are discarded.
        /// </summary>
        protected override async Task<List<BybitOrder>?> LoadOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            List<BybitOrder> allOrders = new(256);

            var orders = await LoadOpenOrdersAsync(null, cancellationTokenSource).ConfigureAwait(false);

            if (orders is null)
                return null;

            allOrders.AddRange(orders);

            orders = await LoadOpenOrdersAsync(BybitOrderFilter.tpslOrder.AsString(), cancellationTokenSource).ConfigureAwait(false);

            if (orders is null)
                return null;

            allOrders.AddRange(orders);

            orders = await LoadOpenOrdersAsync(BybitOrderFilter.StopOrder.AsString(), cancellationTokenSource).ConfigureAwait(false);

            if (orders is null)
                return null;

            allOrders.AddRange(orders);

            return allOrders;
        }

        /// <summary>
        /// Follows NextPageCursor until it is blank and gathers every page. It returns null when
        /// the service is missing or any page request fails.
        /// </summary>
        private async Task<List<BybitOrder>?> LoadOpenOrdersAsync(string? ordersFilter,
            CancellationTokenSource? cancellationTokenSource = null)
        {
            if (RestService is null || RestService.IsDisposed)
                return null;

            // An empty cursor means the first request goes without a cursor parameter.
            var cursor = string.Empty;
            var allOrders = new List<BybitOrder>();

            do
            {
                var response = await LoadOpenOrdersInnerAsync(ordersFilter, cursor, cancellationTokenSource).ConfigureAwait(false);

                if (response is null)
                    return null;

                // This throw happens outside the request's own handlers, so it reaches the caller
                // instead of producing null.
                var result = response.Result ?? throw new DefaultRestException("Bybit response is missing its result.");
                cursor = result.NextPageCursor;
                allOrders.AddRange(result.List);
            }
            while (!string.IsNullOrWhiteSpace(cursor));

            return allOrders;
        }

        /// <summary>
        /// Fetches one page of open orders. Any exception is processed or logged and becomes null.
        /// </summary>
        private async Task<BybitRestResponse<BybitRestMaxtrixResponse<BybitOrder>>?> LoadOpenOrdersInnerAsync(string? ordersFilter,
            string? cursor,
            CancellationTokenSource? cancellationTokenSource = null)
        {
            try
            {
                // Each page holds at most 50 orders.
                var body = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "category", BybitCategory.AsString() },
                    { "limit", 50 }
                };

                if (!string.IsNullOrWhiteSpace(ordersFilter))
                {
                    body.Add("orderFilter", ordersFilter);
                }

                if (!string.IsNullOrWhiteSpace(cursor))
                {
                    body.Add("cursor", cursor);
                }

                // Create a linked token source that combines the provided cancellation token
                // with a timeout to prevent indefinite blocking
                using var receiveTimeoutCts = cancellationTokenSource is null 
                    ? new CancellationTokenSource() 
                    : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                // Set a reasonable timeout (2 minutes) to prevent indefinite blocking
                receiveTimeoutCts.CancelAfter(TimeSpan.FromSeconds(120));
                
                // A GET request, so the parameters travel in the query string rather than in a
                // body.
                return await RestService.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitOrder>>>(
                    "/v5/order/realtime", 
                    HttpMethod.Get, 
                    SyncDateTime, 
                    45000, 
                    receiveTimeoutCts.Token, 
                    query: body
                ).ConfigureAwait(false);
            }
            catch (DefaultRestException ex)
            {
                ex.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
            }

            return null;
        }

        /// <summary>
        /// Returns one page of up to 100 executions for the symbol. The caller pages on by passing
        /// the result's cursor back in. The result is null when the service is missing or the
        /// request fails.
        /// </summary>
        protected override async Task<BybitRestMaxtrixResponse<BybitUserTrade>?> LoadSymbolTradesAsync(Symbol symbol,
            string? cursor = null,
            CancellationTokenSource? cancellationTokenSource = null)
        {
            if (RestService is null || RestService.IsDisposed)
                return null;

            try
            {
                var body = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "symbol", symbol.Name },
                    { "limit", 100 },
                    { "category", BybitCategory.ToString() }
                };

                if (!string.IsNullOrWhiteSpace(cursor))
                {
                    body.Add("cursor", cursor);
                }

                // Create a linked token source that combines the provided cancellation token
                // with a timeout to prevent indefinite blocking
                using var receiveTimeoutCts = cancellationTokenSource is null 
                    ? new CancellationTokenSource() 
                    : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                // Set a reasonable timeout (2 minutes) to prevent indefinite blocking
                receiveTimeoutCts.CancelAfter(TimeSpan.FromSeconds(120));
                
                var response = await RestService.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitUserTrade>>>(
                    "/v5/execution/list", 
                    HttpMethod.Get, 
                    SyncDateTime, 
                    45000, 
                    receiveTimeoutCts.Token, 
                    query: body
                ).ConfigureAwait(false);

                // The result may itself be null if the response carried none; callers must handle
                // that as well as a failed request.
                return response.Result;
            }
            catch (DefaultRestException ex)
            {
                ex.ProcessException(ExchangeType, SymbolType, this);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, [symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title], ex);
            }

            return null;
        }
    }
}
