using System.Net.WebSockets;
using TradeApp.Core;
using TradeApp.Core.Net;
using TradeApp.Core.ProgramCore.Settings;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using WebSocketState = TradeApp.Core.Net.WebSocketState;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

#pragma warning disable CA1848
internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType
{
    private Task<bool> LoadLimitOrdersParametersFromRestAndSendUpdates(Position position, CancellationTokenSource? cancellationTokenSource = null)
    {
        return ActionWithRetry(LoadLimitOrdersParametersFromRestAndSendUpdates, "LoadLimitOrdersParametersForOpenedPosition", cancellationTokenSource);

        async ValueTask<bool> LoadLimitOrdersParametersFromRestAndSendUpdates(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            var restSuccessful = await LoadLimitOrdersParametersForOpenedPositionFromRest(position, cancellationTokenSource)
                .ConfigureAwait(false);
            // When REST loading fails, the current take-profit, stop-loss and position are still
            // pushed so listeners see the existing state; false then reaches the retry wrapper.
            if (!restSuccessful)
            {
                OrderUpdated(position.TakeProfitLimitOrder);
                OrderUpdated(position.StopLossLimitOrder);
                PositionUpdated(position);
                return false;
            }

            return true;
        }
    }

    private void HandleDefaultRestException(DefaultRestException exception, string method, Symbol? symbol, Order? order, object? data)
    {
        // A missing futures permission is detected by message text and downgrades the stored
        // permissions instead of going through the generic exception handling: All or Spot keep
        // spot only, anything else is disabled.
        if (exception.Message.Contains("does not have futures permission", StringComparison.Ordinal))
        {
            switch (Setting.Account.Permissions)
            {
                case TradingPermissionType.Spot:
                case TradingPermissionType.All:
                    Setting.Account.Permissions = TradingPermissionType.Spot;
                    break;
                case TradingPermissionType.Unknown:
                case TradingPermissionType.Disabled:
                case TradingPermissionType.Futures:
                    Setting.Account.Permissions = TradingPermissionType.Disabled;
                    break;
            }

            return;
        }

        exception.ProcessException(ExchangeType, SymbolType, this, method, symbol, order, data);
    }

    private Task ConnectAllChannels()
    {
        if (_sockets.Values.Any(channel => channel.IsRequiresInitialize()))
        {
            return WebsocketConnect();
        }

        return Task.CompletedTask;
    }

    private void SetSubscribedIfAllRequiredChannelsConfirmed()
    {
        // Subscription counts as complete only when every socket has as many confirmed channels as
        // required; one lagging socket keeps the status unchanged.
        if (_sockets.Values.Any(state => state.ConfirmedChannels.Count != state.RequiredChannels.Count))
        {
            return;
        }

        foreach (var state in _sockets.Values)
        {
            // Stops the confirmation timeout and resets the reconnect counter so a later failure
            // starts counting from zero.
            state?.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            state?.ReconnectionCount = 0;
        }

        _webSocketStatus = PrivateSocketStatus.Connected;

        // The connected notification is logged only on a transition out of Connecting or
        // Reconnecting, not on repeated confirmations.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
        {
            UpdateAccountCanTradeAndConnectionStatus();

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected,
                new object[] { SymbolType.GetDescription(), Setting.Settings.Title, Setting.Type });
        }
    }

    private void UpdateAccountCanTradeAndConnectionStatus()
    {
        // Both the socket subscription and account initialization must finish before status
        // becomes Connected.
        if (_webSocketStatus is not PrivateSocketStatus.Connected || !_webSocketAccountInitialized)
        {
            return;
        }

        // Status becomes Connected either way; missing permission for this symbol type only turns
        // off AccountCanTrade.
        if (Setting.Account.Permissions.HasPermission(SymbolType))
        {
            AccountCanTrade = true;
            Status = ConnectionStatus.Connected;
        }
        else
        {
            AccountCanTrade = false;
            Status = ConnectionStatus.Connected;
        }
    }

    /// <summary>
    /// async void timer callback: any exception must be caught here or it would escape to the timer
    /// thread.
    /// </summary>
    private async void KeepConnectionAlive(object? state)
    {
        try
        {
            await SendAllPing();
        }
        catch (Exception exception)
        {
            ProgramCore.ErrorManager.SendError(Exchange, exception, "Trade.Ping");
        }
    }

    private async Task WebsocketSubscribeForSocketWithTimer(WebSocketState socketState)
    {
        await ActionWithRetry(socketState.Socket.Subscribe, "Subscribe", default, TimeSpan.FromSeconds(30), 5, LogError);

        Task LogError(Exception exception, string action, int maxRequests)
        {
            ProgramCore.ErrorManager.SendError(Exchange, exception, "Trade.WebsocketSubscribeForSocketWithTimer", LoggingPolicy.Strict);
            // Each failed subscribe attempt reconnects this socket before the next retry.
            return WebsocketConnectInternal(socketState.SubscribeType, socketState.Socket);
        }
    }

    private async Task<bool> ConnectSocketWithRetry(ExchangeWebSocket socket, int reconnectionCount)
    {
        if (!await ConnectSocket(socket))
        {
            await Task.Delay(5000);
            reconnectionCount++;

            // Only on the legacy REST endpoint, every fifth failed attempt gives up and hands the
            // exchange to the restart system; otherwise retries continue every 5 seconds without
            // limit.
            if (reconnectionCount % 5 == 0 && Exchange.RestUrl == GateIoTradingSystem.LegacyRestUrl)
            {
                _restartInit = true;
                ProgramCore.ErrorManager.SendError("Can't connect socket setting:" + Exchange.Settings.ID);
                ProgramCore.RestartSystem.TryStartRestartSystem((TradingSystem)Exchange);
                return false;
            }

            // Recursive retry: each failure adds one await frame until a connect succeeds or the
            // restart branch returns false.
            return await ConnectSocketWithRetry(socket, reconnectionCount);
        }

        return true;
    }

    private async Task WebsocketReconnect(GateIoFuturesSettleAssetType settlementAsset, ExchangeWebSocket socket)
    {
        try
        {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeReconnectingPrivateWebSocket,
                new object[] { SymbolType.GetDescription(), Setting.Settings.Title, Setting.Type, socket.Url });

            _webSocketStatus = PrivateSocketStatus.Connecting;

            if (Status != ConnectionStatus.Reconnecting)
            {
                await StartWebsocketReconnect();
            }

            if (_sockets.TryGetValue(socket, out var state))
            {
                // The old token is cancelled before disposal so work tied to the previous socket
                // stops, and a fresh source is installed for the new socket.
                state.Cancellation.Cancel();
                state.Cancellation.Dispose();
                state.Cancellation = new CancellationTokenSource();

                await ActionWithRetry(state.Socket.Close, "WebsocketClose");

                state.Socket.Dispose();
                // A new socket object is built on the same URL because the closed one has been
                // disposed and is not reused.
                state.Socket = new ExchangeWebSocket(socket.Url);

                // A failed reconnect sets _restartInit, which makes ThrowIfRestartInitRequested
                // abort later initialization steps.
                if (!await ConnectSocket(state.Socket))
                {
                    _restartInit = true;
                    ProgramCore.ErrorManager.SendError("Can't reconnect setting:" + Setting.Exchange.Settings.ID);
                    ProgramCore.RestartSystem.TryStartRestartSystem((TradingSystem)Exchange);
                    return;
                }

                await WebsocketSubscribeForSocketWithTimer(state);
            }
        }
        catch (TaskCanceledException task)
        {
            ProgramCore.ErrorManager.SendError(Exchange, task, context: "WebsocketReconnect",
                loggingPolicy: LoggingPolicy.OnlyOnce);
        }
        catch (Exception e)
        {
            ProgramCore.ErrorManager.SendError(Exchange, e, context: "WebsocketReconnect");
        }
    }

    private Task StartWebsocketReconnect()
    {
        Status = ConnectionStatus.Reconnecting;
        return Task.CompletedTask;
    }

    private async Task<bool> InitializeTradingDataWithRestRetry(CancellationTokenSource? cancellationTokenSource = null)
    {
        return await ActionWithRetry(TokenSource => LoadFromRestActionWithRetry((_, _, _, _, tokenSource) =>
        {
            // No-op first step that cancels its token and reports failure.
            tokenSource.Cancel();
            return Task.FromResult(false);
        }, (_, _, triggerOrders, _, _) =>
        {
            // An empty or missing trigger order list is reported as failure.
            if (triggerOrders is not { Count: > 0}) return Task.FromResult(false);

            const string error = "contract not found";
            // A "contract not found" error or a Failed finish on any trigger order marks the whole
            // load as failed and switches the account into a contract error mode.
            var containsError = triggerOrders.Any(x => x.Error?.Contains(error) == true || x.FinishAs == GateIoFuturesTriggerOrderFinishAs.Failed);

            if (containsError)
            {
                ProgramCore.ErrorManager.SendError("Gate.io trigger orders contain errors:" + string.Join(',', Array.ConvertAll(triggerOrders.ToArray(), x =>
                    $"Trigger id: {x.TriggerId ?? "null"}, Type: {x.TriggerType}, Status: {x.Status}, Reason: {x.FinishAs}, Error: {x.Error ?? "No error message"}")));

                Account.SwitchErrorMode(ErrorMode.FuturesContractNotFoundError);
            }

            return Task.FromResult(!containsError);
        }, TokenSource), "InitializeTradingDataWithRestRetry", cancellationTokenSource, TimeSpan.FromSeconds(30), 5, (exception, _, _) =>
        {
            // Any final failure cancels the caller's token; signature and unknown user errors also
            // set a matching account error mode.
            cancellationTokenSource?.Cancel();

            var e = exception;
            if (e.Message.Contains("INVALID_SIGNATURE", StringComparison.OrdinalIgnoreCase))
            {
                Account.SwitchErrorMode(ErrorMode.ApiError);
                return Task.CompletedTask;
            }

            if (exception.Message.Contains("USER_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
            {
                Account.SwitchErrorMode(ErrorMode.UnregisteredError);
                ProgramCore.ErrorManager.SendError(Exchange, exception, "Trade.USER_NOT_FOUND", LoggingPolicy.Strict);
            }

            return Task.CompletedTask;
        });
    }

    private async Task LoadFromRestActionWithRetry(List<GateIoFuturesAccount> accounts, List<GateIoFuturesPosition> positions, List<GateIoFuturesOrder> openOrders,
        List<GateIoFuturesTriggerOrder<GateIoFuturesTriggerOrderInitialRest>> triggerOrders, CancellationTokenSource? cancellationTokenSource = null)
    {
        cancellationTokenSource?.Token.ThrowIfCancellationRequested();

        // With no symbols loaded the snapshot cannot be applied, so initialization is restarted.
        if (Symbols.Count > 0)
        {
            var assets = accounts.Where(x => !string.IsNullOrWhiteSpace(x.Asset))
                                 .Select(MapAccountToAsset);
            UpdateAssets(RefreshType.Snapshot, assets);

            // Local orders and positions missing from the REST snapshot are removed with the given
            // callbacks; each call filters by order type so one list does not remove entries owned
            // by another.
            RemoveUnnecessaryValues(Orders, openOrders, item => item.Type is OrderType.Limit or OrderType.LimitGTD, OrderCancelled);
            RemoveUnnecessaryValues(Orders, triggerOrders, item => item.Type is OrderType.StopLimit or OrderType.StopMarket, OrderCancelled);
            RemoveUnnecessaryValues(Positions, positions, item => item.Type is OrderType.StopLoss, p => PositionRemoved(p.ClientID, PositionRemovedReason.NormalConnectionReset));
            // Linked TP/SL trigger orders are matched by their Text field and marked cancelled
            // instead of removed.
            RemoveUnnecessaryValues(Orders, triggerOrders.Where(order => order.TriggerType == GateIoFuturesTriggerOrderType.LinkedTpSl), x => x.Text,
                                    order => UpdateLinkedOrderToCancelled(order.ExchangeOrderID));

            return;
        }

        throw new RestartInitializeException();
    }

    private void ThrowIfRestartInitRequested()
    {
        if (_restartInit)
        {
            throw new RestartInitializeException();
        }
    }

    private decimal? CalculateMaxLeverage(Symbol symbol, decimal leverage, decimal usdMarginAmount, bool settleInQuote)
    {
        // Returns null instead of a number whenever risk tiers, price, fee rates or funding are
        // missing, so callers can tell "unknown" from zero.
        if (_symbolContractRiskTiers?.TryGetValue(symbol, out var contractRiskTiers) != true)
        {
            return null;
        }

        var maxQuoteMarginAmount = 0m;

        var price = symbol.LastTick?.Price ?? symbol.LastTicker?.LastPrice;
        if (price is null || _feeRates?.TryGetValue(symbol, out var feeRate) != true)
        {
            return null;
        }

        var realPrice = symbol.GetRealPrice(price.Value);

        var fundingRate = symbol.FundingRate;
        if (fundingRate is null)
        {
            return null;
        }

        // Required rate per unit of notional: initial margin 1/leverage, the taker fee counted
        // twice (open and close) and the current funding rate. E.g. leverage 20, taker 0.0005,
        // funding 0.0001 gives 0.05 + 0.001 + 0.0001 = 0.0511.
        var rateWithLeverage = (decimal.One / leverage) + feeRate!.TakerFeeRate + feeRate.TakerFeeRate + fundingRate.Value;
        // Converts the margin into base quantity and floors it to a whole multiple of StepSize, so
        // the result never exceeds what the margin covers. E.g. 1000 / 0.0511 / 50000 / 0.001
        // floors to 391 steps, 0.391 base.
        var baseMarginAmount = Math.Floor(usdMarginAmount / rateWithLeverage / realPrice / symbol.StepSize) * symbol.StepSize;
        maxQuoteMarginAmount = baseMarginAmount * realPrice;

        if (contractRiskTiers.Values.Count > 0)
        {
            // Takes the first tier whose MaxLeverage reaches the requested leverage, assuming
            // tiers are ordered; if none does, the last tier is used. The tier's RiskLimit then
            // caps the quote amount.
            var contractData = contractRiskTiers.Values.FirstOrDefault(x => x.MaxLeverage >= leverage) ?? contractRiskTiers.Values.Last();
            var maxUsdtMarginAmount = Math.Min(maxQuoteMarginAmount, contractData.RiskLimit);

            // The capped quote amount is divided back by price for base settlement, so this result
            // is not floored to StepSize the way baseMarginAmount is.
            return settleInQuote ? maxUsdtMarginAmount : maxUsdtMarginAmount / realPrice;
        }

        return settleInQuote ? maxQuoteMarginAmount : baseMarginAmount;
    }

    private Asset MapAccountToAsset(GateIoFuturesAccount account)
    {
        return GateAccountMapper.ToAsset(account, Exchange, AssetType.Future);
    }
}
