/*
 * Checks event triggers from trading, exchange, clock and team-alert sources against the user's
 * notification settings, and for each one allowed wraps the event in a typed message sent over the
 * program bus to INotificationListener receivers. Initialize creates the processor and subscribes
 * to the clock and team alerts. Until it runs, _processor is null and big-volume and large-print
 * triggers drop their events. Dispose undoes both subscriptions and releases the processor. Stop
 * halts sound and voice playback directly instead of going through the bus.
 */
using System;
using System.Threading.Tasks;
using TradeApp.Core.Bus.Messages.Notifications;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Core.SoundNotifications;

internal sealed class NotificationProvider : IBusSender, IDisposable
{
    public const string CustomVoiceNameKey = "CustomVoice";
    public const string UploadTriggerNameKey = "UploadTriggerName";

    /// <summary>
    /// Created in Initialize and cleared in Dispose. Big-volume and large-print threshold checks
    /// are delegated to it, and those triggers return early while it is null.
    /// </summary>
    private NotificationsProcessor _processor;

    public static bool IsSLTPOrderExecution(Order order)
    {
        // Native and app-side stop-loss/take-profit types are recognised by type alone. Other
        // orders fall through to the strategic order handler, which is asked by client ID whether
        // the order belongs to a stop-loss or take-profit.
        if (order.Type is OrderType.StopLoss or OrderType.TakeProfit or OrderType.AppStopLoss or OrderType.AppTakeProfit)
            return true;

        return TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(order.ClientID, true) ||
               TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(order.ClientID, true);
    }

    public void Initialize()
    {
        _processor = new NotificationsProcessor();

        // Each SecondTick may produce a new-kline message, subject to the checks in
        // OnNewChartKlineNotification.
        ProgramCore.Clock.SecondTick += OnNewChartKlineNotification;
        TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.OnAlertReceived += OnTeamAlertReceived;
    }

    public void Stop()
    {
        ProgramCore.SoundsProvider.Stop();
        ProgramCore.VoiceProvider.StopPlaying();
    }

    public void Dispose()
    {
        // Mirrors the subscriptions in Initialize so no handler keeps sending after disposal.
        // Calling Dispose before Initialize is harmless: removing an unregistered handler does
        // nothing, and the null-conditional call skips a missing processor.
        ProgramCore.Clock.SecondTick -= OnNewChartKlineNotification;
        TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.OnAlertReceived -= OnTeamAlertReceived;
        _processor?.Dispose();
        _processor = null;
    }

    public void TriggerExchangeConnectNotification(ExchangeType exchangeType)
    {
        // Returns when the exchange has no notification config, connection notifications are off,
        // or no connection sound is selected. Connect and disconnect share this same gate.
        if (ExchangeStorage.GetNotificationConfig(exchangeType) is not {
                IsExchangeСonnectionNotificationEnabled: true, ExchangeConnectionSelectedSound: not null
            } config) return;

        Send(new ExchangeConnectNotificationMessage(exchangeType));
    }

    public void TriggerExchangeDisconnectNotification(ExchangeType exchangeType)
    {
        if (ExchangeStorage.GetNotificationConfig(exchangeType) is not {
                IsExchangeСonnectionNotificationEnabled: true, ExchangeConnectionSelectedSound: not null
            } config) return;

        Send(new ExchangeDisconnectNotificationMessage(exchangeType));
    }

    public void TriggerExchangeLostConnectionNotification(SymbolType symbolType, ExchangeType exchangeType)
    {
        // Lost connection has its own flag and sound, independent of the connect/disconnect
        // settings.
        if (ExchangeStorage.GetNotificationConfig(exchangeType) is not {
                IsExchangeLostСonnectionNotificationEnabled: true, ExchangeLostСonnectionSelectedSound: not null
            } config) return;

        Send(new ExchangeLostConnectionNotificationMessage(symbolType, exchangeType));
    }

    public void TriggerOrderBookSignalLevelNotification(PriceLevel level, Symbol symbol)
    {
        var config = ProgramCore.ConfigManager.Notifications;
        // Returns only when the popup is off and no sound is selected. Either one alone lets the
        // message through: for example, popup off with sound "x" still sends.
        if (!config.OrderBookSignalLevelsShowNotification && string.IsNullOrEmpty(config.OrderBookSignalLevelsSelectedSound))
            return;

        Send(new OrderBookSignalLevelNotificationMessage(level, symbol));
    }

    public void TriggerChartSignalLevelNotification(IPriceLevel level, Symbol symbol)
    {
        var config = ProgramCore.ConfigManager.Notifications;
        if (!config.ChartSignalLevelsShowNotification && string.IsNullOrEmpty(config.ChartSignalLevelsSelectedSound))
            return;

        Send(new ChartSignalLevelNotificationMessage(level, symbol));
    }

    public void TriggerOrderExecutedNotification(Order order)
    {
        var config = ProgramCore.ConfigManager.Notifications;

        var isSLTP = IsSLTPOrderExecution(order);
        // && binds tighter than ||, so SL/TP fills are gated by the SL/TP flag and all other fills
        // by the execution flag. For example, a stop-loss fill with the SL/TP flag off returns
        // even when execution notifications are on.
        if(isSLTP && !config.IsSLTPExecutionNotificationEnabled || !isSLTP && !config.IsOrderExecutionNotificationEnabled) return;

        Send(new OrderExecutedOrderNotificationMessage(order));
    }

