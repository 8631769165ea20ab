/*
 * Cancels futures orders over signed DELETE requests, and loads a futures account's starting state
 * from REST results the caller has already fetched. InitAccountAsync first walks the positions,
 * recording leverage for each known contract and initialising only non-empty positions. It then
 * appends positions, named balances, open orders and trigger orders to Owner.Account, refreshing
 * account state along the way. CancelOrderAsync runs CancelAllOrdersAsync for the plain and
 * trigger endpoints concurrently, while SendCancelOrderAsync cancels a single order. Per-order
 * outcomes are reported through the _onOrderCancelled and _onOrderCancelledError events.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using CommunityToolkit.HighPerformance.Buffers;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Position = TradeApp.Models.TradingSystem.Position;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IBusSender
{
    /// <summary>
    /// Выполнить полную инициализацию состояния аккаунта для Futures:
    /// сбросить кэш плечей, загрузить открытые позиции (вместе с параметрами плеча),
    /// добавить активы и все текущие активные ордера (обычные и trigger/stop).
    /// </summary>
    public async Task InitAccountAsync(
        List<GateIoFuturesPosition> positions,
        CancellationTokenSource cancellationTokenSource,
        List<GateIoFuturesAccount> accounts,
        List<GateIoFuturesOrder> openOrders,
        List<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>> triggerOrders)
    {
        // Список позиций строится локально и добавляется одним пакетом через `Append(...)` ниже.
        List<Position> loadedPositions = new List<Position>();

        // Очищать перед загрузкой, чтобы не накапливать устаревшие плечи при каждом новом вызове.
        Owner.Account.ClearLeveragesInfo();

        foreach (GateIoFuturesPosition position in positions)
        {
            // Contracts that SymbolStorage does not know as futures are skipped entirely, so
            // neither their leverage nor their position is recorded.
            var symbol = Exchange.SymbolStorage[position.Contract, SymbolType.Future];
            if (symbol == null)
                continue;

            // A positive Leverage is used as is; otherwise CrossLeverage is rounded half-to-even,
            // e.g. 12.5 gives 12 and 13.5 gives 14.
            var leverage = position.Leverage > 0
                ? position.Leverage
                : (int)Math.Round(position.CrossLeverage, MidpointRounding.ToEven);

            // Leverage is stored before the quantity check, so it is kept even for contracts with
            // no open position.
            Owner.Account.AddOrUpdateLeverage(symbol, null, position.MaxLeverage, leverage, false, LeverageSetupType.User);

            if (position.Quantity == 0) continue;

            var item = position.ToPosition(symbol);
            if (item is not null)
            {
                // A failed initialisation throws InitializeException and stops the whole load.
                // Positions gathered so far, balances and orders are never appended, because
                // appending only happens after this loop.
                if (!await InitPositionAsync(item, cancellationTokenSource).ConfigureAwait(false))
                    throw new InitializeException();
                // Account state is refreshed after each position is initialised, before the next
                // one is processed.
                UpdateAccountState();

                loadedPositions.Add(item);
            }
        }

        Owner.Account.Append(loadedPositions);
        // Only balances that name an asset are added; the empty accounts that stand for an ignored
        // settle asset error are dropped.
        Owner.Account.Append(accounts.Where(x => !string.IsNullOrWhiteSpace(x.Asset)).Select(MapAccountToAsset));

        foreach (var order in openOrders)
        {
            Order? item = order.ToOrder(Exchange);
            if (item is not null)
            {
                // Each loaded order is stamped with this connection's owner ID.
                item.ExchangeConnectionID = Owner.ID;

                // StopLimit and TakeProfit orders start in the Loading modifying status; other
                // types keep whatever ToOrder produced.
                if (item.Type is OrderType.StopLimit or OrderType.TakeProfit)
                    item.ModifyingStatus = OrderModifyingStatus.Loading;

                Owner.Account.Append(item);
            }
        }

        // Trigger orders get the same mapping, stamping and Loading rule as plain orders.
        foreach (var order in triggerOrders)
        {
            Order? item = order.ToOrder(Exchange);
            if (item is not null)
            {
                item.ExchangeConnectionID = Owner.ID;
                if (item.Type is OrderType.StopLimit or OrderType.TakeProfit)
                    item.ModifyingStatus = OrderModifyingStatus.Loading;

                Owner.Account.Append(item);
            }
        }

        // A final refresh runs once every position, asset and order has been appended.
        UpdateAccountState();
    }

    public async Task<bool> CancelOrderAsync(Symbol symbol, string senderID = null)
    {
        var staticTasks = new List<Task<bool>>(2);
        // Each endpoint is only called when the account holds at least one open order of that
        // kind, plain or trigger.
        var hasOrders = Owner.Account.GetOrders().Exists(x => x.Status == OrderStatus.Open && !x.IsTrigger);
        var hasStopOrders = Owner.Account.GetOrders().Exists(x => x.Status == OrderStatus.Open && x.IsTrigger);

        if (hasOrders)
            staticTasks.Add(CancelAllOrdersAsync(symbol, GateIoConsts.ProcessFuturesOrderUrl, senderID));

        if (hasStopOrders)
            staticTasks.Add(CancelAllOrdersAsync(symbol, GateIoConsts.ProcessFuturesTriggerOrdersUrl, senderID));

        // Both requests run concurrently. With none queued, WhenAll yields an empty array and All
        // returns true, so having nothing to cancel counts as success.
        var results = await Task.WhenAll(staticTasks).ConfigureAwait(false);

        return results.All(x => x);
    }

    private async Task<bool> CancelAllOrdersAsync(Symbol symbol, CompositeFormat url, string senderID = null)
    {
        // A missing or disposed REST service is logged and returns false without sending any
        // request.
        if (_restService?.IsDisposed ?? true)
        {
            LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{SymbolType}.CancelAllOrders");
            return false;
        }

        // The settle value derived from the quote asset fills the URL placeholder and is also sent
        // as a parameter.
        var settle = GateIoEnumConverters.ConvertToSettleAssetType(symbol.QuoteAsset);
        var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "contract", symbol.Name },
            { "settle", settle },
        };

        var result = false;
        try
        {
            // The request is cancelled after 15 seconds.
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var orders = await _restService.SendSignedAsync<GateIoFuturesOrder[]>(string.Format(CultureInfoUtility.DefaultCultureInfo, url, settle), HttpMethod.Delete, SyncDateTime, 45000,
					cancellationTokenSource.Token, parameters).ConfigureAwait(false);

            // All orders returned by the exchange are reported in one event, each with its ID
            // formatted invariantly and its Text. Result becomes true only once this point is
            // reached.
            _onOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(symbol, orders.Select(x => new OrderCancelledEventArgs(x.Id.ToString(CultureInfo.InvariantCulture), x.Text))));
            result = true;
        }
        catch (DefaultRestException ex)
        {
            // REST errors go to HandleRestException and leave the result false.
            HandleRestException(ex, senderID, symbol, data: parameters);
        }
        catch (Exception e)
        {
            LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed, new object[] { Exchange.Type, Owner.Settings.Title, symbol.Title }, e);
        }

        return result;
    }

    private async Task SendCancelOrderAsync(Order order, string senderID = null)
    {
        switch (order.Type)
        {
            // Stop-type orders go through the trigger-order endpoint, and this method returns once
            // that cancel has finished.
            case OrderType.StopLimit or OrderType.StopMarket or OrderType.StopLoss:
                // CancelTriggerOrder is reached for StopLimit, StopMarket and StopLoss orders.
                await CancelTriggerOrder(order, senderID).ConfigureAwait(false);
                return;
            default:
                if (_restService?.IsDisposed ?? true)
                {
                    LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{SymbolType}.CancelOrder");
                    return;
                }

                var settle = GateIoEnumConverters.ConvertToSettleAssetType(order.Symbol.QuoteAsset);
                var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "settle", settle },
                };

                // The stopwatch times the cancel call. Ping is cleared first so that an in-flight
                // cancel does not show the previous figure, and each outcome below sets it again.
                var stopwatch = Stopwatch.StartNew();
                order.Ping = null;

                try
                {
                    // The URL is the formatted futures order endpoint followed by "/" and the
                    // exchange order ID.
                    var url = string.Concat(string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.ProcessFuturesOrderUrl, settle), "/", order.ExchangeOrderID);

                    using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    var o = await _restService.SendSignedAsync<GateIoFuturesOrder>(url, HttpMethod.Delete, SyncDateTime, 45000,
						cancellationTokenSource.Token, parameters).ConfigureAwait(false);

                    stopwatch.Stop();
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    // On success the IDs come from the exchange response rather than from the
                    // local order.
                    _onOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(o.Id.ToString(CultureInfo.InvariantCulture), o.Text));
                }
                catch (DefaultRestException e)
                {
                    stopwatch.Stop();
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    // An ORDER_NOT_FOUND label is treated as the order already being gone. The
                    // order is marked Cancelled locally and reported as cancelled with
                    // OrderNotExist set, using the local IDs.
                    if (e.ApiException?.Label != null && e.ApiException.Label.Contains("ORDER_NOT_FOUND", StringComparison.Ordinal))
                    {
                        order.Status = OrderStatus.Cancelled;
                        _onOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID) { OrderNotExist = true });
                    }
                    else
                    {
                        _onOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                    }

                    // HandleRestException runs for both branches above, after the matching event
                    // has been raised.
                    HandleRestException(e, senderID, order.Symbol, order, parameters);
                }
                catch (Exception e)
                {
                    stopwatch.Stop();
                    order.Ping = (uint)stopwatch.ElapsedMilliseconds;
                    // Any other failure is logged and raises the error event, leaving the order's
                    // Status unchanged.
                    LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, new object[] { order, Exchange.Type, SymbolType, Owner.Settings.Title }, e);
                    _onOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                }

                break;
        }
    }
}
