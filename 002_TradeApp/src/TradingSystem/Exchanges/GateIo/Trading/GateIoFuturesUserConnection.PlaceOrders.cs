/*
 * Sends new Gate.io futures orders through the signed REST service. Regular orders go to the
 * futures order endpoint, while stop-limit, stop-market and stop-loss orders are handed to the
 * trigger-order path. Both paths build a request body, time the round trip into order.Ping and
 * raise the placed event with the exchange id on success. On failure both clear the position's
 * closing flag and raise the placed-error event. They then pass REST errors, with the body sent,
 * to HandleRestException, or log any other exception.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IBusSender
{
    private async Task SendNewOrderAsync(Order order, string senderID)
    {
        if (order.Type == OrderType.StopLimit || order.Type == OrderType.StopMarket || order.Type == OrderType.StopLoss)
        {
            // This call is not awaited, so this method returns while the trigger request may still
            // be running; the trigger path does its own service check, events and logging.
            PlaceNewTriggerOrderAsync(order, senderID);
            return;
        }

        // With no usable REST service the order is only logged, and neither the placed nor the
        // error event is raised for it.
        if (_restService is null or { IsDisposed: true })
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed,
                $"GateIO.{SymbolType}.PlaceNewOrder");
            return;
        }
        
        // These are declared outside the try so the catch blocks can read them; if building the
        // body throws, both stay null and Ping is recorded as 0.
        Stopwatch? _orderPingMeasure = null;
        Dictionary<string, object>? _body = null;
        try
        {
            _body = GeneratePlaceOrderQuery(order);
            // Timing starts after the body is built, so Ping covers only the request itself.
            _orderPingMeasure = Stopwatch.StartNew();
            // The token cancels the request 15 seconds after this point.
            using var _pingCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The settle asset in the URL is derived from the symbol's quote asset.
            var _futureOrder = await _restService.SendSignedAsync<GateIoFuturesOrder>(
                string.Format(CultureInfoUtility.DefaultCultureInfo, 
                    GateIoConsts.ProcessFuturesOrderUrl,
                    GateIoEnumConverters.ConvertToSettleAssetType(order.Symbol.QuoteAsset)),
                HttpMethod.Post, SyncDateTime, 45000,
                _pingCts.Token, null, _body).ConfigureAwait(false);
                
            _orderPingMeasure.Stop();
            order.Ping = (uint)_orderPingMeasure.ElapsedMilliseconds;
            // Reports the numeric exchange id as invariant text, together with the Text field the
            // exchange returned.
            _onOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(_futureOrder.Id.ToString(CultureInfo.InvariantCulture), _futureOrder.Text));
        }
        catch (DefaultRestException ex)
        {
            _orderPingMeasure?.Stop();
            order.Ping = (uint)(_orderPingMeasure?.ElapsedMilliseconds ?? 0);
            // Clears the position's closing flag, since the order that would close it was not
            // placed.
            order.Position?.IsClosing = false;
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            // The body is passed so the handler can see what was sent.
            HandleRestException(ex, senderID, order.Symbol, order, _body);
        }
        catch (Exception ex2)
        {
            _orderPingMeasure?.Stop();
            order.Ping = (uint)(_orderPingMeasure?.ElapsedMilliseconds ?? 0);
            order.Position?.IsClosing = false;
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            // The owner's title and the order go into the log entry along with the exchange type.
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, [Exchange.Type, Owner.Settings.Title, order], ex2);
        }
    }
    
    private async Task PlaceNewTriggerOrderAsync(Order order, string senderID)
    {
        if (_restService is null or { IsDisposed: true })
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed,
                $"GateIO.{SymbolType}.PlaceNewTriggerOrder");
            return;
        }
        
        Stopwatch? _orderPingMeasure = null;
        Dictionary<string, object>? _body = null;
        try
        {
            // The trigger body comes from its own builder, separate from the one regular orders
            // use.
            _body = GeneratePlaceTriggerOrderQuery(order);
            _orderPingMeasure = Stopwatch.StartNew();
            using var _pingCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Trigger orders are posted to a different endpoint and decoded as
            // GateIoBaseTriggerOrder.
            var _triggerOrder = await _restService.SendSignedAsync<GateIoBaseTriggerOrder>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, 
                        GateIoConsts.ProcessFuturesTriggerOrdersUrl,
                        GateIoEnumConverters.ConvertToSettleAssetType(order.Symbol.QuoteAsset)),
                    HttpMethod.Post, SyncDateTime, 45000,
                    _pingCts.Token, null, _body)
                .ConfigureAwait(false);
                
            _orderPingMeasure.Stop();
            order.Ping = (uint)_orderPingMeasure.ElapsedMilliseconds;
            // Unlike the regular path, the second value is the order's own ClientID rather than a
            // field from the response.
            _onOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(_triggerOrder.Id.ToString(CultureInfo.InvariantCulture), order.ClientID));
        }
        catch (DefaultRestException ex)
        {
            _orderPingMeasure?.Stop();
            order.Ping = (uint)(_orderPingMeasure?.ElapsedMilliseconds ?? 0);
            // The error path here mirrors SendNewOrderAsync, so both order kinds leave the order
            // and position in the same state after a failure.
            order.Position?.IsClosing = false;
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            HandleRestException(ex, senderID, order.Symbol, order, _body);
        }
        catch (Exception ex2)
        {
            _orderPingMeasure?.Stop();
            order.Ping = (uint)(_orderPingMeasure?.ElapsedMilliseconds ?? 0);
            order.Position?.IsClosing = false;
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, [Exchange.Type, Owner.Settings.Title, order], ex2);
        }
    }
}