    public void TriggerOrderPlacementNotification(Order order)
    {
        // Market orders never produce a placement notification.
        if(!ProgramCore.ConfigManager.Notifications.IsOrderPlacementNotificationEnabled ||
           order.Type == OrderType.Market) return;

        var orderBook = order.Symbol.OrderBook;
        // Without a ready book, both prices are sent as 0 with hasMarketQuote false, so receivers
        // can tell a missing quote from a real price.
        var hasMarketQuote = orderBook.IsReady;
        var bestAsk = hasMarketQuote ? orderBook.BestAsk : 0L;
        var bestBid = hasMarketQuote ? orderBook.BestBid : 0L;

        Send(new OrderPlacementNotificationMessage(order, bestAsk, bestBid, hasMarketQuote));
    }

    /// <summary>
    /// The deal-based overload checks only the general execution flag; it makes no SL/TP split.
    /// </summary>
    public void TriggerOrderExecutedNotification(Deal deal, Symbol symbol, bool isReversal, string closingFillClientOrderId = null)
    {
        if(!ProgramCore.ConfigManager.Notifications.IsOrderExecutionNotificationEnabled) return;
        Send(new OrderExecutedDealNotificationMessage(deal, symbol, isReversal, closingFillClientOrderId));
    }

    public void TriggerCancelOrderNotification(Order order)
    {
        if(!ProgramCore.ConfigManager.Notifications.IsOrderRemovalNotificationEnabled) return;
        Send(new CancelOrderNotificationMessage(order));
    }

    public void TriggerBigVolumeNotification(BidRange entry, Symbol symbol, DomViewModel dom)
    {
        // Bid and ask ranges pass the same fields with a final argument of true; the large-print
        // check passes false.
        if (_processor == null ||
            !_processor.CanHandleBigVolume(symbol, dom, entry.Volume, entry.VolumeVoluneInMoney, entry.StartPrice, true))
            return;

        Send(new BigVolumeNotificationMessage(entry.Volume, entry.VolumeVoluneInMoney, entry.StartPrice, symbol, dom));
    }

    public void TriggerBigVolumeNotification(AskRange entry, Symbol symbol, DomViewModel dom)
    {
        if (_processor == null ||
            !_processor.CanHandleBigVolume(symbol, dom, entry.Volume, entry.VolumeVoluneInMoney, entry.StartPrice, true))
            return;

        Send(new BigVolumeNotificationMessage(entry.Volume, entry.VolumeVoluneInMoney, entry.StartPrice, symbol, dom));
    }

    public void TriggerLargePrintNotification(DealElement entry, Symbol symbol, DomViewModel dom)
    {
        if (_processor == null ||
            !_processor.CanHandleLargePrint(symbol, dom, entry.MinPrice, entry.MaxPrice, entry.Quantity, entry.QuantityInUSD, false))
            return;

        Send(new LargePrintNotificationMessage(entry.Quantity, entry.QuantityInUSD, entry.MinPrice, entry.MaxPrice, symbol, dom));
    }

    public void TriggerListingNotification(Symbol symbol, ListingNotificationOffset offset)
    {
        if(!ProgramCore.ConfigManager.Notifications.IsListingNotificationEnabled) return;
        Send(new ListingNotificationMessage(symbol, offset));
    }

    public Task TriggerPreviewVoiceNotification(string activeField, string voiceText, ExchangeType? exchangeType = null, Action finishedCallback = null, string selectedVoiceOverride = null)
    {
        // With no text, the callback runs at once, so a caller waiting on it is not left hanging.
        // Otherwise the callback travels inside the message. Both paths return an
        // already-completed task, so the returned Task never waits for playback.
        if (voiceText == null)
        {
            finishedCallback?.Invoke();
            return Task.CompletedTask;
        }

        Send(new PreviewVoiceNotificationMessage(activeField, voiceText, exchangeType, selectedVoiceOverride, finishedCallback));
        return Task.CompletedTask;
    }

    public void TriggerPreviewSoundNotification(string soundName)
    {
        // A null or empty sound name sends nothing.
        if (string.IsNullOrEmpty(soundName)) return;
        Send(new PreviewSoundNotificationMessage(soundName));
    }

    public void StopPreview()
    {
        // A preview stop goes over the bus like every other event, so whichever listener is
        // playing the preview receives it.
        Send(default(StopPreviewNotificationMessage));
    }

    public string CustomVoiceName => ProgramCore.Localizer[CustomVoiceNameKey];

    private void OnNewChartKlineNotification(object sender, long newSecond)
    {
        // Ticks that arrive while the program is still initializing are dropped.
        if(ProgramCore.IsInitiallizing || !ProgramCore.ConfigManager.Notifications.IsNewChartKlineNotificationEnabled) return;
        Send(default(NewKlineNotificationMessage));
    }

    private void OnTeamAlertReceived(BraroroTeamAppAlert receivedAlert)
    {
        // Alerts flagged Self are ignored, so this client is not notified of its own alerts.
        if (receivedAlert.Self) return;

        // Breaking and regular alerts are gated by separate settings flags.
        if (receivedAlert.Type == BraroroTeamAlertType.BREAKING)
        {
            OnBreakingAlertReceived(receivedAlert);
            return;
        }

        OnRegularAlertReceived(receivedAlert);
    }

    private void OnBreakingAlertReceived(BraroroTeamAppAlert receivedAlert)
    {
        if (!ProgramCore.ConfigManager.Notifications.IsBreakingAlertNotificationEnabled) return;

        Send(new BreakingTeamAlertNotificationMessage(receivedAlert));
    }

    private void OnRegularAlertReceived(BraroroTeamAppAlert receivedAlert)
    {
        if (!ProgramCore.ConfigManager.Notifications.IsAlertNotificationEnabled) return;

        Send(new TeamAlertNotificationMessage(receivedAlert));
    }

    private void Send(object message)
    {
        // Every trigger funnels through here. The provider is named as the sender, and
        // INotificationListener is the target type on the bus.
        ProgramCore.BusService.SendMessage(this, typeof(INotificationListener), message);
    }
}
