/*
 * Handles the futures user data stream and sizes orders for this Binance connection. Balance and
 * order messages are mapped and appended to the owner's account, and then the account is broadcast
 * on the bus. When the listen key expires, the connection swaps in the new key and blocks while
 * the stream handler reconnects with it. The handler's connection state is copied here unless this
 * connection is itself connecting or disconnecting.
 */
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
        /// Returns null when neither the last tick nor the last ticker has a price. Example: volume
        /// 100 at leverage 10 gives 1000; a tier cap of 500 cuts this to 500, which is 10 units at
        /// a real price of 50.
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

            // Negative input is clamped to zero, so the notional is never negative.
            if (volume < decimal.Zero) volume = decimal.Zero;

            var volumeInUsd = volume * leverage;

            using (_riskTiersLock.EnterScope())
            {
                if (_riskTiers.TryGetValue(symbol, out var tiers) && tiers.Count > 0)
                {
                    // Takes the first tier, in the order the collection yields them, whose
                    // MaxLeverage covers the requested leverage; if none does, the last tier is
                    // used.
                    var availableTier = tiers.Values.FirstOrDefault(x => x.MaxLeverage >= leverage)
                                        ?? tiers.Values.Last();

                    var minNotional = Math.Min(volumeInUsd, availableTier.NotionalCap);

                    return use_usd ? minNotional : minNotional / price;
                }

                // With no risk tiers known for the symbol, the notional is not capped.
                return use_usd ? volumeInUsd : volumeInUsd / price;
            }
        }

        private void ListenKey_OnExpired(IListenKey deadKey, IListenKey newKey)
        {
            // Detaching from the dead key and attaching to the new one keeps exactly one
            // subscription, so the next expiry is handled too.
            deadKey.OnExpired -= ListenKey_OnExpired;

            _listenKey = newKey;
            _listenKey.OnExpired += ListenKey_OnExpired;

            // Wait() blocks the expiry callback until the reconnect finishes; nothing reconnects
            // when there is no handler.
            _futureUserHandler?.ReconnectAsync(ConnectionIssueReason.ListenKeyExpired, BinanceConsts.FuturesDefaultUserStreamUrl + _listenKey.Key).Wait();
        }

        private void ProcessOrderWs_OnBinanceAccountUpdate(BinanceFuturesAccountMessage message)
        {
            foreach (var assetData in message.UpdateData.Balances)
            {
                var assetUpdate = BinanceAccountMapper.ToAssetUpdate(assetData);

                Owner.Account.Append(assetUpdate);
            }

            // Leverages come from the positions in the same account message as the balances.
            UpdateLeverages(message.UpdateData.Positions.Select(x => (x.Symbol, x.Leverage)));

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        }

        private void UpdateLeverages(IEnumerable<(string Symbol, int? Leverage)> updates)
        {
            foreach (var u in updates)
            {
                // Positions without a leverage value, or whose symbol is not a known future, are
                // skipped.
                if (u.Leverage is not { } lev)
                    continue;

                var s = Exchange.SymbolStorage[u.Symbol, SymbolType.Future];

                if (s == null)
                    continue;

                var isWaiting = false;
                var waitingSetup = LeverageSetupType.User;

                // A pending leverage request for this symbol marks the update as the awaited one
                // with its setup type and is removed, so only the first matching update is
                // flagged. Otherwise the change counts as a user setup.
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

        /// <summary>
        /// A null update appends and broadcasts nothing. The exchange order id is passed to the
        /// trade as an invariant-culture string.
        /// </summary>
        private void ProcessOrderUpdates(OrderUpdates? orderUpdate, long orderId, string clientOrderId)
        {
            if (orderUpdate != null)
            {
                Owner.Account.Append(orderUpdate.Value.Order);
                Owner.Account.Append(orderUpdate.Value.Trade, orderId.ToString(CultureInfo.InvariantCulture), clientOrderId);
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());

                //Костыль на обновление позиций
                if (orderUpdate.Value.Trade != null)
                    UpdatePositionsInBackground();
            }
        }

        private void ProcessStreamConnection_ConnectionStateChanged(object? sender, EventArgs e)
        {
            // Handler state changes are ignored during this connection's own connect or
            // disconnect, so they cannot overwrite the status it is setting.
            if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting) return;

            if (_futureUserHandler == null) return;

            LastConnectionIssue = _futureUserHandler.LastConnectionIssue;
            Status = _futureUserHandler.Status;
        }

        private void ProcessStreamConnection_OnReconnectionHappened(ExchangeWebSocket sender)
        {
            LastConnectionIssue = sender.LastConnectionIssue;
        }

        private void ThrowIfInitializeStopped()
        {
            // Aborts an initialization in progress once a reinitialize has been requested.
            if (_needReinitialize)
                throw new RestartInitializeException();
        }

    }
}
