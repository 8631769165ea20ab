/*
 * Sends a Bybit account's linear-futures requests over signed and public v5 REST calls. It cancels
 * and amends orders, singly or in batches of up to ten, sets and reads leverage, loads risk tiers,
 * and pages through open orders, positions and trades by cursor. Results come back in several
 * ways: order events, bus messages to DomViewModel, and fields written onto the passed Order
 * objects (Ping, ModifyingStatus, and prices put back after a failed amend). Position sizing reads
 * two things that must be filled first: the risk-tier cache filled by LoadRiskTiersAsync and the
 * FeeRates table used by GetQMax. The cache is static and shared by every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Enums;
using Braroro.Utils;
using Newtonsoft.Json;
using TradeApp.Core.Bus;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures;
using TradeApp.Models.TradingSystem.Leverages;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Messages;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;

using TradeApp.Core;
internal class BybitFuturesUserConnection : BybitBaseUserConnection
{
    /// <summary>
    /// Risk-tier cache keyed by symbol and shared across all connections of this type.
    /// LoadRiskTiersAsync fills it and CalculateMaxNotional reads it; entries are refreshed once
    /// IsExpired(300000) reports them stale.
    /// </summary>
    private static readonly ConcurrentDictionary<Symbol, BybitRiskLimitCacheItem> s_riskLimit = new();
    /// <summary>
    /// Symbols whose current leverage is being loaded on this connection. LoadCurrentLeverageAsync
    /// adds the symbol on entry and removes it on every exit path, so a second concurrent call for
    /// the same symbol returns false at once instead of issuing a duplicate request.
    /// </summary>
    private readonly ConcurrentDictionary<Symbol, bool> _setLeverages;

    public BybitFuturesUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
        : base(owner, handler)
    {
        _setLeverages = new ConcurrentDictionary<Symbol, bool>();
    }

    public override SymbolType SymbolType => SymbolType.Future;
    /// <summary>
    /// Upper bound on orders per batch cancel or amend request. The splitting loops in
    /// CancelOrdersAsync and ModifyOrdersAsync use it.
    /// </summary>
    public override int MaxBatchModifyOrdersCount => 10;

    protected override BybitCategory BybitCategory => BybitCategory.linear;

    /// <summary>
    /// Unified accounts go through the batch cancel endpoint. Other account types cancel each order
    /// on its own through the inherited CancelOrderAsync and await all of them together.
    /// </summary>
    public override async Task CancelOrdersAsync(List<Order> orders, string senderID)
    {
        if ((Owner.Account as BybitExchangeAccount)!.AccountType == BybitExchangeAccountType.Unified)
        {
            // Splits the list into chunks of MaxBatchModifyOrdersCount. For 23 orders, batches of
            // 10 are sent when the 11th and 21st orders arrive, and the last 3 are sent after the
            // loop. The batch tasks are discarded, not awaited, so this branch finishes before the
            // requests do; results arrive through the cancel events.
            var batchCounter = 0;
            var orderParameters = new List<Order>(MaxBatchModifyOrdersCount);

            foreach (var order in orders)
            {
                // The counter reaches the limit only when the current batch is full. The full
                // batch is sent before the current order is added to a fresh list, so no batch
                // holds more than the limit.
                if (batchCounter == MaxBatchModifyOrdersCount)
                {
                    _ = CancelBatchOrderAsync(orderParameters, senderID);
                    batchCounter = 0;

                    // A new list is needed because the list just handed to CancelBatchOrderAsync
                    // is still being read by that running call.
                    orderParameters = new List<Order>(MaxBatchModifyOrdersCount);
                }

                orderParameters.Add(order);
                batchCounter++;
            }

            // Sends the remaining partial batch. An empty input list sends nothing.
            if (orderParameters.Count > 0)
            {
                _ = CancelBatchOrderAsync(orderParameters, senderID);
            }
        }
        else
        {
            // Each cancel runs at the same time. WhenAll completes when every request has finished
            // and rethrows if any of them threw.
            var tasks = new List<Task>(8);
            foreach (var order in orders)
            {
                tasks.Add(CancelOrderAsync(order, senderID));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// modifiedOrders and originalOrders are paired by index, so originalOrders must hold at least
    /// as many items as modifiedOrders. Every request on either path is fire-and-forget and the
    /// method returns a completed task at once; callers learn outcomes only through the placed and
    /// placed-error events and the fields written onto each order.
    /// </summary>
    public override Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID,
        Guid chainID)
    {
        if ((Owner.Account as BybitExchangeAccount)!.AccountType == BybitExchangeAccountType.Unified)
        {
            // Uses the same chunking as CancelOrdersAsync. Both parallel lists are rotated
            // together so each batch keeps the pairing between modified and original orders.
            var batchCounter = 0;
            var orderParameters = new List<Order>(MaxBatchModifyOrdersCount);
            var origParameters = new List<Order>(MaxBatchModifyOrdersCount);

            for (var i = 0; i < modifiedOrders.Count; i++)
            {
                if (batchCounter == MaxBatchModifyOrdersCount)
                {
                    _ = ModifyBatchOrderAsync(orderParameters, origParameters, senderID, chainID);
                    batchCounter = 0;

                    orderParameters = new List<Order>(MaxBatchModifyOrdersCount);
                    // Both lists are replaced, not cleared, because the previous pair is still
                    // owned by the ModifyBatchOrderAsync call that received it.
                    origParameters = new List<Order>(MaxBatchModifyOrdersCount);
                }

                orderParameters.Add(modifiedOrders[i]);
                origParameters.Add(originalOrders[i]);
                batchCounter++;
            }

            if (orderParameters.Count > 0)
            {
                _ = ModifyBatchOrderAsync(orderParameters, origParameters, senderID, chainID);
            }
        }
        else
        {
            // Non-unified accounts amend each order with its own request, with no batching.
            for (var i = 0; i < modifiedOrders.Count; i++)
            {
                _ = ModifyOrderAsync(modifiedOrders[i], originalOrders[i], senderID, chainID);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true only when the exchange replies with return code 0 and a result. The symbol's
    /// WaitedLeverages entry is added before the request and removed on every failure path. On
    /// success it is left in place.
    /// </summary>
    public override async Task<bool> SetLeverageAsync(Symbol symbol, object leverage,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        var bybitAccount = (BybitUserConnection)Owner;
        try
        {
            // Records the symbol as waiting for a leverage change. TryAdd keeps any entry already
            // present for the symbol. The setup type falls back to User whenever leverage is not a
            // LeverageSetupType.
            bybitAccount.WaitedLeverages.TryAdd(symbol, leverage as LeverageSetupType? ?? LeverageSetupType.User);
            // The caller must pass a boxed decimal, because this unboxing cast throws for any
            // other type. That exception is caught below, logged, and turned into a false result.
            var leverageValue = (decimal)leverage;
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["category"] = BybitCategory.AsString(),
                ["symbol"] = symbol.Name,
                ["buyLeverage"] = leverageValue.ToString("F2", CultureInfo.InvariantCulture),
                ["sellLeverage"] = leverageValue.ToString("F2", CultureInfo.InvariantCulture),
            };

            // The 15-second timeout applies only when the caller gives no token source. A caller
            // token replaces it completely rather than being linked with it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var token = cancellationTokenSource?.Token ?? cts.Token;
            var requestBody = JsonConvert.SerializeObject(parameters);
            var result = await RestService!.SendSignedAsync<BybitRestResponse<BybitFuturesLeverageResponse>>(
                    "/v5/position/set-leverage", HttpMethod.Post,
                    SyncDateTime, 45000, token, content: requestBody)
                .ConfigureAwait(false);

            if (result is { ReturnCode: 0, Result: not null })
            {
                return true;
            }

            // A reply that is not an error but fails the check above is still treated as a
            // failure, so the waiting entry is withdrawn.
            bybitAccount.WaitedLeverages.Remove(symbol);
            return false;
        }
        catch (DefaultRestException ex)
        {
            bybitAccount.WaitedLeverages.Remove(symbol);
            // Code 110012 is replaced by its negative before ProcessException sees it, so that
            // error is reported differently from the raw exchange code.
            if (ex.ApiException?.Code == 110012)
            {
                ex.ApiException!.Code = -110012;
            }

            ex.ProcessException(Owner.Type, SymbolType.Future);
            return false;
        }
        catch (Exception ex)
        {
            bybitAccount.WaitedLeverages.Remove(symbol);
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, new object[] { Owner.Type, ex }, ex);
            return false;
        }
    }

    /// <summary>
    /// Maximum position size at the given leverage, based on the account's total available USD
    /// balance. The result is in quote currency or in contracts, depending on the OrdersInDollars
    /// DOM setting. Returns null when the balance is unknown.
    /// </summary>
    public override decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
    {
        var availableBalance = Owner.Account.TotalAvailableUsdBalance;
        if (availableBalance == null)
        {
            return null;
        }

        return CalculateMaxNotional(symbol, targetLeverage, availableBalance.Value,
            ProgramCore.ConfigManager.DOM.OrdersInDollars);
    }

    /// <summary>
    /// Purchasing power based on the total balance of the symbol's quote asset in the unified asset
    /// slot. A missing asset counts as zero. The result is always in quote currency and is null
    /// when no leverage is given.
    /// </summary>
    public override decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
    {
        if (leverage == null)
        {
            return null;
        }

        var availableBalance = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Unified)?.TotalBalance ??
                               decimal.Zero;
        return CalculateMaxNotional(symbol, leverage.Value, availableBalance, true);
    }

    /// <summary>
    /// A fresh cached entry short-circuits with true and no request. Otherwise the stale entry is
    /// dropped and the tiers are fetched again.
    /// </summary>
    public override async Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (s_riskLimit.TryGetValue(symbol, out var cacheItem) && !cacheItem.IsExpired(300000))
        {
            return true;
        }

        // Removing the entry first means a failed fetch leaves the symbol with no tiers.
        // CalculateMaxNotional then falls back to the fee-based limit alone.
        s_riskLimit.TryRemove(symbol, out _);

        var result = await GetRiskLimitResponseAsync(symbol, cancellationTokenSource: cancellationTokenSource).ConfigureAwait(false);
        if (result is { ReturnCode: 0, Result.List: not null })
        {
            // Another caller may have added an entry for the symbol since the removal above. That
            // entry is reused, and TryAdd's result is ignored.
            if (!s_riskLimit.TryGetValue(symbol, out cacheItem))
            {
                cacheItem = new BybitRiskLimitCacheItem();
                s_riskLimit.TryAdd(symbol, cacheItem);
            }

            cacheItem.LastUpdatedMs = TradingCore.GetFastUnixTimeMs();
            foreach (var analytics in result.Result.List)
            {
                // Tiers are keyed by their MaxLeverage, so a tier whose MaxLeverage is already
                // present in the entry is not added again.
                cacheItem.Tiers.TryAdd(analytics.MaxLeverage, analytics);
            }

            // Tells the DOM view model for this symbol that tiers are available, so it can
            // recompute limits that depend on them.
            ProgramCore.BusService.SendMessage(this, typeof(DomViewModel),
                new RiskTiersLoadedMessage(symbol, Owner), symbol.GetHashCode());
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the position's leverage from the exchange and stores it, capped at the symbol's
    /// maximum. Without a caller token source it makes exactly one attempt. With one, it retries
    /// every two seconds until it succeeds, the token is cancelled, or the unmatched-IP flag is
    /// raised.
    /// </summary>
    public override async Task<bool> LoadCurrentLeverageAsync(Symbol symbol,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        if (!_setLeverages.TryAdd(symbol, true)) return false;

        bool canRemoved;

        // A linked source lets the caller's cancellation stop both the request and the retry
        // delay. This method owns the linked source and disposes it in the finally block.
        var setLeverageTask = cancellationTokenSource != null
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token)
            : new CancellationTokenSource();

        try
        {
            var loadLeverageTaskUsed = cancellationTokenSource != null;

            do
            {
                var response = await GetRequestPositionsAsync(symbol, null, null, setLeverageTask).ConfigureAwait(false);
                // A successful reply with a list returns true even when no position, or no
                // leverage, is present. In that case nothing is stored.
                if (response?.ReturnCode == 0)
                {
                    if (response.Result?.List != null)
                    {
                        var position = response.Result!.List.FirstOrDefault();
                        if (position is { Leverage: not null })
                        {
                            var leverageBounds = Owner.Account.GetLeverageBounds(symbol);
                            // The exchange value is capped at the account's leverage bound. With a
                            // bound of 50 and a reported 100, 50 is stored. The message still
                            // carries the uncapped exchange value.
                            Owner.Account.AddOrUpdateLeverage(symbol, null, null,
                                Math.Min(leverageBounds.MaxLeverage, position.Leverage.Value), false, LeverageSetupType.User);
                            ProgramCore.BusService.SendMessage(this, typeof(DomViewModel),
                                new LeverageChangedMessage(symbol, Owner,
                                    position.Leverage.Value), symbol.GetHashCode());

                            _setLeverages.TryRemove(symbol, out canRemoved);
                            return true;
                        }

                        _setLeverages.TryRemove(symbol, out canRemoved);
                        return true;
                    }
                }

                // GetRequestPositionsAsync sets this flag on the exchange's unmatched-IP error.
                // The flag is consumed here and the connection is marked disconnected, so retries
                // stop instead of repeating the same rejected call.
                if (IsUmatchedIp)
                {
                    IsUmatchedIp = false;
                    Status = ConnectionStatus.Disconnected;
                    _setLeverages.TryRemove(symbol, out canRemoved);
                    return false;
                }

                if (loadLeverageTaskUsed)
                {
                    try
                    {
                        // Cancelling during the delay ends the load with false, and the guard
                        // entry is released.
                        await Task.Delay(TimeSpan.FromSeconds(2), setLeverageTask.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        _setLeverages.TryRemove(symbol, out canRemoved);
                        return false;
                    }
                }
            }
            while (loadLeverageTaskUsed && !setLeverageTask.IsCancellationRequested);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            setLeverageTask.Dispose();
        }

        // Reached after a single failed attempt when no caller token was given, after the loop
        // ends through cancellation, or after a caught OperationCanceledException.
        _setLeverages.TryRemove(symbol, out canRemoved);
        return false;
    }

    /// <summary>
    /// Builds a localized message giving the symbol's minimum quantity and the minimum order value
    /// in USD. Returns null when there is no usable price or no minimum quantity.
    /// </summary>
    internal static string? GetMinNotionalNotification(Order order)
    {
        // The price is taken in this order: limit price, then stop price, then the best bid for
        // buys or the best ask for sells.
        var executionPrice = order.Price ?? order.StopPrice ??
            (order.Side == OrderSide.Buy ? order.Symbol.OrderBook.BestBid : order.Symbol.OrderBook.BestAsk);
        if (executionPrice == 0 || order.Symbol.MinQuantity == decimal.Zero)
        {
            return null;
        }

        var realPrice = order.Symbol.GetRealPrice(executionPrice);
        var minQuantity = order.Symbol.MinQuantity;
        // The real price is multiplied by the minimum quantity and rounded up to a whole number. A
        // minimum of 0.001 at 43210.5 gives 43.2105, which is reported as 44.
        var minNotional = minQuantity * realPrice;
        minNotional = Math.Ceiling(minNotional);
        return string.Format(CultureInfo.CurrentCulture, ProgramCore.Localizer["ExchangeMinNotionalThanUSDErrorNotification"],
            minQuantity.ToString(NumericUtility.InvariantCultureInfo), minNotional.ToString(NumericUtility.InvariantCultureInfo));
    }

    /// <summary>
    /// Open orders are requested once per quote asset, with the asset used as the settle coin, and
    /// every page is collected. Any failed page makes the whole load return null, and pages already
    /// read are discarded. A reply without a result throws, and that exception is not caught here.
    /// </summary>
    protected override async Task<List<BybitOrder>?> LoadOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var accountType = (Owner.Account as BybitExchangeAccount)!.AccountType;
        var symbols = Exchange.MarketDataProvider.Storage.GetSymbols(SymbolType, true);
        var groupedSymbols = symbols.GroupBy(static s => s.QuoteAsset, StringComparer.Ordinal);
        var result = new List<BybitOrder>(256);

        foreach (var currencies in groupedSymbols)
        {
            // Unified accounts skip the USDC settle group entirely, so USDC-settled orders are not
            // loaded for them.
            if (accountType == BybitExchangeAccountType.Unified && string.Equals(currencies.Key, "USDC", StringComparison.Ordinal))
            {
                continue;
            }

            var cursor = string.Empty;
            do
            {
                var response = await GetRequestOpenOrdersAsync(currencies.Key, cursor, cancellationTokenSource).ConfigureAwait(false);
                if (response == null)
                {
                    return null;
                }

                var orders = response.Result ?? throw new DefaultRestException("Bybit response is missing its result.");
                // Paging continues while the exchange returns a non-blank cursor. The first
                // request sends no cursor because an empty one is left out of the query.
                cursor = orders.NextPageCursor;
                result.AddRange(orders.List);
            }
            while (!string.IsNullOrWhiteSpace(cursor));
        }

        return result;
    }

    /// <summary>
    /// Positions are paged per settle coin in the same way as open orders. A missing result on any
    /// page returns null. REST errors are reported through ProcessException, other errors are
    /// logged, and both also return null.
    /// </summary>
    protected override async Task<List<BybitPosition>?> LoadPositionsAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            var accountType = (Owner.Account as BybitExchangeAccount)!.AccountType;
            var symbols = Exchange.MarketDataProvider.Storage.GetSymbols(SymbolType, true);
            var groupedSymbols = symbols.GroupBy(static s => s.QuoteAsset, StringComparer.Ordinal);
            var result = new List<BybitPosition>(256);

            foreach (var currencies in groupedSymbols)
            {
                if (accountType == BybitExchangeAccountType.Unified && string.Equals(currencies.Key, "USDC", StringComparison.Ordinal))
                {
                    continue;
                }

                var cursor = string.Empty;
                do
                {
                    var response = await GetRequestPositionsAsync(null, currencies.Key, cursor, cancellationTokenSource).ConfigureAwait(false);
                    // GetRequestPositionsAsync returns null on most errors, so this check also
                    // covers failed requests, not only empty replies.
                    if (response?.Result == null)
                    {
                        return null;
                    }

                    cursor = response.Result!.NextPageCursor;
                    result.AddRange(response.Result!.List);
                }
                while (!string.IsNullOrWhiteSpace(cursor));
            }

            return result;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadPositionsFailed,
                new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// Returns one page of up to 100 executions for the symbol. The caller passes back
    /// NextPageCursor to read further pages. Returns null when the service is disposed or the
    /// request fails.
    /// </summary>
    protected override async Task<BybitRestMaxtrixResponse<BybitUserTrade>?> LoadSymbolTradesAsync(Symbol symbol,
        string? cursor = null, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        try
        {
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "limit", 100 },
                { "category", BybitCategory.ToString() }
            };
            if (!string.IsNullOrWhiteSpace(cursor))
            {
                parameters.Add("cursor", cursor);
            }
            // The linked source combines the caller's cancellation with the 120-second limit set
            // below. It is always disposed after the request.
            var cancellationToken = cancellationTokenSource != null
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token)
                : new CancellationTokenSource();

            try
            {
                cancellationToken.CancelAfter(TimeSpan.FromSeconds(120));
                var result = await RestService.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitUserTrade>>>(
                        "/v5/execution/list", HttpMethod.Get,
                        SyncDateTime, 45_000, cancellationToken.Token, query: parameters)
                    .ConfigureAwait(false);

                return result.Result;
            }
            finally
            {
                cancellationToken.Dispose();
            }
        }
        catch (DefaultRestException ex)
        {
            // API error 10001 yields null without reporting or logging anything.
            if (ex.ApiException?.Code == 10001)
            {
                return null;
            }

            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed,
                new object[] { symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// Largest position value, in quote currency, that the margin can open after reserving taker
    /// fees. The fee factor is 2 × takerFee × leverage + (1 − takerFee). For margin 1000, leverage
    /// 10, fee 0.00055, price 50000 and step 0.001, the factor is 1.01045. That gives about 197.93
    /// steps, floored to 197, so the result is 0.197 × 50000 = 9850. Returns null when the symbol
    /// has no fee rates.
    /// </summary>
    protected decimal? GetQMax(Symbol symbol, decimal targetLeverage, decimal lastPrice, decimal availableMargin)
    {
        if (!FeeRates.TryGetValue(symbol.Name, out var feeRates))
        {
            return null;
        }

        var maxSafetyFee = (2 * feeRates.TakerFeeRate * targetLeverage) + (1 - feeRates.TakerFeeRate);
        var maxTotalQty = availableMargin * targetLeverage / maxSafetyFee / lastPrice / symbol.StepSize;
        // Flooring to whole quantity steps keeps the result at or below what the margin covers.
        return Math.Floor(maxTotalQty) * symbol.StepSize * lastPrice;
    }

    #region Private Methods

    /// <summary>
    /// Sends a single amend that carries only the fields that changed compared with originalOrder.
    /// On any failure it puts back the original price and stop price, clears the closing flag on
    /// the position, and raises the placed-error event. Both outcomes reset ModifyingStatus and
    /// record the round trip in Ping.
    /// </summary>
    private async Task ModifyOrderAsync(Order modifiedOrder, Order originalOrder, string senderID, Guid chainID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed,
                $"Bybit.{SymbolType}.ModifyOrder", null);
            return;
        }

        // The waiting message is registered under the order's client ID before the request is
        // sent, so an update that arrives on the stream before the REST reply can still be
        // matched.
        Owner.AddWaitedMessage(modifiedOrder.ClientID, new BusMessage(this,
            new OutputModifyOrder(modifiedOrder), chainID));

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal);
        parameters.Add("category", BybitCategory.AsString());
        parameters.Add("symbol", modifiedOrder.Symbol.Name);
        parameters.Add("orderId", modifiedOrder.ExchangeOrderID!);
        if (modifiedOrder.Quantity != originalOrder.Quantity)
        {
            // The quantity sent is the total order size, open plus executed. An order with 3 open
            // and 2 filled is sent as 5.
            parameters.Add("qty", (modifiedOrder.Quantity + modifiedOrder.ExecutedQuantity)
                .ToString(Exchange.NumberFormatInfo));
        }

        if (modifiedOrder.Price != null && modifiedOrder.Price != originalOrder.Price)
        {
            parameters.Add("price", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.Price.Value)
                .ToString(CultureInfoUtility.DefaultCultureInfo));
        }

        // Where a changed stop price goes depends on the order type. Stop-loss orders use
        // stopLoss, take-profit orders use takeProfit, and stop-limit and stop-market orders use
        // triggerPrice. Any other type drops the change.
        if (modifiedOrder.StopPrice != null && modifiedOrder.StopPrice != originalOrder.StopPrice)
        {
            if (modifiedOrder.Type == OrderType.StopLoss)
            {
                parameters.Add("stopLoss",
                    modifiedOrder.Symbol.GetRealPrice(modifiedOrder.StopPrice!.Value)
                        .ToString(Exchange.NumberFormatInfo));
            }
            else if (modifiedOrder.Type == OrderType.TakeProfit)
            {
                parameters.Add("takeProfit",
                    modifiedOrder.Symbol.GetRealPrice(modifiedOrder.StopPrice!.Value)
                        .ToString(Exchange.NumberFormatInfo));
            }
            else if (modifiedOrder.Type is OrderType.StopLimit or OrderType.StopMarket)
            {
                parameters.Add("triggerPrice", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.StopPrice!.Value)
                    .ToString(Exchange.NumberFormatInfo));
            }
        }

        var sw = Stopwatch.StartNew();
        try
        {
            var requestBody = JsonConvert.SerializeObject(parameters);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var result = await RestService.SendSignedAsync<BybitRestResponse<BybitOrderResult>>(
                "/v5/order/amend", HttpMethod.Post, SyncDateTime,
                45000, cts.Token, content: requestBody).ConfigureAwait(false);

            sw.Stop();

            modifiedOrder.Ping = (uint)sw.ElapsedMilliseconds;

            modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;

            // A reply without a result is turned into a DefaultRestException, so the catch below
            // rolls the order back like any other REST error.
            var ord = result.Result ?? throw new DefaultRestException("Bybit response is missing its result.");
            RaiseOnOrderPlaced(this, new OrderPlacedEventArgs(ord.OrderId, ord.ClientOrderId));
        }
        catch (DefaultRestException ex)
        {
            sw.Stop();

            modifiedOrder.Ping = (uint)sw.ElapsedMilliseconds;

            modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;

            modifiedOrder.Price = originalOrder.Price;
            modifiedOrder.StopPrice = originalOrder.StopPrice;

            if (modifiedOrder.Position != null)
            {
                modifiedOrder.Position.IsClosing = false;
            }

            RaiseOnOrderPlacedError(this, modifiedOrder.ClientID);
            ex.ProcessException(ExchangeType, SymbolType, this, senderID, modifiedOrder.Symbol, modifiedOrder, parameters);
        }
        catch (Exception ex)
        {
            sw.Stop();

            modifiedOrder.Ping = (uint)sw.ElapsedMilliseconds;

            modifiedOrder.ModifyingStatus = OrderModifyingStatus.None;
            modifiedOrder.Price = originalOrder.Price;
            modifiedOrder.StopPrice = originalOrder.StopPrice;

            if (modifiedOrder.Position != null)
            {
                modifiedOrder.Position.IsClosing = false;
            }

            RaiseOnOrderPlacedError(this, modifiedOrder.ClientID);
            ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed,
                new object[] { modifiedOrder, Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }
    }

    /// <summary>
    /// Builds one amend-batch request from index-paired lists. Each item has the same change-only
    /// fields as ModifyOrderAsync, but category is set once at the top level. Per-order failures
    /// listed in the reply roll back only that order. A failed request, or a non-zero overall
    /// return code, rolls back every order in the batch.
    /// </summary>
    private async Task ModifyBatchOrderAsync(List<Order> modifiedOrders, List<Order> originalOrders,
        string senderID, Guid chainID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed,
                $"Bybit.{SymbolType}.ModifyOrders", null);
            return;
        }

        var orderParameters = new List<Dictionary<string, object>>(modifiedOrders.Count);
        for (var i = 0; i < modifiedOrders.Count; i++)
        {
            var modifiedOrder = modifiedOrders[i];
            var originalOrder = originalOrders[i];
            // A waiting message is registered for every order before the request is sent, as in
            // the single amend.
            Owner.AddWaitedMessage(modifiedOrder.ClientID, new BusMessage(this,
                new OutputModifyOrder(modifiedOrder), chainID));

            var orderParameter = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", modifiedOrder.Symbol.Name },
                { "orderId", modifiedOrder.ExchangeOrderID! }
            };
            if (modifiedOrder.Quantity != originalOrder.Quantity)
            {
                orderParameter.Add("qty", (modifiedOrder.Quantity + modifiedOrder.ExecutedQuantity)
                    .ToString(Exchange.NumberFormatInfo));
            }

            if (modifiedOrder.Price != null && modifiedOrder.Price != originalOrder.Price)
            {
                orderParameter.Add("price", modifiedOrder.Symbol.GetRealPrice(modifiedOrder.Price.Value)
                    .ToString(CultureInfoUtility.DefaultCultureInfo));
            }

            if (modifiedOrder.StopPrice != null && modifiedOrder.StopPrice != originalOrder.StopPrice)
            {
                if (modifiedOrder.Type == OrderType.StopLoss)
                {
                    orderParameter.Add("stopLoss",
                        modifiedOrder.Symbol.GetRealPrice(modifiedOrder.StopPrice!.Value)
                            .ToString(Exchange.NumberFormatInfo));
                }
                else if (modifiedOrder.Type == OrderType.TakeProfit)
                {
                    orderParameter.Add("takeProfit",
                        modifiedOrder.Symbol.GetRealPrice(modifiedOrder.StopPrice!.Value)
                            .ToString(Exchange.NumberFormatInfo));
                }
                else if (modifiedOrder.Type is OrderType.StopLimit or OrderType.StopMarket)
                {
                    orderParameter.Add("triggerPrice",
                        modifiedOrder.Symbol.GetRealPrice(modifiedOrder.StopPrice!.Value)
                            .ToString(Exchange.NumberFormatInfo));
                }
            }

            orderParameters.Add(orderParameter);
        }

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal);
        parameters.Add("category", BybitCategory.AsString());
        parameters.Add("request", orderParameters);

        var sw = Stopwatch.StartNew();
        try
        {
            var requestBody = JsonConvert.SerializeObject(parameters);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var result = await RestService.SendSignedAsync<BybitRestResponse<BybitList<BybitFuturesBatchOrderResult>,
                BybitList<BybitFuturesBatchResult>>>("/v5/order/amend-batch", HttpMethod.Post, SyncDateTime,
                 45000, cts.Token, content: requestBody).ConfigureAwait(false);

            sw.Stop();

            // A non-zero overall code is thrown so that the catch block applies the rollback to
            // the whole batch.
            if (result.ReturnCode != 0)
            {
                throw new DefaultRestException(result.ReturnMessage)
                {
                    ApiException = new DefaultApiException(result.ReturnMessage, result.ReturnCode)
                };
            }

            var index = 0;
            // The extended-info list is matched to the result list by position, and both are
            // matched to modifiedOrders by position. This relies on the exchange answering in
            // request order.
            var extInfos = result.ExtInfo?.List!.ToArray();
            foreach (var ord in (result.Result ?? throw new DefaultRestException("Bybit response is missing its result.")).List)
            {
                var order = modifiedOrders[index];
                order.ModifyingStatus = OrderModifyingStatus.None;
                order.Ping = (uint)sw.ElapsedMilliseconds;

                var extInfo = extInfos?[index];
                // A non-zero item code means only this order failed. Its prices are restored and
                // the error is reported for this order alone, while the other orders in the batch
                // can still succeed.
                if (extInfo != null && extInfo.Code != 0)
                {
                    order.Price = originalOrders[index].Price;
                    order.StopPrice = originalOrders[index].StopPrice;

                    RaiseOnOrderPlacedError(this, ord.ClientOrderID);
                    new DefaultRestException(extInfo.Message)
                    {
                        ApiException = new BybitAPIException(extInfo.Message, extInfo.Code)
                    }.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, parameters);
                }
                else
                {
                    RaiseOnOrderPlaced(this, new OrderPlacedEventArgs(ord.OrderID, ord.ClientOrderID));
                }

                index++;
            }
        }
        catch (DefaultRestException ex)
        {
            // Every order in the batch gets the same ping and the same rollback, because a
            // request-level failure says nothing about individual orders.
            sw.Stop();
            var index = 0;
            var ping = (uint)sw.ElapsedMilliseconds;

            foreach (var order in modifiedOrders)
            {
                order.Ping = ping;
                order.ModifyingStatus = OrderModifyingStatus.None;
                order.Price = originalOrders[index].Price;
                order.StopPrice = originalOrders[index].StopPrice;

                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                RaiseOnOrderPlacedError(this, order.ClientID);
                ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, parameters);

                index++;
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            var index = 0;
            var ping = (uint)sw.ElapsedMilliseconds;

            foreach (var order in modifiedOrders)
            {
                order.Ping = ping;
                order.ModifyingStatus = OrderModifyingStatus.None;
                order.Price = originalOrders[index].Price;
                order.StopPrice = originalOrders[index].StopPrice;

                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                RaiseOnOrderPlacedError(this, order.ClientID);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed,
                    new object[] { order.ClientID, Owner.Type, SymbolType, Owner.Settings.Title }, ex);

                index++;
            }
        }
    }

    /// <summary>
    /// Combines the fee-based limit from GetQMax with the risk-tier value limit for the target
    /// leverage. The result is in quote currency, or divided by the real price to give quantity
    /// when usesQuoteMargin is false. Returns null without a last price or fee rates.
    /// </summary>
    private decimal? CalculateMaxNotional(Symbol symbol, decimal targetLeverage, decimal availableMargin,
        bool usesQuoteMargin)
    {
        // The last trade price is preferred, with the ticker's last price as the fallback.
        var quotePrice = symbol.LastTick?.Price ?? symbol.LastTicker?.LastPrice;
        if (quotePrice == null)
        {
            return null;
        }

        var realPrice = symbol.GetRealPrice(quotePrice.Value);
        var qMax = GetQMax(symbol, targetLeverage, realPrice, availableMargin);
        if (qMax == null)
        {
            return null;
        }

        if (s_riskLimit.TryGetValue(symbol, out var limits) && limits.Tiers.Values.Count > 0)
        {
            // Uses the first tier whose MaxLeverage covers the target, in the order the dictionary
            // returns its values. If none covers it, the last tier is used.
            var tier = limits.Tiers.Values.FirstOrDefault(x => x.MaxLeverage >= targetLeverage) ?? limits.Tiers.Values.Last();
            // The tighter limit wins. With qMax 9850 and a tier value of 200000, 9850 is returned,
            // or 0.197 when converted to quantity at a price of 50000.
            var maxNotional = Math.Min(qMax.Value, tier.RiskLimitValue);

            return usesQuoteMargin
                ? maxNotional
                : maxNotional / realPrice;
        }

        // Without cached tiers only the fee-based limit applies.
        return usesQuoteMargin
            ? qMax
            : qMax.GetValueOrDefault() / realPrice;
    }

    /// <summary>
    /// Fetches the risk-limit table through the public, unsigned endpoint. Error 10001 returns null
    /// silently. Other errors are reported or logged and also return null.
    /// </summary>
    private async Task<BybitRestResponse<BybitRestMaxtrixResponse<BybitFuturesRiskTier>>?> GetRiskLimitResponseAsync(
        Symbol symbol, string? cursor = null, CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["category"] = BybitEnumConverters.ConvertCategory(SymbolType),
                ["symbol"] = symbol.Name
            };
            if (!string.IsNullOrWhiteSpace(cursor))
            {
                parameters.Add("cursor", cursor);
            }

            // The 120-second timeout is used only when the caller gives no token source. It stays
            // alive until the awaited request finishes, because the using declaration ends with
            // the method.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var cancellationToken = cancellationTokenSource?.Token ?? cts.Token;
            return await RestService!.SendPublicAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitFuturesRiskTier>>>(
                    "/v5/market/risk-limit", HttpMethod.Get,
                    token: cancellationToken, query: parameters)
                .ConfigureAwait(false);
        }
        catch (DefaultRestException ex)
        {
            if (ex.ApiException?.Code == 10001)
            {
                return null;
            }

            ex.ProcessException(Owner.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLeverageException, new object[] { Owner.Type, ex }, ex);
        }

        return null;
    }

    /// <summary>
    /// Reads one page of up to 50 open orders for a settle coin. Returns null on any error after
    /// reporting it.
    /// </summary>
    private async Task<BybitRestResponse<BybitRestMaxtrixResponse<BybitOrder>>?> GetRequestOpenOrdersAsync(
        string? settleCoin, string? cursor, CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "category", BybitCategory.AsString() },
                { "settleCoin", settleCoin! },
                { "limit", 50 },
            };
            if (!string.IsNullOrWhiteSpace(cursor))
            {
                parameters.Add("cursor", cursor);
            }

            var cancellationToken = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            try
            {
                cancellationToken.CancelAfter(TimeSpan.FromSeconds(120));
                return await RestService!.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitOrder>>>(
                        "/v5/order/realtime", HttpMethod.Get,
                        SyncDateTime, 45_000, cancellationToken.Token, parameters)
                    .ConfigureAwait(false);
            }
            finally
            {
                cancellationToken.Dispose();
            }
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed,
                new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// Reads one page of up to 200 positions. It filters by symbol when one is given and by settle
    /// coin otherwise, and never sends both.
    /// </summary>
    private async Task<BybitRestResponse<BybitRestMaxtrixResponse<BybitPosition>>?> GetRequestPositionsAsync(
        Symbol? symbol, string? settleCoin, string? cursor, CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "category", BybitCategory.AsString() },
                { "limit", 200 },
            };
            if (symbol == null)
            {
                parameters.Add("settleCoin", settleCoin!);
            }
            else
            {
                parameters.Add("symbol", symbol.Name);
            }

            if (!string.IsNullOrWhiteSpace(cursor))
            {
                parameters.Add("cursor", cursor);
            }

            var cancellationToken = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            try
            {
                cancellationToken.CancelAfter(TimeSpan.FromSeconds(120));
                var result = await RestService!.SendSignedAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitPosition>>>(
                        "/v5/position/list", HttpMethod.Get,
                        SyncDateTime, 45_000, cancellationToken.Token, parameters)
                    .ConfigureAwait(false);

                return result;
            }
            finally
            {
                cancellationToken.Dispose();
            }
        }
        catch (DefaultRestException ex)
        {
            // Error 10001 is turned into a successful empty reply. Callers then treat it as having
            // no positions instead of as a failure.
            if (ex.ApiException?.Code == 10001)
            {
                return new BybitRestResponse<BybitRestMaxtrixResponse<BybitPosition>>
                {
                    ReturnCode = 0,
                    Result = new BybitRestMaxtrixResponse<BybitPosition>(),
                };
            }

            // On error 10010 the unmatched-IP notification is published and IsUmatchedIp is set
            // for LoadCurrentLeverageAsync to act on. The error is still passed to
            // ProcessException and null is returned.
            if (ex.ApiException?.Code == 10010)
            {
                var notificationSettings = new NotificationSettings(NotificationType.Both)
                    .WithKBAnchor("BybitExceptionUnmatchedIP", true)
                    .WithExchange(ExchangeType.Bybit);
                ProgramCore.Notifier.Publish(AppNotification.ExchangeUnmatchedIP, notificationSettings);
                IsUmatchedIp = true;
            }

            ex.ProcessException(ExchangeType, SymbolType, this);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadPositionsFailed,
                new object[] { Owner.Type, SymbolType, Owner.Settings.Title }, ex);
        }

        return null;
    }

    /// <summary>
    /// Sends one cancel-batch request for all the given orders. Per-order results are matched by
    /// index, as in ModifyBatchOrderAsync, and raise the cancelled or cancel-error event for each
    /// order. A request-level failure raises the cancel-error event for every order and clears
    /// their positions' closing flags.
    /// </summary>
    private async Task CancelBatchOrderAsync(List<Order> orders, string senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed,
                $"Bybit.{SymbolType}.CancelOrders", null);
            return;
        }

        var parts = new List<Dictionary<string, object>>(orders.Count);
        foreach (var order in orders)
        {
            var orderParameter = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", order.Symbol.Name },
                { "orderId", order.ExchangeOrderID! }
            };
            parts.Add(orderParameter);
        }

        var parameters = new Dictionary<string, object>(StringComparer.Ordinal);
        parameters.Add("category", BybitCategory.AsString());
        parameters.Add("request", parts);

        var sw = Stopwatch.StartNew();
        try
        {
            var requestBody = JsonConvert.SerializeObject(parameters);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var result = await RestService.SendSignedAsync<BybitRestResponse<BybitList<BybitFuturesBatchOrderResult>,
                    BybitList<BybitFuturesBatchResult>>>("/v5/order/cancel-batch", HttpMethod.Post, SyncDateTime,
                45000, cts.Token, null, requestBody).ConfigureAwait(false);
            sw.Stop();

            // A non-zero overall code is thrown so the catch below treats the whole batch as
            // failed.
            if (result.ReturnCode != 0)
            {
                throw new DefaultRestException(result.ReturnMessage)
                {
                    ApiException = new DefaultApiException(result.ReturnMessage, result.ReturnCode)
                };
            }

            var index = 0;
            var extInfos = result.ExtInfo?.List!.ToArray();
            foreach (var ord in (result.Result ?? throw new DefaultRestException("Bybit response is missing its result.")).List)
            {
                var order = orders[index];
                order.Ping = (uint)sw.ElapsedMilliseconds;

                var extInfo = extInfos?[index];
                // Only this order's cancel failed. The other orders in the batch can still
                // succeed.
                if (extInfo != null && extInfo.Code != 0)
                {
                    RaiseOnOrderCancelledError(this, ord.ClientOrderID);
                    new DefaultRestException(extInfo.Message)
                    {
                        ApiException = new BybitAPIException(extInfo.Message, extInfo.Code)
                    }.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, parameters);
                }
                else
                {
                    RaiseOnOrderCancelled(this, new OrderCancelledEventArgs(ord.OrderID, ord.ClientOrderID));
                }

                index++;
            }
        }
        catch (DefaultRestException ex)
        {
            // The ping is measured once and applied to every order in the failed batch.
            sw.Stop();
            var ping = (uint)sw.ElapsedMilliseconds;
            foreach (var order in orders)
            {
                order.Ping = ping;
                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                RaiseOnOrderCancelledError(this, order.ClientID);
                ex.ProcessException(ExchangeType, SymbolType.Future, this, senderID, order.Symbol, order, parameters);
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            var ping = (uint)sw.ElapsedMilliseconds;
            foreach (var order in orders)
            {
                order.Ping = ping;
                if (order.Position != null)
                {
                    order.Position.IsClosing = false;
                }

                RaiseOnOrderCancelledError(this, order.ClientID);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed,
                    new object[] { order.ClientID, Owner.Type, SymbolType, Owner.Settings.Title }, ex);
            }
        }
    }

    #endregion
}
