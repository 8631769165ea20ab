using EnumsNET;
using SpanJson;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Concurrent;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.TradingSystem.Extensions;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;

internal abstract partial class BybitBaseUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
    ISecureConnection, IBusSender
{
    #region Socket

    private async Task<bool> UpdatePositionLeverageAsync(Position position,
        CancellationTokenSource cancellationTokenSource = null)
    {
        var futureSymbol = Exchange.SymbolStorage[position.Symbol, position.SymbolType];

        var positionLeverage = await ((IRestProvider)Owner.User).RestDataService
            .RestClient
            .GetPositionInfoAsync(futureSymbol.Name, BybitCategory.linear, null, cancellationTokenSource)
            .ConfigureAwait(false);

        if (!positionLeverage.ReadCheckedResult(out string errorMessage, out var positions))
        {
            ProgramCore.LogManager.Logging(AppNotification.AuthorizationFailed,
                    errorMessage,
                    ExchangeType,
                    SymbolType);
            return false;
        }

        BybitPosition positionLeverageResult;

        if (position.PositionSide == PositionSide.Net)
        {
            positionLeverageResult = positions.FirstOrDefault(p => p.PositionIndex == (int)PositionSide.Net);
        }
        else
        {
            positionLeverageResult = positions.FirstOrDefault(p => position.PositionSide switch
            {
                PositionSide.Long => p.PositionIndex == (int)PositionSide.Long,
                PositionSide.Short => p.PositionIndex == (int)PositionSide.Short,
                _ => throw new NotSupportedException()
            });
        }
        
        if (positionLeverageResult is not { Leverage: not null })
        {
            return false;
        }

        position.UpdateMarginMode(positionLeverageResult);
        
        position.UpdateLeverageRates(positionLeverageResult.Leverage.Value,
            positionLeverageResult.Leverage.Value,
            positionLeverageResult.BuyLeverage ?? 0,
            positionLeverageResult.SellLeverage ?? 0,
            false);

        return true;
    }

    private async Task<TradingPermissionType> GetTradingPermissionTypeAsync(
        CancellationTokenSource cancellationTokenSource = null)
    {
        var locationZoneValidationRequestResult = await ((IRestProvider)Owner.User).RestDataService
            .RestClient
            .GetApiKeyInformationAsync(cancellationTokenSource)
            .ConfigureAwait(false);

        var validateRequestException =
            locationZoneValidationRequestResult.ValidateRequestException(out var result);
        if (validateRequestException.Length > 0)
        {
            ProgramCore.LogManager.Logging(AppNotification.AuthorizationFailed,
                    validateRequestException,
                    ExchangeType,
                    SymbolType);
            return TradingPermissionType.Undefined;
        }

        var zones = result.ReadIpZones;
        var ipZones = string.Join(",", zones);
        TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.ExchangeIpZone, ipZones);

        var apiKeyValidationStatus = await checkApiKeyValidationStatus(zones).ConfigureAwait(false);

        System.Diagnostics.Debug.WriteLine($"ipZones:{ipZones}; apiKeyValidationStatus:{apiKeyValidationStatus}");

        switch (apiKeyValidationStatus)
        {
            case ApiKeyValidationStatus.Success:
            {
                break;
            }
            case ApiKeyValidationStatus.AuthorizationError:
            {
                var errorMessage = $"exchangeName:{ExchangeType}, market:{SymbolType}, " +
                                   $"location zones:{ipZones}";
                throw new NotSupportedAPIKeyType(errorMessage);
            }
            case ApiKeyValidationStatus.SocketAuthorizationError:
            case ApiKeyValidationStatus.SocketAuthorizationCheckError:
            {
                var errorMessage = $"exchangeName:{ExchangeType}, market:{BybitCategory}, " +
                                   $"location zone:{zones[0]}";
                throw new NotSupportedAPIKeyType(errorMessage);
            }
        }

        var account = result.ReadAccountType;
        switch (account)
        {
            case BybitExchangeAccountType.Classic:
            {
                var futureSymbols = Exchange.SymbolStorage[SymbolType.Future];
                if (futureSymbols is { Count: > 0 })
                {
                    ProgramCore.LogManager.Logging(AppNotification.ClassicAccountTypeExchange,
                            ExchangeType);
                }
                else
                {
                    ProgramCore.LogManager.Logging(AppNotification.ClassicAccountTypeSpot,
                            ExchangeType);
                }

                break;
            }

            case BybitExchangeAccountType.Unified:
            {
                var futureSymbolsRequest = await ((IRestProvider)Owner.User).RestDataService
                    .RestClient.GetInstrumentsInfoAsync(BybitCategory.linear,
                        cancellationTokenSource: cancellationTokenSource)
                    .ConfigureAwait(false);

                var futureValidationException =
                    futureSymbolsRequest.ValidateRequestException(out var bybitFutures);
                if (futureValidationException.Length > 0)
                {
                    ProgramCore.LogManager.Logging(AppNotification.AuthorizationFailed,
                            futureValidationException,
                            ExchangeType,
                            SymbolType);
                }
                else if (bybitFutures.ReadInstrumentInfo.Length == 0)
                {
                    return TradingPermissionType.Undefined;
                }

                if (bybitFutures is { ReadInstrumentInfo.Length: 0 })
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnifiedAccountTypeSpot,
                            ExchangeType);
                }
                else
                {
                    ProgramCore.LogManager.Logging(AppNotification.UnifiedAccountTypeFutures,
                            ExchangeType);
                }

                break;
            }
        }

        return TradingPermissionType.ReadAndTrade;
    }

    // соответствие  rest api  https://bybit-exchange.github.io/docs/v5/account/account-info
    // @formatter:off
    /// <summary>
    /// None rest api      - 0 Apply for upgrading account
    /// Classic account    - 1 UTA Pro is available after upgrading to UTA
    /// UTA (Unified)      – 3 UTA PRO is available after upgrading to UTA
    /// UTA can only apply to be pro after upgrading to UTA easier
    /// https://announcements.bybit.com/en-US/article/upgrade-to-unified-trading-account-now-for-revolutionary-trading-r3x0i3/
    /// </summary>
    // @formatter:on
    private async Task<BybitAccountsTypeInfo> GetAccountInfoAsync(
        CancellationTokenSource cancellationTokenSource = null)
    {
        return await LoadAccountInformationAsync<BybitAccountsTypeInfo>(async ctp =>
            {
                var accountType =
                    await ((IRestProvider) Owner.User).RestDataService
                        .RestClient.GetAccountTypesAsync(cancellationTokenSource: ctp)
                        .ConfigureAwait(false);

                var validateRequestException = accountType.ValidateRequestException(out var result);
                if (validateRequestException.Length > 0)
                {
                    ProgramCore.LogManager.Logging(AppNotification.AuthorizationFailed,
                            validateRequestException,
                            ExchangeType,
                            SymbolType);

                    return null;
                }

                return result;
            }, cancellationTokenSource)
            .ConfigureAwait(false);
    }

    private async Task<List<BybitAccountWalletInfo>> GetWalletBalanceAsync(
        CancellationTokenSource cancellationTokenSource = null)
    {
        var accountType = await GetAccountInfoAsync(cancellationTokenSource)
            .ConfigureAwait(false);

        if (accountType is null)
        {
            return null;
        }

        if (accountType.AccountTypes.Any(x => x.Equals(BybitAccountType.UNIFIED.AsString(), StringComparison.Ordinal)))
        {
            var balanceRequestAll = await ((IRestProvider)Owner.User).RestDataService
                .RestClient.GetAccountBalanceAsync(BybitAccountType.UNIFIED,
                    cancellationTokenSource: cancellationTokenSource)
                .ConfigureAwait(false);

            var balanceRequestAllValidateRequestException =
                balanceRequestAll.ValidateRequestException(out var walletInfo);
            if (balanceRequestAllValidateRequestException.Length > 0)
            {
                ProgramCore.LogManager.Logging(AppNotification.AuthorizationFailed,
                        balanceRequestAllValidateRequestException,
                        ExchangeType,
                        SymbolType);
            }

            return walletInfo;
        }

        foreach (var accountTypeString in accountType.AccountTypes)
        {
            var type = (BybitAccountType)Enum.Parse(typeof(BybitAccountType), accountTypeString);
            switch (type)
            {
                case var _ when type == BybitAccountType.UNIFIED:
                {
                    var balanceRequestAll = await ((IRestProvider)Owner.User).RestDataService
                        .RestClient.GetAccountBalanceAsync(BybitAccountType.UNIFIED,
                            cancellationTokenSource: cancellationTokenSource)
                        .ConfigureAwait(false);

                    var balanceRequestAllValidateRequestException =
                        balanceRequestAll.ValidateRequestException(out var walletInfo);
                    if (balanceRequestAllValidateRequestException.Length > 0)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.AuthorizationFailed,
                                balanceRequestAllValidateRequestException,
                                ExchangeType,
                                SymbolType);
                    }

                    return walletInfo;
                }

                case var _ when type == BybitAccountType.SPOT:
                {
                    var accountWalletInfo = await getAccountWalletAsync(BybitAccountType.SPOT,
                            cancellationTokenSource)
                        .ConfigureAwait(false);

                    return accountWalletInfo is null ? null : [accountWalletInfo];
                }

                case var _ when type == BybitAccountType.CONTRACT:
                {
                    var accountWalletInfo = await getAccountWalletAsync(BybitAccountType.CONTRACT,
                            cancellationTokenSource)
                        .ConfigureAwait(false);

                    return accountWalletInfo is null ? null : [accountWalletInfo];
                }
            }
        }

        return null;
    }

    private Task<BybitFeeRate[]> getFeeRateInternalAsync(BybitCategory category,
        CancellationTokenSource cancellationTokenSource = null)
    {
        return LoadAccountInformationAsync<BybitFeeRate[]>(async ctp =>
        {
            var feeRateResult = await ((IRestProvider)Owner.User).RestDataService
                .RestClient.GetFeeRateAsync(category, cancellationTokenSource: ctp)
                .ConfigureAwait(false);
            var validateRequestException2 = feeRateResult.ValidateRequestException(out var result);
            if (validateRequestException2.Length > 0)
            {
                ProgramCore.LogManager.Logging(AppNotification.AuthorizationFailed,
                        validateRequestException2,
                        ExchangeType,
                        SymbolType);
            }

            return result;
        }, cancellationTokenSource);
    }

    private async Task<BybitAccountWalletInfo> getAccountWalletAsync(BybitAccountType accountType,
        CancellationTokenSource cancellationTokenSource = null)
    {
        return await LoadAccountInformationAsync<BybitAccountWalletInfo>(async ctp =>
            {
                var balanceRequest = await ((IRestProvider) Owner.User).RestDataService
                    .RestClient.GetAccountBalanceAsync(accountType,
                        cancellationTokenSource: ctp)
                    .ConfigureAwait(false);

                var validateRequestException = balanceRequest.ValidateRequestException(out var accountWalletInfo);
                if (validateRequestException.Length > 0)
                {
                    ProgramCore.LogManager.Logging(AppNotification.AuthorizationFailed,
                            validateRequestException,
                            ExchangeType,
                            SymbolType);
                }

                return accountWalletInfo;
            }, cancellationTokenSource)
            .ConfigureAwait(false);
    }

    private void onUserTradeMessageReceived(BybitUserTradeMessage[] tradesUpdate)
    {
        if (tradesUpdate == null)
        {
            return;
        }

        var isClassicAccount =
            ((BybitExchangeAccount)Owner.Account).AccountType == BybitExchangeAccountType.Classic;

        foreach (var trade in tradesUpdate)
        {
            if (!trade.CanBeAddedToPosition())
            {
                continue;
            }

            try
            {
                #region CorrectFee

                if (isClassicAccount && trade.Category == BybitCategory.spot)
                {
                    if (FeeRates.TryGetValue(trade.Symbol, out var rate))
                    {
                        if (trade.Side == BybitOrderSide.Sell)
                        {
                            trade.Fee = trade.Price * trade.Quantity *
                                        (trade.IsMaker ? rate.MakerFeeRate : rate.TakerFeeRate);
                        }
                        else
                        {
                            trade.Quantity -= trade.Quantity *
                                              (trade.IsMaker ? rate.MakerFeeRate : rate.TakerFeeRate);
                        }
                    }
                }

                #endregion

                var symbolType = trade.Category.ConvertCategory();
                if (BybitTradeMapper.ToTrade(trade, Exchange, symbolType) is not { } newTrade)
                {
                    continue;
                }

                var order = Owner.Account.GetOrder(trade.OrderId);
                if (order is { Status: not OrderStatus.Filled } &&
                    order.ExecutedQuantity == decimal.Zero &&
                    order.Type != OrderType.Market)
                {
                    var orderId = trade.OrderId;
                    if (_tradesBySymbol.TryGetValue(orderId, out var existingTrades))
                    {
                        existingTrades.Add(newTrade);
                    }
                    else
                    {
                        _tradesBySymbol.TryAdd(orderId, [newTrade]);
                    }
                }
                else
                {
                    Owner.Account.Append(newTrade, trade.OrderId, trade.ClientOrderId);
                    // Сообщение отправляется для обновления информации об аккаунте
                    ProgramCore.BusService.SendMessage(
                        this,
                        TradingCore.TradingSystem,
                        Owner.Account,
                        GuidUtility.GenerateNotCryptoQualityGuid());
                }
            }
            catch (NotSupportedException)
            {
            }
        }
    }

    private void onOrderMessageReceived(BybitOrderMessage[] ordersUpdate)
    {
        if (ordersUpdate == null)
        {
            return;
        }

        foreach (var orderSource in ordersUpdate)
        {
            try
            {
                var symbolType = orderSource.Category.ConvertCategory();
                var order = orderSource.ToOrder(Exchange, symbolType);

                if (order == null)
                {
                    continue;
                }

                if (order.Type is OrderType.StopLoss && symbolType == SymbolType.Future)
                {
                    ProcessStopLossOrder(ref order);
                }

                Owner.Account.Append(order);

                if (_tradesBySymbol.TryRemove(order.ExchangeOrderID, out var trades))
                {
                    foreach (var trade in trades)
                    {
                        Owner.Account.Append(trade, order.ExchangeOrderID, order.ClientID);
                    }
                }

                // Сообщение отправляется для обновления информации об аккаунте
                ProgramCore.BusService.SendMessage(
                    this,
                    TradingCore.TradingSystem,
                    Owner.Account,
                    GuidUtility.GenerateNotCryptoQualityGuid());
            }
            catch (NotSupportedException)
            {
            }
        }
    }

    private void onBalanceMessageReceived(BybitBalanceMessage[] balanceUpdate)
    {
        if (balanceUpdate == null)
        {
            return;
        }

        var totalBalanceUsd = 0m;
        var assets = new List<Asset>();
        foreach (var balanceMessage in balanceUpdate)
        {
            var assetType = balanceMessage.AccountType.ConvertToAssetType();
            totalBalanceUsd +=
                balanceMessage.TotalAvaiableUsdBalance ?? balanceMessage.TotalWalletBalance ?? decimal.Zero;

            foreach (var balance in balanceMessage.Assets)
            {
                var asset = balance.ToAsset(Exchange, assetType);
                assets.Add(asset);
            }
        }

        Owner.Account.TotalAvailableUsdBalance = totalBalanceUsd;
        Owner.Account.Append(assets);
        // Сообщение отправляется для обновления информации об аккаунте
        ProgramCore.BusService.SendMessage(
            this,
            TradingCore.TradingSystem,
            Owner.Account,
            GuidUtility.GenerateNotCryptoQualityGuid());
    }

    private void updateAccountInformation(BybitPosition[] positionInformation)
    {
        var connection = (BybitUserConnection)Owner;

        foreach (var posInfo in positionInformation)
        {
            if (posInfo is not { Leverage: not null }
                and not { AdlRankIndicator: not null })
            {
                continue;
            }

            var symbol = Exchange.SymbolStorage[posInfo.Symbol, SymbolType.Future];

            if (symbol == null)
            {
                continue;
            }

            onAdlLevelMessageReceived(symbol, posInfo);
            if (posInfo is { Leverage: not null })
            {
                bool isAcknowledge = false;
                var source = LeverageSetupType.User;
                if (connection.WaitedLeverages.TryGetValue(symbol,
                        out var leverageType))
                {
                    isAcknowledge = true;
                    source = leverageType;
                    connection.WaitedLeverages.Remove(symbol);
                }

                Owner.Account.AddOrUpdateLeverage(
                    symbol,
                    null,
                    null,
                    posInfo.Leverage.Value,
                    isAcknowledge,
                    source);
            }
        }
    }

    private void onAdlLevelMessageReceived(Symbol symbol, BybitPosition positionInformation)
    {
        if (positionInformation.AdlRankIndicator is null)
        {
            return;
        }

        var position = Owner.Account.GetPosition(symbol);
        if (position is null)
        {
            return;
        }

        var adlLevelInformation = positionInformation.ToAdlRiskLevel();
        if (position.AdlRiskLevel == adlLevelInformation)
        {
            return;
        }

        position.AdlRiskLevel = adlLevelInformation;
        ProgramCore.BusService.SendMessage(
            this,
            typeof(IPositionListener),
            new PositionChangedMessage(position),
            symbol.GetHashCode());
    }

    private void updateDataProviderInformation(ExchangeWebSocket socket)
    {
        LastConnectionIssue = socket.LastConnectionIssue;

        if (SocketUserStream != null)
        {
            var symbolType = SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future;
            if (symbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures ||
                symbolType == SymbolType.Spot && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot)
            {
                return;
            }

            var connection =
                Owner.GetUserConnection(symbolType) as BybitBaseUserConnection;

            if (connection != null)
            {
                connection.LastConnectionIssue = socket.LastConnectionIssue;
            }
        }
    }

    private void onStateChanged(object sender, EventArgs args)
    {
        var socket = sender as ExchangeWebSocket;
        if (socket == null)
        {
            return;
        }

        if (!onStateChanged(socket))
        {
            return;
        }

        var symbolType = SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future;
        if (symbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures ||
            symbolType == SymbolType.Spot && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot)
        {
            return;
        }

        var connection =
            Owner.GetUserConnection(symbolType) as BybitBaseUserConnection;

        connection?.onStateChanged(socket);
    }

    private bool onStateChanged(ExchangeWebSocket socket)
    {
        if (_socketState == null)
        {
            return internalOnStateChanged(socket);
        }

        if (socket.Status == ConnectionStatus.Connected)
        {
            if (_socketState != null && !_socketState.IsDisposed)
            {
                _socketState?.ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
            }

            return true;
        }

        return internalOnStateChanged(socket, true);
    }

    private bool internalOnStateChanged(ExchangeWebSocket socket, bool isResetSocketStarted = false)
    {
        if (Status is ConnectionStatus.Connecting or
            ConnectionStatus.Disconnecting or
            ConnectionStatus.Disabled)
        {
            return false;
        }

        if (!Authorized && !_wasConnected)
        {
            return false;
        }

        if (isResetSocketStarted && _socketState != null)
        {
            _socketState.ResetSocketState();
        }

        Status = socket.Status;
        LastConnectionIssue = socket.LastConnectionIssue;
        return true;
    }

    private Task<string> createPrivateSocketAuthentication()
    {
        var expires = new DateTimeOffset(SyncDateTime.GetTimestampDateTime().AddSeconds(30)).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var signMessage = SignatureService.Sign("GET" + "/realtime" + expires);

        object[] @params =
        [
            Owner.Settings.Credential.APIKey,
            expires,
            signMessage
        ];

        var request = new BybitSocketRequest("auth", @params);
        var messageRequest = JsonSerializer.Generic.Utf16.Serialize(request);

        return Task.FromResult(messageRequest);
    }

    private async void exchangeWebSocket_ConnectionRestored(object state)
    {
        if (CancelReconnectionTokenSource is { IsCancellationRequested: true })
        {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeWasNotDisconnected,
                    SymbolType.GetDescription(),
                    Owner.Settings.Title,
                    Owner.Type);

            return;
        }

        if (!SocketUserStream.IsConnected)
        {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeWasNotDisconnected,
                    SymbolType.GetDescription(),
                    Owner.Settings.Title,
                    Owner.Type);
            return;
        }

        ProgramCore.LogManager.Logging(AppNotification.SocketPrivateConnection,
                SymbolType.GetDescription(),
                Owner.Settings.Title,
                Owner.Type);
        Status = ConnectionStatus.Reconnected;

        await SubscribeUserConnectionAsync().ConfigureAwait(false);
    }

    private void onSocketSubscriptionFailed(WebSocketState state)
    {
        #region Subscription Failed

        ProgramCore.LogManager.Logging(
            AppNotification.SocketSubscriptionFailed,
            new object[] { ExchangeType, SymbolType });

        state.ReconnectionCount = 0;
        Owner.ReconnectAsync();

        #endregion
    }

    private async Task<bool> internalReconnectAsync(int reconnectionCount)
    {
        if (_socketState == null || _socketState.State is WebSocketState.ConnectionPingState)
        {
            return await internalReconnectAsync(this, reconnectionCount, Owner.Settings)
                .ConfigureAwait(false);
        }

        return false;
    }

    private void onPrivateSocketAuthenticationConfirmed()
    {
        if (_socketState == null || !_socketState.IsSocketStateValid())
        {
            return;
        }

        _socketState.ReconnectionCount = 0;
        _socketState.ConfirmationTimer?.Change(-1, -1);
        ((BybitUserConnection)Owner).PrivateSocketStatus = PrivateSocketStatus.Connected;

        if (Status is ConnectionStatus.Connecting or
            ConnectionStatus.Reconnecting)
        {
            checkAccountPermissionAuthority();
            subscribeContractAndSpotOnAccept();
            TradeApp.Core.ProgramCore.LogManager.Logging(
                AppNotification.UserConnectionByTypeConnected,
                new object[] { SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type });
        }
    }

    private void checkAccountPermissionAuthority()
    {
        if (((BybitUserConnection)Owner).PrivateSocketStatus != PrivateSocketStatus.Connected)
        {
            return;
        }

        if (!Authorized)
        {
            return;
        }

        if (Owner.Account.Permissions.HasPermission(SymbolType))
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

    private void subscribeContractAndSpotOnAccept()
    {
        if ((((BybitUserConnection)Owner).PrivateSocketStatus) != PrivateSocketStatus.Connected)
        {
            return;
        }

        var symbolType = SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future;
        if (symbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures ||
            symbolType == SymbolType.Spot && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot)
        {
            return;
        }

        if (Owner.GetUserConnection(symbolType) is not BybitBaseUserConnection connection)
        {
            return;
        }

        if (!connection.Authorized)
        {
            return;
        }

        if (Owner.Account.Permissions.HasPermission(symbolType))
        {
            connection.AccountCanTrade = true;
            connection.Status = ConnectionStatus.Connected;
        }
        else
        {
            connection.AccountCanTrade = false;
            connection.Status = ConnectionStatus.Connected;
        }
    }

    private async Task onUserConnectionEnabled()
    {
        if (!Owner.IsUserConnectionByTypeAccepted(SymbolType) &&
            SymbolType is not (SymbolType.Future or SymbolType.Spot))
        {
            var errorMessage = $"not supported symbol type {SymbolType}";
            throw new NotSupportedException(errorMessage);
        }

        ((BybitUserConnection)Owner).IsPrivateConnectionEnabled = true;
        SocketUserStream.ConnectionRestored += exchangeWebSocket_ConnectionRestored;

        if (_socketState == null)
        {
            ApplyEnvironmentSettings(withOutSynchronizeBetweenLocalandUTC: false);

            _socketState = new WebSocketState(Owner.Settings.Connection);
            _socketState.State = WebSocketState.ConnectionPingState;

            SvcHost.OnIdleAction += idle ?? (idle = state =>
            {
                var webSocketState = (WebSocketState)state;
                #region SendTimeout

                if (webSocketState.IsSocketStateValid())
                {
                    webSocketState.ConfirmationTimer =
                        new Timer(
                            onConfirmationStateCallback,
                            webSocketState,
                            TimeSpan.FromSeconds(20),
                            Timeout.InfiniteTimeSpan);

                    Status = ConnectionStatus.Reconnecting;
                }

                #endregion
            });
        }

        SocketUserStream.Initialization(
            settings: Owner.Settings.Connection,
            socketResponseTimeout: Owner.Settings.Connection.WaitConnectionStateChangedPingInterval,
            afterDisconnect: true);

        AccountCanTrade = false;
        await ConfirmConnectionLostAsync(_socketState);
    }

    #endregion

    private void startTrading()
    {
        ResetLoadStates = _isSynchronizing;
        var symbolType = SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future;
        var connection = Owner.GetUserConnection(symbolType) as BybitBaseUserConnection;
        if (connection == null)
        {
            return;
        }

        connection.ResetLoadStates = connection._isSynchronizing;
    }

    private async Task<bool> canTradeAsync(CancellationTokenSource ctp = null)
    {
        var hasAssets = Owner.Account.Balance[ExchangeType, SymbolType]?.Assets is { Length: > 0 };
        if (hasAssets && !_isSynchronizing)
        {
            return true;
        }

        // Check if restart is needed before any heavy operations
        startTrading();
        throwIfRestartRequired();

        var permissions = await GetTradingPermissionTypeAsync(ctp).ConfigureAwait(false);
        if (permissions is TradingPermissionType.Undefined or TradingPermissionType.OnlyRead)
        {
            // In this case DataProvider also will be closed
            // otherwise if we'll continue working, what is why?
            var errorMessage = $"exchangeName:{ExchangeType}, " +
                               $"market:{SymbolType.GetDescription()}";
            throw new NotSupportedAPIKeyType(errorMessage);
        }

        var createPermissions = permissions.CreatePermissions(SymbolType);
        var apiKeyInfo = await getApiKeyInfo().ConfigureAwait(false);

        if (apiKeyInfo == null)
        {
            throw new NotAuthenticatedException("ApiKeyInfo is empty");
        }

        checkRpiSetting();

        var accountType = await GetAccountInfoAsync(ctp);
        if (accountType is null)
        {
            throw new NotAuthenticatedException("AccountInfo is empty");
        }

        var wallets = await GetWalletBalanceAsync(ctp);
        if (wallets is null)
        {
            throw new NotAuthenticatedException("WalletInfo is empty");
        }

        var unifiedFeeRates = await getFeeRateInternalAsync(BybitCategory.linear, ctp);
        var feeRates = await getFeeRateInternalAsync(BybitCategory.spot, ctp);

        // Принудительный вызов garbage коллектора
        GC.Collect(2, GCCollectionMode.Optimized, false, false);

        Owner.Account.AddUpdateTraderInformation(
            apiKeyInfo.UserId,
            apiKeyInfo.ReadOnly != BybitApiAccessReadOnly.ReadOnly ? createPermissions.Contract : TradingPermissionType.OnlyRead,
            apiKeyInfo.ReadOnly != BybitApiAccessReadOnly.ReadOnly ? createPermissions.Spot : TradingPermissionType.OnlyRead,
            apiKeyInfo.ReadOnly != BybitApiAccessReadOnly.ReadOnly ? createPermissions.Options : TradingPermissionType.OnlyRead,
            apiKeyInfo.ReadOnly != BybitApiAccessReadOnly.ReadOnly ? createPermissions.Margin : TradingPermissionType.OnlyRead);

        lockFeeCollection.EnterWriteLock();

        if (feeRates is { Length: > 0 })
        {
            FeeRates ??= [];
            foreach (var bybitFeeRate in feeRates)
            {
                FeeRates[bybitFeeRate.Symbol] = bybitFeeRate;
            }
        }

        if (unifiedFeeRates is { Length: > 0 })
        {
            FeeRates ??= [];
            foreach (var bybitFeeRate in unifiedFeeRates)
            {
                FeeRates[bybitFeeRate.Symbol] = bybitFeeRate;
            }
        }

        lockFeeCollection.ExitWriteLock();

        if (_isSynchronizing)
        {
            await initializeExchangeProvider(wallets, null, null, ctp);
            startTrading();
        }
        else
        {
            await initializeExchangeProvider(wallets, null, null, ctp);
        }

        OnPositionUpdated(PositionsState.Created, Owner.Account.Positions);
        OnOpenOrderUpdated(OrdersState.Created, Owner.Account.Orders);

        #region Checking Special Conditions

        List<Symbol> hasntSpecialConditionsSymbols = [];
        List<string> warningMessages = [];
        if (Owner.Account.Balance != null)
        {
            #region future

            if (Owner.Account.Permissions is not null and not {Contract: TradingPermissionType.ReadAndTrade})
            {
                warningMessages.Add(
                    $"The future {ExchangeType} API key does not have trading authority." +
                    "User trading on the api key is disabled.");
            }
            else
            {
                var notification = AppNotification.ExchangeConditionsNotExist;
                var futures = Exchange.SymbolStorage[SymbolType.Future];
                var conditionCount = 0;
                foreach (var symbol in futures)
                {
                    var leverageFilter = symbol.LeverageBracket;
                    if (leverageFilter is null ||
                        symbol.LotSize?.MaxOrderQuantity is null ||
                        symbol.LotSize?.MinOrderQuantity is null ||
                        symbol.PriceFilter is not { MaxOrderPrice: > 0, MinOrderPrice: > 0 } ||
                        symbol.PercentPriceFilter is not { BidAskAverage: > 0, MarketPercent: > 0 } ||
                        symbol.MarginMode == null ||
                        symbol.PositionSide == null ||
                        symbol.FeeCurrency == null ||
                        symbol.BaseFee == decimal.Zero ||
                        symbol.QuoteFee == decimal.Zero ||
                        symbol.EnabledSymbol == false)
                    {
                        conditionCount++;
                        warningMessages.Add(
                            $"It is recommended to exclude the future {symbol.Name} {ExchangeType} by symbol settings.");
                        hasntSpecialConditionsSymbols.Add(symbol);
                    }
                }

                if (conditionCount > 0)
                {
                    warningMessages.Insert(0, string.Format(
                        notification.GetDescription(),
                        $"{nameof(Exchange.SymbolStorage)}/{SymbolType.Future}/" +
                        $"{nameof(Symbol.LeverageBracket)}," +
                        $"{nameof(Symbol.LotSize)}.{nameof(LotSizeFilter.MaxOrderQuantity)}," +
                        $"{nameof(Symbol.LotSize)}.{nameof(LotSizeFilter.MinOrderQuantity)}," +
                        $"{nameof(Symbol.PriceFilter)}.{nameof(PriceFilter.MaxOrderPrice)}," +
                        $"{nameof(Symbol.PriceFilter)}.{nameof(PriceFilter.MinOrderPrice)}," +
                        $"{nameof(Symbol.PercentPriceFilter)}.{nameof(PercentPriceFilter.BidAskAverage)}," +
                        $"{nameof(Symbol.PercentPriceFilter)}.{nameof(PercentPriceFilter.MarketPercent)}," +
                        $"{nameof(Symbol.MarginMode)}," +
                        $"{nameof(Symbol.PositionSide)}," +
                        $"{nameof(Symbol.FeeCurrency)}," +
                        $"{nameof(Symbol.BaseFee)}," +
                        $"{nameof(Symbol.QuoteFee)}," +
                        $"{nameof(Symbol.EnabledSymbol)}"));
                }

                if (awaitingIntervalModerationEnabled)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeConditionsExist,
                            $"{nameof(Exchange.SymbolStorage)}/{SymbolType.Future}/" +
                            $"{nameof(Symbol.LeverageBracket)}," +
                            $"{nameof(Symbol.LotSize)}.{nameof(LotSizeFilter.MaxOrderQuantity)}," +
                            $"{nameof(Symbol.LotSize)}.{nameof(LotSizeFilter.MinOrderQuantity)}," +
                            $"{nameof(Symbol.PriceFilter)}.{nameof(PriceFilter.MaxOrderPrice)}," +
                            $"{nameof(Symbol.PriceFilter)}.{nameof(PriceFilter.MinOrderPrice)}," +
                            $"{nameof(Symbol.PercentPriceFilter)}.{nameof(PercentPriceFilter.BidAskAverage)}," +
                            $"{nameof(Symbol.PercentPriceFilter)}.{nameof(PercentPriceFilter.MarketPercent)}," +
                            $"{nameof(Symbol.MarginMode)}," +
                            $"{nameof(Symbol.PositionSide)}," +
                            $"{nameof(Symbol.FeeCurrency)}," +
                            $"{nameof(Symbol.BaseFee)}," +
                            $"{nameof(Symbol.QuoteFee)}," +
                            $"{nameof(Symbol.EnabledSymbol)}");

                    foreach (var hasntSpecialConditionsSymbol in hasntSpecialConditionsSymbols)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExchangeConditionsNotExist,
                                $"future {ExchangeType}");

                        ProgramCore.LogManager.Logging(AppNotification.ExcludeExchangeConditionsNotExist,
                                $"future {hasntSpecialConditionsSymbol.Name} {ExchangeType}");
                    }
                }
            }

            #endregion

            #region spot

            var spotNotification = AppNotification.ExchangeConditionsNotExist;
            var spots = Exchange.SymbolStorage[BybitCategory.spot.ConvertCategory()];
            var conditionCounter = 0;
            if (spots != null)
            {
                if (spots.Count != 0)
                {
                    foreach (var symbol in spots)
                    {
                        if (symbol.LotSize?.MaxOrderQuantity is null ||
                            symbol.LotSize?.MinOrderQuantity is null ||
                            symbol.PriceFilter is not { MaxOrderPrice: > 0, MinOrderPrice: > 0 } ||
                            symbol.PercentPriceFilter is not { BidAskAverage: > 0, MarketPercent: > 0 } ||
                            symbol.FeeCurrency == null || symbol.BaseFee == decimal.Zero ||
                            symbol.QuoteFee == decimal.Zero ||
                            symbol.EnabledSymbol == false)
                        {
                            conditionCounter++;
                            warningMessages.Add(
                                $"It is recommended to exclude the spot {symbol.Name} {ExchangeType} by symbol settings.");
                            hasntSpecialConditionsSymbols.Add(symbol);
                        }
                    }
                }
                else
                {
                    conditionCounter++;
                }
            }

            if (conditionCounter > 0)
            {
                warningMessages.Insert(0, string.Format(
                    spotNotification.GetDescription(),
                    $"{nameof(Exchange.SymbolStorage)}/{SymbolType.Spot}/" +
                    $"{nameof(Symbol.LeverageBracket)}," +
                    $"{nameof(Symbol.LotSize)}.{nameof(LotSizeFilter.MaxOrderQuantity)}," +
                    $"{nameof(Symbol.LotSize)}.{nameof(LotSizeFilter.MinOrderQuantity)}," +
                    $"{nameof(Symbol.PriceFilter)}.{nameof(PriceFilter.MaxOrderPrice)}," +
                    $"{nameof(Symbol.PriceFilter)}.{nameof(PriceFilter.MinOrderPrice)}," +
                    $"{nameof(Symbol.PercentPriceFilter)}.{nameof(PercentPriceFilter.BidAskAverage)}," +
                    $"{nameof(Symbol.PercentPriceFilter)}.{nameof(PercentPriceFilter.MarketPercent)}," +
                    $"{nameof(Symbol.MarginMode)}," +
                    $"{nameof(Symbol.PositionSide)}," +
                    $"{nameof(Symbol.FeeCurrency)}," +
                    $"{nameof(Symbol.BaseFee)}," +
                    $"{nameof(Symbol.QuoteFee)}," +
                    $"{nameof(Symbol.EnabledSymbol)}"));
            }

            if (awaitingIntervalModerationEnabled)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeConditionsExist,
                        $"{nameof(Exchange.SymbolStorage)}/{SymbolType.Spot}/" +
                        $"{nameof(Symbol.LeverageBracket)}," +
                        $"{nameof(Symbol.LotSize)}.{nameof(LotSizeFilter.MaxOrderQuantity)}," +
                        $"{nameof(Symbol.LotSize)}.{nameof(LotSizeFilter.MinOrderQuantity)}," +
                        $"{nameof(Symbol.PriceFilter)}.{nameof(PriceFilter.MaxOrderPrice)}," +
                        $"{nameof(Symbol.PriceFilter)}.{nameof(PriceFilter.MinOrderPrice)}," +
                        $"{nameof(Symbol.PercentPriceFilter)}.{nameof(PercentPriceFilter.BidAskAverage)}," +
                        $"{nameof(Symbol.PercentPriceFilter)}.{nameof(PercentPriceFilter.MarketPercent)}," +
                        $"{nameof(Symbol.MarginMode)}," +
                        $"{nameof(Symbol.PositionSide)}," +
                        $"{nameof(Symbol.FeeCurrency)}," +
                        $"{nameof(Symbol.BaseFee)}," +
                        $"{nameof(Symbol.QuoteFee)}," +
                        $"{nameof(Symbol.EnabledSymbol)}");

                foreach (var hasntSpecialConditionsSymbol in hasntSpecialConditionsSymbols)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeConditionsNotExist,
                            $"spot {ExchangeType}");

                    ProgramCore.LogManager.Logging(AppNotification.ExcludeExchangeConditionsNotExist,
                            $"spot {hasntSpecialConditionsSymbol.Name} {ExchangeType}");
                }
            }

            #endregion
        }

        #endregion

        #region must be after checkpoint start/update trading

        if (_socketState != null)
        {
            SocketUserStream.DoSocketConnection();
        }

        #endregion

        return ResetLoadStates;
    }

    private void throwIfRestartRequired()
    {
        if (ResetLoadStates)
        {
            throw new RestartInitializeException();
        }
    }

    //https://bybit-exchange.github.io/docs/v5/rate-limit
    private async Task<bool> awaitingIntervalModerationAsync(CancellationTokenSource ctp = null)
    {
#if TEST
        return true;
#else
        if (awaitingIntervalModerationEnabled)
        {
            return true;
        }

        var locationZoneValidationRequestResult = await ((IRestProvider)Owner.User).RestDataService
            .RestClient
            .GetApiKeyInformationAsync(ctp);

        var validateRequestException =
            locationZoneValidationRequestResult.ValidateRequestException(out var result);
        if (validateRequestException.Length > 0)
        {
            ProgramCore.LogManager.Logging(AppNotification.AuthorizationFailed,
                    validateRequestException,
                    ExchangeType,
                    SymbolType);
        }
        else
        {
            var zones = result.ReadIpZones;

            var apiKeyValidationStatus = await checkApiKeyValidationStatus(zones);

            if (apiKeyValidationStatus == ApiKeyValidationStatus.Success)
            {
                awaitingIntervalModerationEnabled = true;
                return awaitingIntervalModerationEnabled;
            }
        }

        await internalUpdateSettingsAsync().ConfigureAwait(false);
        await StopTrading().ConfigureAwait(false);

        return false;
#endif
    }

    private async Task<ApiKeyValidationStatus> checkApiKeyValidationStatus(BybitLocationZone zone)
    {
        var result = await checkSocketStatus(BybitCategory);
        return result;
    }

    private void handleApiKeyExpired(NotificationSettings settings)
    {
        var apiKey = Owner.Settings.Credential.APIKey;
        TradeApp.Core.ProgramCore.Notifier.Publish(
            notification: AppNotification.ExchangeAPIKeyExpired,
            notificationSettings: settings);
        TradeApp.Core.ProgramCore.LogManager.Logging(
            AppNotification.ExchangeAPIKeyExpired,
            StringUtility.MaskApiKey(apiKey));

        if (Status is ConnectionStatus.Disabled or
            ConnectionStatus.Disabling)
        {
            return;
        }

        DisconnectAsync().ConfigureAwait(false);
    }
}
