/*
 * Handles callbacks from the futures user stream and sets up the account for this connection.
 * Order messages are mapped into order and trade updates, appended to the owner's account and
 * broadcast on the bus. When an update carries a trade, an asset refresh is also started.
 * Initialisation authorises a listen key, then loads positions, ADL ranks, assets and open orders
 * into the account. Between stages it checks the restart flag, so a requested restart aborts with
 * RestartInitializeException. The socket's status is copied into the connection unless the
 * connection is connecting or disconnecting. Maximum order value is derived from the last price,
 * the leverage and per-symbol risk tiers.
 */
using MessagePack;
using System.Collections.Concurrent;
using System.Data.Common;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading
{
    internal partial class AsterFuturesUserConnection : IExchangeUserConnectionByType
    {
        private void CB_AuthorizedEventHandler(AsterFuturesOrderMessage futuresOrderItem)
        {
            OrderUpdates? orderUpdate = AsterOrderMapper.ToOrderUpdate(futuresOrderItem.UpdateData, Exchange);

            // The mapper can return null, and then nothing is appended or broadcast.
            if (orderUpdate != null)
            {
                Owner.Account.Append(orderUpdate.Value.Order);
                // The trade is stored with the exchange order id, formatted in the invariant
                // culture, and with the client order id, which ties it to its order.
                Owner.Account.Append(orderUpdate.Value.Trade, futuresOrderItem.UpdateData.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture), futuresOrderItem.UpdateData.ClientOrderId);

                // The whole account is sent after both appends, each time with a freshly generated
                // id.
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());

                if (orderUpdate.Value.Trade != null)
                    _ = UpdateAssetsAsync();
            }
        }

        private void CB_ExchangeWebSocket_StatusChanged(object? sender, EventArgs e)
        {
            // While the connection itself is in a transitional state, socket status changes are
            // ignored and do not overwrite that state.
            if (Status == ConnectionStatus.Connecting || Status == ConnectionStatus.Disconnecting)
                return;

            if (socket == null) 
                return;
            
            LastConnectionIssue = socket.LastConnectionIssue;
            Status = socket.Status;
        }

        private void CB_ExchangeWebSocket_ConnectionIssueChanged(ExchangeWebSocket ws)
        {
            LastConnectionIssue = ws.LastConnectionIssue;
        }

        private void CallFuturesClosePosition(Order order, string senderID)
        {
            // The caller's order object is changed in place, so it can only reduce an existing
            // position; the placement is started without being awaited.
            order.ReduceOnly = true;
            PlaceNewOrderAsync(order, senderID);
        }

        private async Task InitializeAccountSettingsSafeAsync(AsterFuturesAccount account, AsterFuturesOrder[] openOrders, CancellationTokenSource? cancellationTokenSource = null)
        {
            var positions = new List<Position>();

            // The private stream is authorised once for the account, and any earlier listen key
            // is released first. A failed authorisation aborts the whole initialisation through
            // InitializeException.
            var initialVerificationStatus = await VerifyListenKeyAsync(null!, cancellationTokenSource).ConfigureAwait(false);

            if (!initialVerificationStatus)
                throw new InitializeException();

            ThrowIfRestartInitialize();

            foreach (var position in account.Positions)
            {
                // A position whose symbol is not stored as a future is skipped before its leverage
                // is recorded.
                var symbol = Exchange.SymbolStorage[position.Symbol, SymbolType.Future];

                if (symbol == null)
                    continue;

                if (position.Leverage != null)
                    Owner.Account.AddOrUpdateLeverage(symbol, null, null, position.Leverage.Value, false, LeverageSetupType.User);

                Position? translatedPosition = position.ToPosition(Exchange);

                if (translatedPosition == null)
                    continue;

                ThrowIfRestartInitialize();

                positions.Add(translatedPosition);
            }

            // ADL ranks are requested only when at least one position was translated.
            AsterAdlRank[]? assetSymbols = positions.Count == 0
                ? null
                : await LoadAdlQuantiles(cancellationTokenSource).ConfigureAwait(false);

            if (assetSymbols != null)
                lock (operationLock)
                {
                    RefreshAdlRankCache(assetSymbols);

                    foreach (var position in positions)
                        if (position != null)
                            position.AdlRiskLevel = GetAdlRiskLevel(adlRanks, position);
                }

            Owner.Account.Append(positions);
            Owner.Account.Append(account.Assets.Select(AsterAccountMapper.ToAsset));

            foreach (var openOrder in openOrders)
            {
                Order? order = openOrder.ToOrder(Exchange);

                if (order == null)
                    continue;

                if (order.Type == OrderType.StopLimit || order.Type == OrderType.TakeProfit)
                    order.ModifyingStatus = OrderModifyingStatus.Loading;

                Owner.Account.Append(order);
            }

            // A final check makes sure a restart requested during the last appends still aborts
            // initialisation.
            ThrowIfRestartInitialize();
        }

        private async Task<bool> VerifyListenKeyAsync(Position position, CancellationTokenSource? cancellationTokenSource)
        {
            ProgramCore.LogManager.Logging(
                    notification: AppNotification.ListenKeyAuthorizationStarted,
                    messageParameters: [Exchange.Type, SymbolType]);

            // Any listen key already held is released before a new one is requested; the position
            // argument is not read.
            if (listenKey != null)
                Exchange.Authorizer.RemoveListenKey(this);

            listenKey = await Exchange.Authorizer.AuthorizeAsync(this).ConfigureAwait(false);

            if (listenKey == null)
            {
                ProgramCore.LogManager.Logging(
                    notification: AppNotification.ListenKeyAuthorizationFailed,
                    messageParameters: [Exchange.Type, SymbolType]);

                return false;
            }

            // The expiry handler is attached only to a key that was successfully obtained.
            listenKey.OnExpired += OnListenKeyChangeHandler;

            ProgramCore.LogManager.Logging(
                notification: AppNotification.ListenKeyAuthorizationAuthorized,
                messageParameters: [Exchange.Type, SymbolType]);

            return true;
        }

        private async Task<T> LoadWithRestartCheckAsync<T>(Func<CancellationTokenSource?, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource = null)
        {
            var result = await loadFunc(cancellationTokenSource);

            // The check runs after the load completes, so a restart requested meanwhile throws and
            // the loaded result is dropped.
            ThrowIfRestartInitialize();

            return result;
        }

        private void ThrowIfRestartInitialize()
        {
            if (_restartInitialization)
                throw new RestartInitializeException();
        }

        private decimal? CalculateMaximumOrderValue(Symbol symbol, decimal leverage, decimal notionalTargetValue, bool isQuoteAsset)
        {
            decimal? markPrice;
            // The last tick price is used first, then the ticker's last price; if neither exists
            // there is no result.
            var lastTick = symbol.LastTick?.Price ?? symbol.LastTicker?.LastPrice;

            if (lastTick == null)
                return null;

            markPrice = symbol.GetRealPrice(lastTick.Value);

            // For example, a notional target of 100 at leverage 10 gives 1000.
            var leveragedNotional = notionalTargetValue * leverage;

            if (riskTiersBySymbol.TryGetValue(symbol, out var tier) && tier.Count > 0)
            {
                // The first tier, in the tier collection's order, whose MaxLeverage is at least
                // the requested leverage is used, and the last tier if none qualifies. A cap of
                // 500 turns 1000 into 500, and at a mark price of 2 that is 250 base units.
                var brackets = tier.Values
                    .Where(x => x.MaxLeverage >= leverage)
                    .FirstOrDefault() ?? tier.Values.Last();

                var res = Math.Min(leveragedNotional, brackets.NotionalCap);

                return isQuoteAsset ? res : res / markPrice;
            }

            // Without risk tiers for the symbol, the leveraged notional is not capped.
            return isQuoteAsset ? leveragedNotional : leveragedNotional / markPrice;
        }
    }
}
