using System.Globalization;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading
{
    internal partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
    {
        static BinanceFutureUserConnection()
        {
            TimeOut = TimeSpan.FromSeconds(30);
            RefreshDelay = TimeSpan.FromMilliseconds(500);
        }

        /// <summary>
        /// Returns null when the symbol has neither a last tick nor a ticker price, so callers
        /// cannot size the order at all. The result is in USD when use_usd is set, otherwise in
        /// base units at the current real price.
        /// </summary>
        private decimal? NormalizeVolume(Symbol symbol, decimal leverage, decimal volume, bool use_usd)
        {
            var tick = symbol.LastTick;
            var lastPrice =
                tick?.Price ??
                symbol.LastTicker?.LastPrice;

            if (lastPrice == null)
                return null;

            var price = symbol.GetRealPrice(lastPrice.Value);

            // Negative input is clamped to zero, so the result is never negative.
            if (volume < decimal.Zero) volume = decimal.Zero;

            // The volume is treated as margin; multiplying by leverage gives the notional, e.g.
            // 100 at 20x is 2000.
            var volumeInUsd = volume * leverage;

            // The risk-tier map is read under the lock because other paths replace it.
            using (sjblv86Synx.EnterScope())
            {
                if (GislvdtuLUv.TryGetValue(symbol, out var tiers) && tiers.Count > 0)
                {
                    // Takes the first tier whose MaxLeverage still allows the requested leverage;
                    // if none does, the last tier is used. This relies on the tier collection's
                    // enumeration order.
                    var availableTier = tiers.Values.FirstOrDefault(x => x.MaxLeverage >= leverage)
                                        ?? tiers.Values.Last();

                    // The notional is capped by the tier's NotionalCap, e.g. 2000 with a cap of
                    // 1500 gives 1500, or 30 units at a price of 50.
                    var minNotional = Math.Min(volumeInUsd, availableTier.NotionalCap);

                    return use_usd ? minNotional : minNotional / price;
                }

                // Without tiers for the symbol no cap applies and the raw notional is returned.
                return use_usd ? volumeInUsd : volumeInUsd / price;
            }
        }

        private async Task<BinanceFuturesAccount?> LoadOrSetDefaultAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            return await LoadFunc(c => Exchange.GetAccountAsync(c?.Token ?? CancellationToken.None), cancellationTokenSource);
        }

        private async Task<BinanceAdlRank[]?> LoadOrSetAdlRanksAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            return await LoadFunc(c => Exchange.GetAdlRankingAsync(c?.Token ?? CancellationToken.None), cancellationTokenSource);
        }

        private async Task<BinanceFuturesOrder[]?> LoadOrSetOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            return await LoadFunc(c => Exchange.GetAllOpenOrdersAsync(c?.Token ?? CancellationToken.None), cancellationTokenSource);
        }

        private async Task<BinanceFuturesAlgoOrder[]?> LoadOrSetOpenAlgoOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            return await LoadFunc(c => Exchange.GetAllOpenAlgoOrdersAsync(c?.Token ?? CancellationToken.None), cancellationTokenSource);
        }

        private async Task<BinanceFuturesUserTrade[]?> LoadOrSetTradesAsync(Symbol symbol, long? endTime = null, CancellationTokenSource? cancellationTokenSource = null)
        {
            return await LoadFunc(c => Exchange.GetUserTradesAsync(symbol, endTime, c?.Token ?? CancellationToken.None), cancellationTokenSource);
        }

        /// <summary>
        /// All loaders go through this one wrapper, so the token is taken from the source here and
        /// an absent source means CancellationToken.None.
        /// </summary>
        private async Task<T> LoadFunc<T>(Func<CancellationTokenSource?, Task<T>> loadFunc, CancellationTokenSource? cancellationTokenSource = null)
        {
            return await loadFunc(cancellationTokenSource);
        }

        private async Task<bool> UpdateListenKeyAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            var result = await Exchange.UpdateListenKeyAsync(cancellationTokenSource?.Token ?? CancellationToken.None);

            // Only an explicit true counts as success; false or null leaves the current key and
            // stream untouched.
            if (result is not true) return false;

            // The same key object is passed as both the dead and the new key, which re-attaches
            // the handler and reconnects the stream with the current key.
            ListenKey_OnExpired(L12lvYuHHL0!, L12lvYuHHL0!);

            return true;
        }

        /// <summary>
        /// Unsubscribes before subscribing so the handler stays attached exactly once when the dead
        /// and new keys are the same object.
        /// </summary>
        private void ListenKey_OnExpired(IListenKey deadKey, IListenKey newKey)
        {
            deadKey.OnExpired -= ListenKey_OnExpired;

            L12lvYuHHL0 = newKey;
            L12lvYuHHL0.OnExpired += ListenKey_OnExpired;

            // Blocks until the private stream reconnects on the new key; if there is no stream,
            // only the key is swapped.
            INHlvxvxO4Y?.ReconnectAsync(ConnectionIssueReason.ListenKeyExpired, "wss://fstream.binance.com/private/ws/" + L12lvYuHHL0.Key).Wait();
        }

        private void ProcessOrderWs_OnBinanceAccountUpdate(BinanceFuturesAccountMessage message)
        {
            foreach (var assetData in message.UpdateData.Balances)
            {
                var assetUpdate = BinanceAccountMapper.ToAssetUpdate(assetData);

                Owner.Account.Append(assetUpdate);
            }

            // Positions in the account message carry leverage, which is applied after the balances
            // and before the account is broadcast.
            UpdateLeverages(message.UpdateData.Positions.Select(x => (x.Symbol, x.Leverage)));

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        }

        private void UpdateLeverages(IEnumerable<(string Symbol, int? Leverage)> updates)
        {
            foreach (var u in updates)
            {
                // Entries without a leverage value, or for a symbol the storage does not know, are
                // skipped.
                if (u.Leverage is not { } lev)
                    continue;

                var s = Exchange.SymbolStorage[u.Symbol, SymbolType.Future];

                if (s == null)
                    continue;

                var isWaiting = false;
                var waitingSetup = LeverageSetupType.User;

                // A pending request from TrySetLeverage is consumed here, so the confirmed update
                // carries that setup type and is matched only once.
                if (WaitedLeverages.TryGetValue(s, out var wanted))
                {
                    isWaiting = true;
                    waitingSetup = wanted;
                    WaitedLeverages.Remove(s);
                }

                Owner.Account.AddOrUpdateLeverage(s, null, null, lev, isWaiting, waitingSetup);
            }
        }

        private void ProcessOrderWs_OnOrderUpdateMessage(BinanceFuturesOrderDataMessage orderData)
        {
            var orderUpdate = BinanceOrderMapper.ToOrderUpdate(orderData, Exchange);

            ProcessOrderUpdates(orderUpdate, orderData.OrderId, orderData.ClientOrderId);
        }

        private void ProcessOrderWs_OnAlgoOrderUpdateMessage(BinanceFuturesAlgoOrderDataMessage orderData)
        {
            var orderUpdate = BinanceOrderMapper.ToOrderUpdate(orderData, Exchange);

            ProcessOrderUpdates(orderUpdate, orderData.OrderId, orderData.ClientOrderId);
        }

        private void ProcessOrderUpdates(OrderUpdates? orderUpdate, long orderId, string clientOrderId)
        {
            if (orderUpdate != null)
            {
                Owner.Account.Append(orderUpdate.Value.Order);
                // The trade is appended with both exchange and client ids so it can be linked to
                // its order.
                Owner.Account.Append(orderUpdate.Value.Trade, orderId.ToString(CultureInfo.InvariantCulture), clientOrderId);
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());

                //Костыль на обновление позиций
                if (orderUpdate.Value.Trade != null)
                    UpdatePositionsInBackground();
            }
        }

        private void ProcessStreamConnection_ConnectionStateChanged(object? sender, EventArgs e)
        {
            // While connecting or disconnecting, this connection owns its status, so stream state
            // changes are ignored.
            if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting) return;

            if (INHlvxvxO4Y == null) return;

            LastConnectionIssue = INHlvxvxO4Y.LastConnectionIssue;
            Status = INHlvxvxO4Y.Status;
        }

        private void ProcessStreamConnection_OnReconnectionHappened(ExchangeWebSocket sender)
        {
            LastConnectionIssue = sender.LastConnectionIssue;
        }

        private void FutureUserConnection_OnOrderChange(Order order, string senderID)
        {
            // A changed order is resent as reduce-only, so it can only shrink a position. The
            // returned task is not awaited.
            order.ReduceOnly = true;
            PlaceNewOrderAsync(order, senderID);
        }

        private async Task ExchangeConnection_OnOrdersPlace(List<Order> orders, string senderID)
        {
            var groups = orders.GroupBy(x => x.Symbol);

            foreach (var group in groups)
            {
                List<Order> unplacedOrders = [.. group];

                // If any order in the group lacks a client id, the group's orders are cancelled by
                // client id and all orders are placed one by one. The return then skips the
                // remaining symbols and the final position refresh.
                if (unplacedOrders.Any(x => string.IsNullOrWhiteSpace(x.ClientID)))
                {
                    await CancelOrdersByClientIdAsync(group.Key, default);

                    foreach (var order in unplacedOrders)
                        await PlaceNewOrderAsync(order, senderID);

                    return;
                }

                while (unplacedOrders.Count > 0)
                {
                    var localUnplacedOrders = unplacedOrders;

                    // A uniform group of market, limit or GTD orders is placed once. Stop-loss and
                    // take-profit orders are then moved by the quantity actually filled, e.g. 10
                    // requested with 3 left unfilled gives 7.
                    if (unplacedOrders.GroupBy(x => x.Type).Count() == 1 &&
                        (localUnplacedOrders[0].Type == OrderType.Market || localUnplacedOrders[0].Type == OrderType.Limit || localUnplacedOrders[0].Type == OrderType.LimitGTD))
                    {
                        var positionBefore = await OwnerPosition.GetPositionAsync(group.Key);
                        var placingQty = unplacedOrders.Sum(x => x.VolumeRest);
                        // The cast through the interface lets a batch-capable implementation take
                        // over.
                        var requestedQuantity = (IExchangeUserConnectionByType)this is IExchangeBatchOrdersPlacer batchPlacer ?
                            await batchPlacer.PlaceOrdersInBatchAsync(unplacedOrders, senderID) :
                            await PlaceOrdersIndividuallyAsync(unplacedOrders, senderID);

                        var placedQuantity = placingQty - requestedQuantity.Sum(x => x.VolumeRest);

                        var outLinkedResult = new List<Order>(16);
                        await MoveSLTPAfterExecutionAsync(group.Key, positionBefore, placedQuantity, unplacedOrders, [], outLinkedResult);

                        break;
                    }

                    List<Order> failedOrders;
                    try
                    {
                        if ((IExchangeUserConnectionByType)this is IExchangeBatchOrdersPlacer batchPlacer)
                            failedOrders = await batchPlacer.PlaceOrdersInBatchAsync(unplacedOrders, senderID);
                        else
                            failedOrders = await PlaceOrdersIndividuallyAsync(unplacedOrders, senderID);
                    }
                    catch (Exception ex)
                    {
                        // If placement throws, every order counts as failed. Failed orders are
                        // removed, so each pass only shrinks the list.
                        failedOrders = unplacedOrders;
                        TraceService.WriteInfo(senderID, ex);
                    }

                    foreach (var failedOrder in failedOrders)
                        unplacedOrders.Remove(failedOrder);
                }
            }

            await UpdateAllPositionsProperties();
        }

        private async Task ExchangeConnection_OnOrdersModify(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
        {
            await ModifyOrdersAsync(modifiedOrders, originalOrders);
            await UpdateAllPositionsProperties(chainID);
        }

        private async Task ExchangeConnection_OnOrdersCancel(List<Order> orders, string senderID, Guid chainID)
        {
            var unplaced = new List<Order>(orders);

            foreach (var o in orders)
            {
                var clientId = o.ClientID;

                if (string.IsNullOrWhiteSpace(clientId))
                {
                    await CancelOrderAsync(o.Symbol, o.ID);
                    unplaced.Remove(o);
                    continue;
                }

                // Only market, limit and GTD orders are cancelled by client id here. A plain
                // cancel is tried first, and the algo cancel only when it fails.
                if (o.Type is not (OrderType.Market or OrderType.Limit or OrderType.LimitGTD))
                    continue;

                var success =
                    await CancelOrderAsync(o.Symbol, null, clientId) ||
                    await CancelAlgoOrdersAsync(o.Symbol, null, clientId);

                if (!success) continue;

                unplaced.Remove(o);
            }

            // Orders left in the unplaced list are treated as already handled when the cancel by
            // client id runs. An empty list uses the symbol of no order.
            await CancelOrdersByClientIdAsync(orders.FirstOrDefault()?.Symbol, orders.Where(x => unplaced.All(y => y.ID != x.ID)).ToArray());
            // Stop orders are tried through both the regular and the algo endpoints, because
            // either one may hold them.
            foreach (var b in unplaced.Where(x => x.Type == OrderType.StopLimit || x.Type == OrderType.StopMarket))
            {
                await CancelOrderAsync(b.Symbol, null, b.ClientID);
                await CancelAlgoOrdersAsync(b.Symbol, null, b.ClientID);
            }

            await UpdateAllPositionsProperties(chainID);
        }

        private async Task ExchangeConnection_OnOrdersCancelAll()
        {
            await CancelAllOrdersAsync(null);
            await UpdateAllPositionsProperties();
        }

        private async Task<BinanceInitializationResult> LoadInitialDataAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            int processItems = await LoadAccountTypeAsync(cancellationTokenSource);

            var account = await LoadOrSetDefaultAccountAsync(cancellationTokenSource);

            BinanceFuturesOrder[]? openOrders = null;
            BinanceFuturesAlgoOrder[]? openAlgoOrders = null;

            // processItems is a bit set: bit 0b0010 loads regular and algo open orders and clears
            // pending leverages, and bit 0b0100 only raises the update events.
            if (processItems is not 0)
            {
                if ((processItems & 0b0010) == 0b0010)
                {
                    openOrders = await LoadOrSetOpenOrdersAsync(cancellationTokenSource);
                    WaitedLeverages = [];
                }

                if ((processItems & 0b0010) == 0b0010)
                    openAlgoOrders = await LoadOrSetOpenAlgoOrdersAsync(cancellationTokenSource);

                if ((processItems & 0b0010) + (processItems & 0b0100) != 0)
                {
                    OpenOrdersUpdated?.Invoke(this, default!);
                    PositionUpdated?.Invoke(this, default!);
                }
            }

            // Risk tiers must load before orders are sized by NormalizeVolume.
            await UpdateRiskTiersAsync(cancellationTokenSource);
            await LoadAccountSettingsAsync(cancellationTokenSource);

            return new(account!, openOrders, openAlgoOrders);
        }

        private async Task ProcessAccountData(BinanceFuturesAccount account, BinanceFuturesOrder[]? openOrders, BinanceFuturesAlgoOrder[]? openAlgoOrders, CancellationTokenSource? cancellationTokenSource = null)
        {
            // Every regular open order must map to an order; algo orders that do not map are
            // skipped.
            var allOrders = (openOrders ?? []).Select(x => BinanceOrderMapper.ToOpenOrder(x, Exchange)!.Value.Order).ToList();

            // One timestamp is shared by all positions built in this pass.
            var nowTime = DateTime.UtcNow.Ticks;

            foreach (var o in openAlgoOrders ?? [])
            {
                var o0 = BinanceOrderMapper.ToOpenOrder(o, Exchange);

                if (o0 == null)
                    continue;

                allOrders.Add(o0.Value.Order);
            }

            if (account.Assets.Length is not 0)
            {
                var assetsUpdate = account.Assets.Select(BinanceAccountMapper.ToAsset);
                Owner.Account.Update(assetsUpdate.ToArray(), false);
            }

            if (account.Positions.Length is not 0)
            {
                // Positions matched to open orders are updated by UpdateByOpenOrders; the rest are
                // mapped individually below.
                var placed = Owner.Account.UpdateByOpenOrders(account.Positions, allOrders, Exchange, nowTime);

                foreach (var pos in account.Positions.Where(x => !placed.Contains(x.Symbol)))
                {
                    var position = BinanceAccountMapper.ToPosition(pos, Exchange, nowTime);

                    if (position != null && WaitedLeverages.TryGetValue(position.Symbol!, out var value))
                    {
                        // A pending leverage request is cleared only when the position's setup
                        // type matches the requested one.
                        if (value == position.Symbol!.LeverageSetupType)
                        {
                            position.Symbol!.IsWaitingLeverageUpdate = false;
                            WaitedLeverages.Remove(position.Symbol!);
                        }
                    }

                    Owner.Account.AddOrUpdatePosition(position);
                }
            }

            // Maps client ids to exchange ids so later cancels and modifies by client id can
            // resolve them.
            foreach (var order in allOrders.Where(x => !string.IsNullOrWhiteSpace(x.ClientID)))
                DirectOrderIdMap[order.ClientID!] = order.ID;

            Owner.Account.AddOrUpdateOpenOrders(allOrders!, true);
        }

        private async Task<TradingPermissionType> GetTradingPermissionAsync(CancellationTokenSource? cancellationTokenSource = null)
        {
            var result = await Exchange.GetConnectedTradingPermissionAsync(cancellationTokenSource?.Token ?? CancellationToken.None);

            if (!result.Success)
                return TradingPermissionType.NoPermissionsForTransactions;

            return result.Data.TradingPermission;
        }

        private async Task KeepAliveListenKeyLoop()
        {
            CancellationTokenSource? taskSource = null;

            while (true)
            {
                // The key is refreshed every 30 minutes. Each renewal waits another minute and
                // replaces the previous pending attempt through ReInit.
                await Task.Delay(TimeSpan.FromMinutes(30), CancellationToken.None);

                async ValueTask<bool> task(CancellationToken t)
                {
                    await Task.Delay(TimeSpan.FromMinutes(1), t);
                    return await UpdateListenKeyAsync(taskSource).ConfigureAwait(false);
                }

                taskSource = taskSource.ReInit(task);
            }
        }

        private async Task<bool> TrySetLeverage(Symbol symbol, string url, string senderID)
        {
            TraceService.WriteTrace(senderID, $"[{this}] Множитель изменен: будем запрашивать {(symbol.LeverageSetupType == LeverageSetupType.User ? "текущий" : "макс")} для {symbol}");

            // Symbols with no leverage type, or with type None, are never changed.
            if (!symbol.LeverageType.HasValue || symbol.LeverageType == LeverageType.None)
                return false;

            // For user setup the bracket is fetched only when editing is forbidden. For the other
            // setups the maximum bracket is used.
            int? mlev = 
                symbol.LeverageSetupType == LeverageSetupType.User ?
                (symbol.LeverageType is null or not LeverageType.ForbiddenEdit ? null : await Exchange.GetLeverageBracketsAsync(symbol, Owner)) :
                await Exchange.GetMaxLeverageBracketsAsync(symbol, Owner);

            var rpm = await Exchange.ApplyLeverageAsync(url);

            // HalfMax and Max requests report failure when the maximum exceeds 70, even though the
            // leverage request was already sent.
            if ((symbol.LeverageSetupType == LeverageSetupType.HalfMax || symbol.LeverageSetupType == LeverageSetupType.Max) && mlev is > 0 and > 70)
                return false;

            WaitedLeverageSetup leverageSetup = new(symbol, symbol.LeverageType == LeverageType.Emulated, mlev ?? 0, mlev ?? 0, rpm);

            var leverageData =
                $"Leverage={leverageSetup.Leverage}" +
                $", LeverageType={leverageSetup.LeverageType}" +
                $", MaxLeverage={leverageSetup.MaxLeverage}" +
                $", IsWaiting={leverageSetup.IsWaiting}" +
                $", LeverageSetup={leverageSetup.LeverageSetup}";

            TraceService.WriteTrace(senderID, $"[{this}] Leverage for {symbol.Name} set success!\nLeverageInfo: {leverageData}");

            // When rpm is false, the account is marked as waiting directly. Otherwise the setup is
            // recorded in WaitedLeverages until a stream update confirms it.
            if (!rpm!)
                Owner.Account.AddOrUpdateLeverage(symbol, null, mlev, leverageSetup.Leverage, true, leverageSetup.LeverageSetup);
            else
            {
                Owner.Account.AddOrUpdateLeverage(symbol, null, mlev, leverageSetup.Leverage, false, leverageSetup.LeverageSetup);
                WaitedLeverages.Add(symbol, leverageSetup.LeverageSetup);
            }

            return true;
        }

        private void ThrowIfInitializeStopped()
        {
            if (isKlhRY7qN3)
                throw new RestartInitializeException();
        }

        private async Task<bool> ClosePositionByMarketAsync(Position position, CancellationTokenSource? cancellationTokenSource = null)
        {
            // Only a positive size on a known symbol can be closed; zero or null data is logged
            // and rejected.
            if (position is not { Size: > 0 } || position.Symbol is null)
            {
                TraceService.WriteWarning(ProgramCore.AppInfo, $"Некорректные данные {position?.Size}");
                return false;
            }

            // Closes with a reduce-only market order on the opposite side, for the full size, in
            // the position's mode.
            var url = Exchange.BuildUrl<BinanceApiMethod_MarketOrder>(
                ("symbol", position.Symbol),
                ("side", BinanceEnumConverter.ConvertEssenceToIn<TradeSide, BinanceTradeSide>(position.Side == TradeSide.OpenLong ? TradeSide.CloseShort : TradeSide.CloseLong)),
                ("type", BinanceOrderType.MARKET),
                ("quantity", position.Size.ToStringInvariant()),
                ("reduceOnly", "true"),
                ("positionSide", BinanceEnumConverter.ConvertEssenceToIn<TradeMode, BinanceTradeMode>(position.Mode)),
                ("timestamp", CompatibilityExtensions.TimeStamp));

            var result = await Exchange.PlaceNewOrdersAsync(url, cancellationTokenSource?.Token ?? CancellationToken.None);

            if (result.Success)
                return true;

            TraceService.WriteInfo(ProgramCore.AppInfo, $"[{this}] Ошибка при закрытии позиции по символу {position.Symbol.Name} Code {result.Error?.ErrorCode}: {result.Error?.ErrorMessage}");

            return false;
        }

        // NOTE: обработчик позволяет сделать рестарт инициализации для конкретной биржи в случае перезагрузки сервера
        private async void OnBinanceListingOnServerRestaringAsync(object sender, ListingEventArgs e)
        {
            if (e.ExchangeName != Exchange.Name) return;

            // The connection is disposed before initialization restarts, so streams and handlers
            // are not duplicated.
            await DisposeAsync();

            await ThreadInitTokenSource.ReInitAsync(InitializeWithFullRestart);
        }
    }
}
