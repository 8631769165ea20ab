/*
 * Turns trading, connection, listing, clock and team-alert events into notification messages,
 * sending each one only when the matching setting in the notification config allows it. Every
 * message goes out through one SendMessage helper on the program bus, addressed to
 * INotificationListener receivers. Initialize creates the processor and subscribes to the clock
 * tick and team alerts, and Dispose undoes both. The big-volume and large-print triggers need that
 * processor, so they send nothing before Initialize or after Dispose. Stop halts sound and voice
 * playback directly instead of going through the bus.
 */
using TradeApp.Models.Configuration.App.Enums;
using System;
using System.Threading.Tasks;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.Messages.Notifications;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.TradingSystem.TradingCore.BraroroLK;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.Core
{
    /// <summary>
    /// Notifications generator based on system events
    /// </summary>
    internal sealed class NotificationProvider : IBusSender, IDisposable
    {
        /// <summary>
        /// Localizer key that CustomVoiceName reads.
        /// </summary>
        public const string CustomVoiceNameKey = "CustomVoice";
        public const string UploadTriggerNameKey = "UploadTriggerName";

        /// <summary>
        /// Created in Initialize, then disposed and set to null in Dispose. While it is null, the
        /// big-volume and large-print triggers return without sending anything.
        /// </summary>
        private NotificationsProcessor mProcessor;

        #region PROPERTIES

        public string CustomVoiceName
        {
            get
            {
                // The localizer is queried on every read, so the text is never cached here.
                return ProgramCore.Localizer[CustomVoiceNameKey];
            }
        }

        /// <summary>
        /// Settings are read fresh from the config manager on every access, so a changed setting
        /// applies to the next trigger.
        /// </summary>
        private static NotificationConfig Config => ProgramCore.ConfigManager.Notifications;

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// This method checks if order is SL or TP order
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static bool IsSLTPOrderExecution(Order order)
        {
            // The order type is checked first. For example, an AppStopLoss order returns true
            // without consulting the strategic handler. Other types fall through to the strategic
            // order handler lookup by ClientID.
            switch (order.Type)
            {
                case OrderType.StopLoss:
                case OrderType.TakeProfit:
                case OrderType.AppStopLoss:
                case OrderType.AppTakeProfit:
                    //strict SL/TP order types
                    return true;
                default:
                    break;
            }

            //out of box TP/SL order type
            if (TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(order.ClientID, true)
                || TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(order.ClientID, true))
            {
                // The order type is not an SL/TP type, but the strategic handler reports its
                // ClientID as a stop-loss or take-profit.
                return true;
            }

            //standard notification
            return false;
        }

        public void Initialize()
        {
            // The processor is created here and nowhere else, so calling Initialize is what
            // enables the big-volume and large-print triggers.
            mProcessor = new NotificationsProcessor();
            ProgramCore.Clock.SecondTick += OnSecond;
            BraroroTeams.OnAlertReceived += OnTeamAlert;
        }

        public void Stop()
        {
            // Stops only playback. Unlike Dispose, it leaves the event subscriptions and the
            // processor in place.
            ProgramCore.SoundsProvider.Stop();
            ProgramCore.VoiceProvider.StopPlaying();
        }

        public void Dispose()
        {
            // Unsubscribing keeps the clock and the team alerts from calling into this object
            // after disposal.
            ProgramCore.Clock.SecondTick -= OnSecond;
            BraroroTeams.OnAlertReceived -= OnTeamAlert;
            // The null-conditional lets Dispose run even if Initialize was never called.
            mProcessor?.Dispose();
            mProcessor = null;
        }

        /// <summary>
        /// Use this method for notifying Exchange Reconnect
        /// </summary>
        /// <param name="exchangeType">exchange type</param>
        public void TriggerExchangeConnectNotification(ExchangeType exchangeType)
        {
            var itemSettings = Config;
            // Reconnect and disconnect share one enabled flag and one sound setting. A null sound
            // suppresses the message even when the flag is on.
            if (!itemSettings.IsExchangeReconnectNotificationEnabled
                || itemSettings.ExchangeReconnectionSelectedSound == null)
            {
                return;
            }

            SendMessage(new ExchangeConnectNotificationMessage(exchangeType));
        }

        /// <summary>
        /// Use this method for notifying Exchange Disconnect
        /// </summary>
        public void TriggerExchangeDisconnectNotification()
        {
            var itemSettings = Config;
            if (!itemSettings.IsExchangeReconnectNotificationEnabled
                || itemSettings.ExchangeReconnectionSelectedSound == null)
            {
                return;
            }
            SendMessage(new ExchangeDisconnectNotificationMessage());
        }

        /// <summary>
        /// Use this method for notifying order book signal levels
        /// </summary>
        /// <param name="level"></param>
        /// <param name="symbol"></param>
        public void TriggerOrderBookSignalLevelNotification(PriceLevel level, Symbol symbol)
        {
            var itemSettings = Config;
            // With &&, the message is skipped only when the notification display is off and the
            // sound is also null or empty. For example, display off with a sound selected still
            // sends.
            if (!itemSettings.OrderBookSignalLevelsShowNotification && string.IsNullOrEmpty(itemSettings.OrderBookSignalLevelsSelectedSound))
                return;

            SendMessage(new OrderBookSignalLevelNotificationMessage(level, symbol));
        }

        /// <summary>
        /// Use this method for notifying chart signal levels
        /// </summary>
        /// <param name="level"></param>
        /// <param name="symbol"></param>
        public void TriggerChartSignalLevelNotification(DrawingObject level, Symbol symbol)
        {
            var itemSettings = Config;
            // Same rule as for order book levels: either display enabled or a non-empty sound is
            // enough to send.
            if (!itemSettings.ChartSignalLevelsShowNotification && string.IsNullOrEmpty(itemSettings.ChartSignalLevelsSelectedSound))
                return;

            SendMessage(new ChartSignalLevelNotificationMessage(level, symbol));
        }

        /// <summary>
        /// Use this method for notifying order execution
        /// </summary>
        /// <param name="order">Executed order</param>
        public void TriggerOrderExecutedNotification(Order order)
        {
            var itemSettings = Config;
            // The flag is chosen by order kind. For example, a TakeProfit order with SL/TP
            // notifications on but plain execution notifications off is still sent.
            if (!(IsSLTPOrderExecution(order)
                ? itemSettings.IsSLTPExecutionNotificationEnabled
                : itemSettings.IsOrderExecutionNotificationEnabled))
            {
                return;
            }

            SendMessage(new OrderExecutedOrderNotificationMessage(order));
        }

        /// <summary>
        /// Use this method for notifying order set
        /// </summary>
        /// <param name="order">Placed order</param>
        public void TriggerOrderPlacementNotification(Order order)
        {
            // Market orders never produce a placement notification, whatever the setting.
            if (!Config.IsOrderPlacementNotificationEnabled
                || order.Type == OrderType.Market)
            {
                return;
            }

            var book = order.Symbol.OrderBook;
            var isBookReady = book.IsReady;
            // When the book is not ready, ask and bid are passed as 0 together with isBookReady =
            // false. This way a receiver can tell that the zeros are not real prices.
            var ask = isBookReady ? book.BestAsk : 0;
            var bid = isBookReady ? book.BestBid : 0;
            SendMessage(new OrderPlacementNotificationMessage(order, ask, bid, isBookReady));
        }

        /// <summary>
        /// Use this method for notifying deal execution
        /// </summary>
        /// <param name="deal">Executed deal</param>
        /// <param name="isReversal">Is this execution reversal</param>
        public void TriggerOrderExecutedNotification(Deal deal, Symbol symbol, bool isReversal, string closingFillClientOrderId = null)
        {
            // This deal overload checks only the general execution flag and makes no SL/TP
            // distinction, unlike the Order overload.
            if (!Config.IsOrderExecutionNotificationEnabled)
            {
                return;
            }

            SendMessage(new OrderExecutedDealNotificationMessage(deal, symbol, isReversal, closingFillClientOrderId));
        }

        /// <summary>
        /// Use this method for notifying order removal
        /// </summary>
        /// <param name="order">Removed order</param>
        public void TriggerCancelOrderNotification(Order order)
        {
            if (!Config.IsOrderRemovalNotificationEnabled)
            {
                return;
            }

            SendMessage(new CancelOrderNotificationMessage(order));
        }

        /// <summary>
        /// Use this method for notifying big volume
        /// </summary>
        /// <param name="entry">order book entry with big volume</param>
        /// <param name="symbol">security</param>
        /// <param name="dom">DOM control</param>
        public void TriggerBigVolumeNotification(DomViewModel.BidRange entry, Symbol symbol, DomViewModel dom)
        {
            // The processor decides whether the volume and its money value qualify. This class
            // sends only when both the processor exists and it accepts the entry.
            if (mProcessor == null
                || !mProcessor.CanHandleBigVolume(symbol, dom, entry.Volume, entry.VolumeVoluneInMoney, entry.StartPrice, true))
            {
                return;
            }

            SendMessage(new BigVolumeNotificationMessage(entry.Volume, entry.VolumeVoluneInMoney, entry.StartPrice, symbol, dom));
        }

        /// <summary>
        /// Use this method for notifying big volume
        /// </summary>
        /// <param name="entry">order book entry with big volume</param>
        /// <param name="symbol">security</param>
        /// <param name="dom">DOM control</param>
        public void TriggerBigVolumeNotification(DomViewModel.AskRange entry, Symbol symbol, DomViewModel dom)
        {
            // Identical to the BidRange overload except for the entry type.
            if (mProcessor == null
                || !mProcessor.CanHandleBigVolume(symbol, dom, entry.Volume, entry.VolumeVoluneInMoney, entry.StartPrice, true))
            {
                return;
            }

            SendMessage(new BigVolumeNotificationMessage(entry.Volume, entry.VolumeVoluneInMoney, entry.StartPrice, symbol, dom));
        }

        /// <summary>
        /// Use this method for notifying large print
        /// </summary>
        /// <param name="entry">deal entry with large quantity</param>
        /// <param name="symbol">security</param>
        /// <param name="dom">DOM control</param>
        public void TriggerLargePrintNotification(DealElement entry, Symbol symbol, DomViewModel dom)
        {
            // The deal's price span (MinPrice to MaxPrice), quantity and USD quantity are handed
            // to the processor for the size check before sending.
            if (mProcessor == null
                || !mProcessor.CanHandleLargePrint(symbol, dom, entry.MinPrice, entry.MaxPrice, entry.Quantity, entry.QuantityInUSD, true))
            {
                return;
            }

            SendMessage(new LargePrintNotificationMessage(entry.Quantity, entry.QuantityInUSD, entry.MinPrice, entry.MaxPrice, symbol, dom));
        }

        /// <summary>
        /// Use this method for notifying Listing
        /// </summary>
        /// <param name="symbol">security</param>
        /// <param name="offset">listing notification offset</param>
        public void TriggerListingNotification(Symbol symbol, ListingNotificationOffset offset)
        {
            // Only the global listing flag is checked here. The offset is passed through
            // unexamined.
            if (!Config.IsListingNotificationEnabled)
            {
                return;
            }
            SendMessage(new ListingNotificationMessage(symbol, offset));
        }

        /// <summary>
        /// Triggers preview of "voice" notification
        /// </summary>
        /// <param name="activeField"></param>
        /// <param name="voiceText"></param>
        /// <param name="exchangeType"></param>
        public Task TriggerPreviewVoiceNotification(string activeField, string voiceText, ExchangeType? exchangeType, Action finishedCallback, string selectedVoiceOverride = null)
        {
            // A null text sends nothing but still invokes the callback, so a caller waiting on it
            // is released. An empty string is not caught here and is sent.
            if (voiceText == null)
            {
                finishedCallback?.Invoke();
                return Task.CompletedTask;
            }

            SendMessage(new PreviewVoiceNotificationMessage(activeField, voiceText, exchangeType, selectedVoiceOverride, finishedCallback));
            // The returned task is already complete. The end of playback is reported only through
            // the callback carried inside the message.
            return Task.CompletedTask;
        }

        public void TriggerPreviewSoundNotification(string soundName)
        {
            // Null or empty sound names are ignored and nothing is sent.
            if (string.IsNullOrEmpty(soundName))
            {
                return;
            }

            SendMessage(new PreviewSoundNotificationMessage(soundName));
        }

        public void StopPreview()
        {
            // Goes through the bus, unlike Stop, which calls the sound and voice providers
            // directly.
            SendMessage(new StopPreviewNotificationMessage());
        }

        #endregion

        #region PRIVATE METHODS

        private void OnSecond(object sender, long e)
        {
            // Ticks during program initialization are dropped, as are all ticks while kline
            // notifications are disabled.
            if (ProgramCore.IsInitiallizing
                || !Config.IsNewChartKlineNotificationEnabled)
            {
                return;
            }

            // The message carries no data and is sent on every qualifying tick. This class does
            // not itself check whether a new kline exists.
            SendMessage(new NewKlineNotificationMessage());
        }

        private void OnTeamAlert(BraroroTeamAppAlert braroroAlert)
        {
            // Alerts with Self set are ignored.
            if (braroroAlert.Self)
            {
                return;
            }

            // Only BREAKING alerts use the breaking-alert flag. Every other alert type is handled
            // as a standard alert.
            if (braroroAlert.Type == BraroroTeamAlertType.BREAKING)
            {
                OnBreakingTeamAlert(braroroAlert);
            }
            else
            {
                OnStandardTeamAlert(braroroAlert);
            }
        }

        private void OnBreakingTeamAlert(BraroroTeamAppAlert braroroAlert)
        {
            if (!Config.IsBreakingAlertNotificationEnabled)
            {
                return;
            }

            SendMessage(new BreakingTeamAlertNotificationMessage(braroroAlert));
        }

        private void OnStandardTeamAlert(BraroroTeamAppAlert braroroAlert)
        {
            if (!Config.IsAlertNotificationEnabled)
            {
                return;
            }

            SendMessage(new TeamAlertNotificationMessage(braroroAlert));
        }

        private void SendMessage(object message)
        {
            // Every trigger funnels through here, with this instance as sender and
            // INotificationListener as the receiver type.
            ProgramCore.BusService.SendMessage(this, typeof(INotificationListener), message);
        }
        #endregion
    }
}
