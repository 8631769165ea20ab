/*
 * Connects the Gate.io futures user connection and cancels futures orders over signed REST calls.
 * TryConnectAsync rebuilds the signature and REST services, then runs a fixed sequence: server
 * time, hedge mode, fee rates, risk tiers, socket, then account. Once every step succeeds, it
 * attaches to the exchange lifecycle and marks the connection started. CancelOrdersAsync sends one
 * batch request for a list of orders. CancelTriggerOrder deletes one trigger order. Both raise the
 * shared cancelled or cancel-error events and pass exchange errors to HandleRestException.
 */
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.TradingSystem.Exchanges.GateIo.MarketData;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;
using System.Diagnostics;
using System.Globalization;
using TradeApp.TradingSystem.Extensions;

#nullable enable

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, TradeApp.Core.Interfaces.IBusSender
{
    public async Task<bool> TryConnectAsync(CancellationTokenSource? cancellationTokenSource)
    {
        if (this._isDisposed)
            return false;

        // When futures are switched off for this exchange, the status becomes None and the method
        // returns true without contacting the server, so callers treat it as success.
        if (!TradingCore.ExchangeStorage[this.Owner.Type].IsConnectFutures)
        {
            this.Status = ConnectionStatus.None;

            return true;
        }

        try
        {
            CancellationToken? ct = cancellationTokenSource?.Token;

            this.Status = ConnectionStatus.Connecting;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, [
                this.SymbolType, this.Owner.Settings.Title, this.Owner.Type]);

            // Each attempt replaces the previous REST service, so the old one is disposed before a
            // new HttpClient and signer are built from the current credentials and proxy.
            this._restService?.Dispose();

            this._signatureService = new GateIoSignatureService(this.Owner.Settings.Credential.APISecret);

            HttpClient httpClient = HttpUtility.Create(this._handler, this.Exchange.Proxy);
            this._restService = new GateIoRestService(httpClient, GateIoMarketDataProviderHelper.GetRestUrl(this.Exchange.ServerType),
                this.Owner.Settings.Credential.APIKey, this._signatureService, this.Exchange.Proxy != null || this._handler != null);

            // With an injected handler, the connection returns here. It skips time sync and the
            // remaining steps, and it is never attached to the lifecycle or marked started.
            if (this._handler != null)
                return true;

            SyncDateTime syncDateTime = await this.GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);
            // The flag starts from whether server time was obtained. Each later step is combined
            // with &=, so one failed step keeps it false. The right-hand call still runs even when
            // the flag is already false.
            bool successfulConnect = !syncDateTime.IsEmpty();

            successfulConnect &= await this.HasOnlyHedgeModeAsync(cancellationTokenSource).ConfigureAwait(false);

            BaseRootUserConnection.ThrowIfCancellationRequested(ct, successfulConnect);

            // A missing permission for this symbol type does not fail the connection; it only
            // disables trading and logs the fact.
            if (successfulConnect && !this.Owner.Account.Permissions.HasPermission(this.SymbolType))
            {
                this.AccountCanTrade = false;
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountCantTrade, [
                    this.SymbolType, this.Owner.Type, this.Owner.Settings.Title]);
            }

            successfulConnect &= await this.RefreshFeeRatesAsync(cancellationTokenSource).ConfigureAwait(false);

            BaseRootUserConnection.ThrowIfCancellationRequested(ct, successfulConnect);

            successfulConnect &= await this.LoadRiskTiersAsync(cancellationTokenSource).ConfigureAwait(false);

            BaseRootUserConnection.ThrowIfCancellationRequested(ct, successfulConnect);

            successfulConnect &= await this.InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);

            BaseRootUserConnection.ThrowIfCancellationRequested(ct, successfulConnect);

            successfulConnect &= await this.InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);

            BaseRootUserConnection.ThrowIfCancellationRequested(ct, successfulConnect);

            // A false result here is turned into ConnectionLostException, so failure always leaves
            // through that handler and this return only ever yields true.
            if (successfulConnect)
            {
                this.Exchange.Lifecycle.Attach(this);
                this._isStarted = true;
                this.OnConnected();
            }
            else throw new ConnectionLostException();

            return successfulConnect;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is recorded as user-caused and is not logged. Every handler walks the
            // status through Disconnecting to Disconnected so observers see both transitions.
            this.LastConnectionIssue = ConnectionIssueReason.User;
            this.Status = ConnectionStatus.Disconnecting;
            this.Status = ConnectionStatus.Disconnected;

            return false;
        }
        catch (ConnectionLostException)
        {
            this.LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
            this.Status = ConnectionStatus.Disconnecting;
            this.Status = ConnectionStatus.Disconnected;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [
                this.Owner.Type, this.SymbolType, this.Owner.Settings.Title]);

            return false;
        }
        catch (Exception exception)
        {
            // Any other exception counts as an application issue and is logged with the exception
            // attached, unlike the connection-lost case.
            this.LastConnectionIssue = ConnectionIssueReason.AppIssue;
            this.Status = ConnectionStatus.Disconnecting;
            this.Status = ConnectionStatus.Disconnected;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [
                this.Owner.Type, this.SymbolType, this.Owner.Settings.Title], exception);

            return false;
        }
    }

    public async Task CancelOrdersAsync(List<Order> orders, GateIoFuturesSettleAssetType settle, string senderID)
    {
        // A missing or disposed REST service logs and returns without raising any event for the
        // orders.
        if (this._restService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{this.SymbolType}.CancelOrders");
            return;
        }

        // IDs keep the list order because results are matched back to orders by position.
        string[] orderIDs = orders.Select(_ => _.ExchangeOrderID).ToArray();

        // One stopwatch times the whole batch, so every order in it receives the same ping.
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

            GateIoFuturesCancelOrderResult[] results = await this._restService
                .SendSignedAsync<GateIoFuturesCancelOrderResult[]>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.CancelFuturesOrdersUri, settle),
                    HttpMethod.Post, this.SyncDateTime, 45000, cts.Token,
                    content: orderIDs)
                .ConfigureAwait(false);

            sw.Stop();

            var resultIndex = 0;
            foreach (GateIoFuturesCancelOrderResult result in results)
            {
                // Results are paired with orders by index, so the response must list them in
                // request order. For example, the second result belongs to orders[1].
                Order order = orders[resultIndex];
                order.Ping = (uint)sw.ElapsedMilliseconds;

                if (!result.Succeeded)
                {
                    _onOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                    // A per-order failure carries only a message, so it is wrapped in a
                    // DefaultRestException with API code 0 so that HandleRestException can process
                    // it like a thrown REST error.
                    DefaultRestException exception = new(result.ErrorMessage)
                    {
                        ApiException = new GateIoApiException(result.ErrorMessage, 0)
                    };

                    this.HandleRestException(exception, senderID, order.Symbol, order, orderIDs);
                }
                else _onOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID));

                resultIndex++;
            }
        }
        catch (DefaultRestException exception)
        {
            sw.Stop();

            // A thrown REST error means the whole batch failed. Each order gets the ping, its
            // position's closing flag cleared, an error event and the shared handler.
            foreach (Order order in orders)
            {
                order.Ping = (uint)sw.ElapsedMilliseconds;
                if (order.Position != null)
                    order.Position.IsClosing = false;
                _onOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                this.HandleRestException(exception, senderID, order.Symbol, order, orderIDs);
            }
        }
        catch (Exception exception)
        {
            sw.Stop();

            // Unexpected errors are handled per order in the same way but logged instead of passed
            // to HandleRestException.
            foreach (Order order in orders)
            {
                order.Ping = (uint)sw.ElapsedMilliseconds;
                if (order.Position != null)
                    order.Position.IsClosing = false;
                _onOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                ProgramCore.LogManager.Logging(
                    AppNotification.ExchangeCancelOrderFailed,
                    [order.ClientID, this.Owner.Type, this.SymbolType, this.Owner.Settings.Title],
                    exception);
            }
        }
        finally
        {
            // Every path has already stopped the stopwatch; stopping again has no effect.
            sw.Stop();
        }
    }

    private async Task CancelTriggerOrder(Order order, string senderID)
    {
        if (this._restService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"GateIO.{this.SymbolType}.CancelTriggerOrder");
            return;
        }

        Stopwatch sw = Stopwatch.StartNew();
        // The ping is cleared first, so the value from an earlier request is not shown while this
        // one is in flight.
        order.Ping = null;

        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

            // The settle segment comes from the symbol's quote asset, and the exchange order ID is
            // appended as the last path segment of the DELETE URL.
            string resourcePath = $"{string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.ProcessFuturesTriggerOrdersUrl, GateIoEnumConverters.ConvertToSettleAssetType(order.Symbol.QuoteAsset))}/{order.ExchangeOrderID}";

            GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest> response = await this._restService
                .SendSignedAsync<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>>(resourcePath,
                    HttpMethod.Delete, this.SyncDateTime, 45000, cts.Token)
                .ConfigureAwait(false);

            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // The cancelled event carries the ID returned in the response, formatted with the
            // invariant culture, rather than the stored order ID.
            _onOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(response.Id.ToString(CultureInfo.InvariantCulture), order.ClientID));
        }
        catch (DefaultRestException exception)
        {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;

            // An AUTO_ORDER_NOT_FOUND label means the trigger order is already gone. The order is
            // marked Cancelled and reported as cancelled with OrderNotExist set, instead of as an
            // error.
            if (exception.ApiException?.Label != null && exception.ApiException.Label.Contains("AUTO_ORDER_NOT_FOUND", StringComparison.Ordinal))
            {
                order.Status = OrderStatus.Cancelled;
                _onOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID)
                    {OrderNotExist = true});
            }
            else _onOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

            // HandleRestException still runs for both outcomes, with an empty ID string because
            // only one order is involved.
            this.HandleRestException(exception, senderID, order.Symbol, order, string.Empty);
        }
        catch (Exception exception)
        {
            sw.Stop();
            order.Ping = (uint)sw.ElapsedMilliseconds;
            // Unlike the batch path, this log entry receives the whole order object and the
            // exchange type.
            ProgramCore.LogManager.Logging(
                AppNotification.ExchangeCancelOrderFailed,
                [order, this.Exchange.Type, this.SymbolType, this.Owner.Settings.Title],
                exception);

            _onOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
        }
    }
}
