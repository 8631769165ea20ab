/*
 * Root user connection for one exchange that owns a futures and a spot sub-connection keyed by
 * symbol type, builds its account, and reacts to settings changes. The constructor subscribes to
 * the settings' PropertyChanged. When MarginMode changes, the handler clears the account's
 * leverage info, pushes the new mode to the futures connection if it is connected, and notifies
 * DOM views over the message bus. It also builds a localized minimum-order-value message from the
 * symbol's minimum quantity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Messages;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading
{
    internal sealed class KucoinUserConnection : BaseRootUserConnection
    {
        public KucoinUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
            : base(settings, handler)
        {
            Settings.PropertyChanged += SettingsOnPropertyChanged;
        }

        /// <summary>
        /// Starts from empty settings with AutoConnect switched on.
        /// </summary>
        public static KucoinUserConnection CreateEmpty() => new(KucoinUserConnectionSettings.CreateEmpty()) { Settings = { AutoConnect = true } };

        public override string GetMinNotionalNotification(Order order, ref AppRestExceptionInfo? exceptionInfo)
        {
            // The price comes from the limit price, then the stop price, then the best bid for
            // buys or the best ask for sells.
            var price = order.Price ?? order.StopPrice ?? (order.Side == OrderSide.Buy ? order.Symbol.OrderBook.BestBid : order.Symbol.OrderBook.BestAsk);
            // A zero price or zero minimum quantity gives no usable minimum, so the base message
            // is used instead.
            if (price == 0 || order.Symbol.MinQuantity == decimal.Zero)
                return base.GetMinNotionalNotification(order, ref exceptionInfo);

            var realPrice = order.Symbol.GetRealPrice(price);
            var minQuantityValue = order.Symbol.MinQuantity;
            var minUsdValue = minQuantityValue * realPrice;
            // For example, a minimum quantity of 0.001 at a real price of 26500 gives 26.5, which
            // rounds up to 27.
            minUsdValue = Math.Ceiling(minUsdValue);

            // The ref parameter is overwritten, so the caller gets this error info along with the
            // returned text.
            exceptionInfo = new AppRestExceptionInfo(AppNotification.ExchangeMinNotionalError, 100001, NotificationOutputType.Local) { KnowledgeBaseLink = "KBVolumeXYIsLow" };
            return string.Format(CultureInfo.CurrentCulture, ProgramCore.Localizer["ExchangeMinNotionalThanUSDErrorNotification"], minQuantityValue.ToString(NumericUtility.InvariantCultureInfo), minUsdValue.ToString(NumericUtility.InvariantCultureInfo));
        }

        public override void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false)
        {
            Connections = new Dictionary<SymbolType, IExchangeUserConnectionByType>
            {
                { SymbolType.Future, new KucoinFuturesUserConnection(this, handler) },
                { SymbolType.Spot, new KucoinSpotUserConnection(this, handler) },
            };
        }

        internal override void InitAccount()
        {
            Account = new ExchangeAccount(this);
        }

        private void SettingsOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, "MarginMode", StringComparison.Ordinal))
            {
                Account.ClearLeveragesInfo();

                // The Future entry set by CreateUserConnections must exist, or this lookup throws.
                var futuresConnection = (KucoinFuturesUserConnection)Connections[SymbolType.Future];
                if (futuresConnection.Status == ConnectionStatus.Connected)
                    futuresConnection.UpdateMarginMode(null);

                ProgramCore.BusService.SendMessage(this, typeof(DomViewModel), new MarginModeChangedMessage());
            }
        }
    }
}
