/*
 * Drains the view model's message channel in one loop and applies each bus message to the DOM
 * state. For every message it first reconciles pending state: the symbol subscription, a full
 * order-book refresh, the first start of the book, fonts, the deal and cluster rebuild flags, and
 * settings compared against the Prev* snapshots. It then dispatches by sender: control messages
 * from the main window or a DOM, market data from the current Symbol, and account, connection and
 * trading-system events. Symbol link messages and the position flag are handled last. A `continue`
 * in any branch skips every later step for that message.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Channels;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Logger;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Messages;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Messages;
using TradeApp.Windows.MainWindow.Message;
using Braroro.Enums;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// The Depth of Market (DOM) ViewModel is the central nervous system for the trading interface.
/// It orchestrates the synchronization between raw exchange order book data, user-defined 
/// visualization constraints, and complex interactive trading operations.
/// </summary>
internal sealed partial class DomViewModel
    : RenderContextBase,
      IAssetListener,
      IWindowViewModel,
      IBusSender,
      IRenderObjectModel,
      IHasConnection,
      IBusListener,
      IDockTabProvider,
      ILinkListener,
      ILinkSender,
      ISymbolsSelector,
      IAuctionInfoListener,
      IBannedStatusListener,
      IBatchTickersListener,
      IFundingInfoListener,
      IMarkPriceListener,
      IOrderBookListener,
      IOrderListener,
      IPositionListener,
      IPropBraroroPortfolioListener,
      ITickListener
{
    /// <summary>
    /// Flags such as NeedRebuildDeals, NeedUpdateDealsElements or NeedUpdatePosition are read and
    /// cleared inside this loop. A flag that is set while no message is queued therefore takes
    /// effect only when the next message arrives.
    /// </summary>
    private async Task ProcessMessagesLoop()
    {
        try
        {
            // The registration is held for the whole loop and released when it exits. When there
            // is no cancellation source, CancellationToken.None is passed instead.
            using var registration = ChannelUtility.WakeReaderOnCancel(Messages.Writer, _messagesCancellation?.Token ?? CancellationToken.None);

            // TryRead is tried before the cancellation check, so messages already queued are still
            // drained after cancellation. The loop waits for more only while a cancellation source
            // exists and has not been cancelled. With a null _messagesCancellation, the loop ends
            // as soon as the queue is empty.
            while (Messages.Reader.TryRead(out var message) || _messagesCancellation is { IsCancellationRequested: false } && await Messages.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                // Null messages, and every message that arrives after disposal, are still dequeued
                // but otherwise ignored. This keeps the channel emptying instead of blocking the
                // writer's queue.
                if (message == null || _isDisposed)
                    continue;

                try
                {
                    // DomScalePrice is copied from the user settings on every message, so a
                    // changed setting is picked up without a dedicated message.
                    DomScalePrice = UserSettings.ScalePrice;
                    // A symbol change is tracked through _symbolChangeInProgress. When it differs
                    // from Symbol, the old symbol's market data is reset before anything else runs
                    // for this message, and the new symbol is subscribed below.
                    if (_symbolChangeInProgress != null && !Equals(_symbolChangeInProgress, Symbol))
                    {
                        OnSymbolRemoved(_symbolChangeInProgress);
                        _symbolChangeInProgress = null;
                    }

                    // Subscription happens only while connected. Storing the symbol in
                    // _symbolChangeInProgress stops this block from running again on later
                    // messages for the same symbol, and MiddlePrice is reset to 0 for the new
                    // book.
                    if (_symbolChangeInProgress == null && Symbol != null && _isConnected)
                    {
                        SubscribeMarketData(Symbol);
                        MiddlePrice = 0;
                        _symbolChangeInProgress = Symbol;
                    }

                    if (Symbol != null)
                    {
                        // _renderFrameInProgress stops a second full refresh from being started
                        // while it is true.
                        if (NeedFullRefresh && !_renderFrameInProgress)
                        {
                            _renderFrameInProgress = true;
                            var currentSymbol = Symbol;

                            // Clearing Symbol makes the following messages skip all
                            // symbol-dependent work. On the next message, the first block also
                            // sees that _symbolChangeInProgress differs from the null Symbol and
                            // clears it.
                            Symbol = null;
                            _bestAsk = 0;
                            // The teardown and resubscription run off the loop, on the captured
                            // symbol. They therefore neither block message processing nor depend
                            // on the Symbol property, which is now null.
                            _ = Task.Run(() =>
                            {
                                OnSymbolRemoved(currentSymbol);
                                currentSymbol.OrderBook.RestartProcess(true);
                                SubscribeMarketData(currentSymbol);
                            });

                            NeedFullRefresh = false;
                            // The rest of this message, including its dispatch below, is skipped
                            // once a full refresh has been started.
                            continue;
                        }

                        // Runs only once per start of the order book. For example, a best ask of
                        // 101 and a best bid of 99 give a MiddlePrice of 100; a book ready with one
                        // side only (IsReady) starts at that side's best price. RestoreScaleMessage
                        // is posted back into this same queue, so the scale is restored on a later
                        // iteration, after the prices are set.
                        if (!IsOrderbookStarted && Symbol.OrderBook.IsReady)
                        {
                            MiddlePrice = Symbol.OrderBook.BestAsk > 0 && Symbol.OrderBook.BestBid > 0
                                ? (Symbol.OrderBook.BestAsk + Symbol.OrderBook.BestBid) / 2
                                : Math.Max(Symbol.OrderBook.BestAsk, Symbol.OrderBook.BestBid);
                            UserSettings.UpdateLotsAndUSDValues(Symbol);
                            SetBestPrice();

                            ProgramCore.BusService.SendMessage(this, this, new RestoreScaleMessage());
                            IsOrderbookStarted = true;
                        }

                        // While _symbolVolumesSetUp is true, best price and lot values are
                        // recomputed and logged on every message, because the flag is not cleared
                        // here.
                        if (_symbolVolumesSetUp)
                        {
                            SetBestPrice();
                            UserSettings.UpdateLotsAndUSDValues(Symbol);
                            VolumesConfigLogger.LogVolumesLoaded(Symbol, UserSettings.VolumesConfig);
                        }
                    }

                    // The font size and family (compared ordinally) are cached, so UpdateFont runs
                    // only on the first message after the global font setting changes.
                    if (FontSize != ProgramCore.ConfigManager.General.AppFontSize ||
                        !string.Equals(_currentFont, ProgramCore.ConfigManager.General.Font, StringComparison.Ordinal))
                    {
                        FontSize = ProgramCore.ConfigManager.General.AppFontSize!.Value;
                        _currentFont = ProgramCore.ConfigManager.General.Font!;
                        UpdateFont();
                    }

                    // With both flags set, clusters and the deal feed are rebuilt together in one
                    // step. With only NeedRebuildDeals, just the deal feed is reset.
                    if (NeedRebuildDeals)
                    {
                        if (NeedRebuildClustes)
                        {
                            if (OwnerWindow?.ClustersArea != null)
                                OwnerWindow.ClustersArea.ResetPosition();

                            // The cluster rebuild and the deal-feed reset happen under
                            // _objectModelLock, so they are not interleaved with
                            // UpdateRenderObjectModel in the RefreshQuotesMessage case.
                            using (_objectModelLock.EnterScope())
                            {
                                var symbol = Symbol;
                                if (symbol != null)
                                {
                                    NeedRebuildClustes = false;
                                    GetClusters(symbol, TimeFrame, _scalePrice, UserSettings.GeneralConfig.EffectiveVolumeInDollars);
                                    ResetDealFeed();
                                }
                            }

                            // Both flags are cleared even when Symbol was null, so the pending
                            // rebuild is dropped rather than retried.
                            NeedRebuildClustes = false;
                            NeedRebuildDeals = false;
                        }
                        else
                        if (!NeedRebuildClustes)
                        {
                            // Deals alone are rebuilt here; the cluster area keeps its current
                            // data and position.
                            ResetDealFeed();
                            NeedRebuildDeals = false;
                        }
                    }

                    // Reached only when a cluster rebuild is pending without a deal rebuild. In
                    // that case clusters are built without the object-model lock; as above, a
                    // pending rebuild for a missing symbol is dropped.
                    if (NeedRebuildClustes)
                    {
                        if (OwnerWindow?.ClustersArea != null)
                            OwnerWindow.ClustersArea.ResetPosition();

                        if (Symbol is { } symbol)
                            GetClusters(symbol, TimeFrame, _scalePrice,
                                       UserSettings.GeneralConfig.EffectiveVolumeInDollars);
                        NeedRebuildClustes = false;
                    }

                    // Every deal element is marked for redraw. NeedUpdateDealsElementsTooltips
                    // then refreshes their tooltips in the same step.
                    if (NeedUpdateDealsElements)
                    {
                        DealElements.DoActionAll(x => x.NeedUpdate = true);
                        NeedUpdateDealsElements = false;
                        NeedUpdateDealsElementsTooltips();
                    }

                    // Accuracy, grid visibility and grid price mode are compared with the Prev*
                    // values stored on the last change. Each change therefore triggers one volume
                    // update and is then recorded.
                    if (UserSettings.GeneralConfig.Accuracy != PrevAccuracy)
                    {
                        NeedUpdateVolumes();
                        PrevAccuracy = UserSettings.GeneralConfig.Accuracy;
                        NeedUpdateDealsElementsTooltips();
                    }

                    if (ProgramCore.ConfigManager.DOM.ShowGrid != PrevShowGrid ||
                        ProgramCore.ConfigManager.DOM.GridPriceMode != PrevGridPriceMode)
                    {
                        NeedUpdateVolumes();
                        PrevShowGrid = ProgramCore.ConfigManager.DOM.ShowGrid;
                        PrevGridPriceMode = ProgramCore.ConfigManager.DOM.GridPriceMode;
                        NeedUpdateDealsElementsTooltips();
                    }

                    // Switching orders or volume between dollars and units, or changing OrdersSum,
                    // posts RefreshQuotesMessage to this same queue, so the quotes are rebuilt on
                    // a later iteration. NeedUpdateDealsElements is set after its own check above
                    // has already run, so the deal elements are refreshed on the next message.
                    if (UserSettings.GeneralConfig.OrdersInDollars != PrevOrdersInDollars ||
                        UserSettings.GeneralConfig.EffectiveVolumeInDollars != PrevVolumeInDollars ||
                        ProgramCore.ConfigManager.DOM.OrdersSum != PrevOrdersSum)
                    {
                        PrevOrdersSum = ProgramCore.ConfigManager.DOM.OrdersSum;
                        PrevOrdersInDollars = UserSettings.GeneralConfig.OrdersInDollars;
                        PrevVolumeInDollars = UserSettings.GeneralConfig.EffectiveVolumeInDollars;
                        ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());
                        NeedUpdateDealsElements = true;

                        OwnerWindow?.UpdateBackground();
                    }

                    // PrevMinimizeVolume is stored only when deal elements exist. With zero
                    // elements, the change is seen again on every message and volumes keep being
                    // updated until elements appear.
                    if (UserSettings.GeneralConfig.MinimizeVolume != PrevMinimizeVolume)
                    {
                        NeedUpdateVolumes();
                        if (DealElements.Length > 0)
                        {
                            DealElements.DoActionAll(x => x.NeedUpdate = true);
                            PrevMinimizeVolume = UserSettings.GeneralConfig.MinimizeVolume;
                        }
                        NeedUpdateDealsElementsTooltips();
                    }

                    // A scale change is applied only after at least one update has been recorded
                    // and the view has orders. RenderScalePrice differing from _scalePrice then
                    // recalculates the scale, price levels and the deal range.
                    if (_lastUpdateTicks > 0 && _orders.Count > 0 && RenderScalePrice != _scalePrice)
                    {
                        RecalculateScale();
                        OnPriceLevelChanged();
                        NeedUpdateDealsElementsTooltips();
                        _dontContinueProcessing = false;
                        MakeRangeDeal(true);
                    }

                    if (ProcessedCount.Count > 0)
                    {
                        // The last entry of ProcessedCount counts messages processed; nothing is
                        // counted while the list is empty.
                        ProcessedCount[^1] += 1;
                    }

                    // This branch also receives messages this view posts to itself, since
                    // SendMessage(this, this, ...) names this view model as the sender.
                    if (message.Sender is MainWindowViewModel or DomViewModel)
                    {
                        switch (message.Value)
                        {
                            case RefreshQuotesMessage rfm:
                                {
                                    // The render object model and the volumes are rebuilt together
                                    // under _objectModelLock, so the rebuild does not overlap the
                                    // cluster rebuild done under the same lock.
                                    using (_objectModelLock.EnterScope())
                                    {
                                        UpdateRenderObjectModel();
                                        NeedUpdateVolumes();
                                    }

                                    // The ruler's start is reset to the current price while range
                                    // ruler mode is on, and to -1 otherwise.
                                    if (rfm.UpdateRulerPrice)
                                        StartRangegRulerPrice = IsRangeRulerModeEnabled ? CurrentPrice : -1;

                                    NeedUpdateDealsElementsTooltips();
                                    break;
                                }
                            // The cluster area is reset before recentring, so both start again
                            // from the middle price.
                            case DomCenteringMessage _:
                                {
                                    OwnerWindow?.ClustersArea?.ResetPosition();
                                    GoToMiddlePrice();
                                    break;
                                }
                            case RestoreScaleMessage _:
                                {
                                    RestoreScalePercent();
                                    break;
                                }
                            case RestoreOrderBookMessage:
                                {
                                    // The big-volume refresh deferred by the order book branch is
                                    // done once a control exists; without a control, or with
                                    // nothing pending, the message is ignored.
                                    if (!BigVolumeNeedToUpdate || OwnerControl == null)
                                        break;

                                    RefreshBigVolumes();
                                    break;
                                }
                            // When this window becomes active and has a symbol, its symbol is sent
                            // to linked windows.
                            case ActiveWindowMessage:
                                {
                                    if (Symbol == null)
                                        break;

                                    SendLinkMessage(true, false);
                                    break;
                                }
                            case ChangeAveragePriceMessage:
                                {
                                    UpdateBackground();
                                    break;
                                }
                            case DOMSetScaleMessage scaleMessage:
                                {
                                    // A scale is applied only when it comes from a different DOM
                                    // (by Id) or from a non-DOM sender, and it targets every DOM
                                    // (empty hash) or this one's OwnerIdentifier. For example, a
                                    // scale message this view sent itself has the same Id and is
                                    // ignored.
                                    if ((message.Sender is not DomViewModel dom ||
                                         !string.Equals(dom.Id, Id, StringComparison.Ordinal)) &&
                                        (string.IsNullOrEmpty(scaleMessage.SymbolHash) ||
                                         string.Equals(UserSettings.OwnerIdentifier, scaleMessage.SymbolHash, StringComparison.Ordinal))
                                       )
                                    {
                                        UserSettings.ScalesViewMode = scaleMessage.ScaleMode;
                                        ChangeScalePrice(scaleMessage.ScalePrice, true, false, false);
                                        OwnerWindow?.ClustersArea?.ResetPosition();
                                        GoToMiddlePrice();
                                        UpdateBackground();
                                    }
                                    break;
                                }
                        }
                    }
                    else
                    if (message.Sender.Equals(Symbol) && _isSubscribed)
                    {
                        // Only order book updates from the current Symbol reach here, and only
                        // while subscribed; other symbols' data falls to the last branch.
                        if (message.Value is OrderBookUpdate update)
                        {
                            // With no control and large-volume notifications off, the update is
                            // not applied; BigVolumeNeedToUpdate records that big volumes must be
                            // rebuilt later. Once either condition changes, the next update
                            // refreshes big volumes first and then applies itself.
                            if (OwnerControl == null &&
                                UserSettings.NotificationConfig is not { IsLargeVolumeNotificationEnabled: true })
                            {
                                BigVolumeNeedToUpdate = true;
                            }
                            else
                            {
                                if (BigVolumeNeedToUpdate)
                                {
                                    RefreshBigVolumes();
                                }

                                OrderBookUpdated(update);

                                // After the book is initialized, lot values are recalculated on
                                // each update unless AutoPopulateVolumes is on, and the best price
                                // is always refreshed.
                                if (OrderBookInitialized)
                                {
                                    if (!UserSettings.GeneralConfig.AutoPopulateVolumes)
                                    {
                                        UserSettings.UpdateLotsAndUSDValues(Symbol);
                                    }

                                    SetBestPrice();
                                }
                            }
                        }
                        else
                        {
                            switch (message.Value)
                            {
                                // The ticker's change percent and price step value replace the
                                // displayed ones directly.
                                case Ticker ticker:
                                    {
                                        ChangePercent = ticker.PriceChangePercent;

                                        PriceStepValue = ticker.PriceStepValue;
                                        break;
                                    }
                                case FundingInfo:
                                    {
                                        OwnerWindow?.UpdateMiddle();
                                        break;
                                    }
                                case MarkPriceInfo:
                                    {
                                        OwnerWindow?.UpdateBackground();
                                        OwnerWindow?.UpdateForeground(false);
                                        break;
                                    }
                                case AuctionInfo:
                                    {
                                        // The auction fields of the visible rows are written
                                        // under their lock, and _workingQuotesChanged flags the new values
                                        // for the next copy the renderer reads.
                                        using (_workingQuotesLock.EnterScope())
                                        {
                                            _workingQuotes.AuctionMode = AuctionMode;
                                            _workingQuotes.AuctionPrice = GetAuctionPrice(_scalePrice);

                                            _workingQuotesChanged = true;
                                        }

                                        OwnerWindow?.UpdateBackground();
                                        break;
                                    }
                            }
                        }
                    }
                    else
                    {
                        // Everything else is dispatched by sender type; the first matching case
                        // handles the message.
                        switch (message.Sender)
                        {
                            // Both order-related senders reload the whole order list for the
                            // active connection and symbol rather than applying a delta.
                            case IStrategicOrderBusSender when message.Value is OrdersChangedMessage:
                                {
                                    Orders = TradingCore.TradingSystem.GetOrders(ActiveConnection, Symbol);
                                    UpdateBackground();
                                    break;
                                }
                            case TriggerOrderHandler:
                                {
                                    Orders = TradingCore.TradingSystem.GetOrders(ActiveConnection, Symbol);
                                    UpdateBackground();
                                    UpdateMiddle();
                                    break;
                                }
                            case ExchangeAccount account:
                                {
                                    // Messages for any account other than the active connection's
                                    // account leave the loop iteration, so link and position
                                    // handling are skipped for them too.
                                    if (ActiveConnection?.Account != account)
                                        continue;

                                    // A position change only sets NeedUpdatePosition, and only for
                                    // the current symbol; orders are reloaded at the end of this
                                    // message.
                                    if (message.Value is PositionChangedMessage positionChangedMessage)
                                    {
                                        if (ActiveConnection == null || Symbol == null ||
                                            !(Equals(positionChangedMessage.Position.Symbol, Symbol)))
                                            continue;

                                        NeedUpdatePosition = true;
                                        break;
                                    }

                                    // An order for another symbol ends processing of this message;
                                    // an order for this symbol reloads the order list and redraws.
                                    if (message.Value is Order order)
                                    {
                                        if (ActiveConnection == null || Symbol == null ||
                                            !order.Symbol.Equals(Symbol))
                                            continue;

                                        Orders = TradingCore.TradingSystem.GetOrders(ActiveConnection, Symbol);
                                        UpdateBackground();
                                        UpdateMiddle();
                                        break;
                                    }

                                    if (message.Value is LeverageChangedMessage leverageChangedMessage)
                                    {
                                        var symbol = Symbol;
                                        // Only the leverage change of the active connection object
                                        // itself (by reference) is applied.
                                        if (!ReferenceEquals(leverageChangedMessage.UserConnection, ActiveConnection) || symbol == null)
                                            break;

                                        var maxValue = leverageChangedMessage.UserConnection.GetUserConnection(symbol.Type).GetMaxPositionByLeverage(symbol, leverageChangedMessage.CurrentLeverage);

                                        // A maximum position of 0 is passed on as no limit (null).
                                        // Recalculation is skipped only when the result itself is
                                        // null, so for 0 the volume items are still recalculated.
                                        SetLeveragePair(leverageChangedMessage.CurrentLeverage, maxValue is 0 ? null : maxValue);

                                        if (maxValue == null)
                                            break;

                                        RecalculateVolumeItems();
                                        break;
                                    }

                                    // A prop-account portfolio updates buying power and stops
                                    // further checks for this message.
                                    if (account is PropBraroroExchangeAccount propAccount && message.Value is PropBraroroPortfolio portfolio)
                                    {
                                        UpdatePropBuyingPower(propAccount, portfolio);
                                        break;
                                    }

                                    // Volume items are recalculated only when the message carries
                                    // the symbol's quote asset (case-insensitive name) and the
                                    // purchasing power differs from the cached _purchasingPower.
                                    // The leverage button state is updated even when those checks
                                    // fail.
                                    if (message.Value is List<Asset> or Asset)
                                    {
                                        UpdateLeveragesButtonState();
                                        var symbol = Symbol;
                                        if (symbol == null)
                                            break;

                                        Asset? quoteAsset = null;
                                        if (message.Value is Asset asset && asset.Name.Equals(symbol.QuoteAsset, StringComparison.OrdinalIgnoreCase))
                                            quoteAsset = asset;
                                        else if (message.Value is List<Asset> assets)
                                            quoteAsset = assets.Find(a => a.Name.Equals(symbol.QuoteAsset, StringComparison.OrdinalIgnoreCase));

                                        if (quoteAsset == null)
                                            break;

                                        if (_purchasingPower == GetPurchasingPower(true))
                                            break;

                                        RecalculateVolumeItems();
                                        break;
                                    }

                                    if (message.Value is RMSBlockChangedMessage)
                                        UpdatePreviewMode();

                                    break;
                                }
                            case IExchangeUserConnectionByType:
                                {
                                    // Exchange errors are shown as a toast only when their
                                    // SenderID matches this view's Id, so each DOM reports just
                                    // its own errors.
                                    if (message.Value is ExchangeErrorNotificationMessage errorMessage &&
                                        string.Equals(errorMessage.SenderID, Id, StringComparison.Ordinal))
                                    {
                                        var settings = new NotificationSettings(NotificationType.Toast)
                                            .WithKBAnchor(errorMessage.KnowledgeBaseURL, true)
                                            .WithErrorCode(errorMessage.ExchangeCode)
                                            .WithExchange(errorMessage.ExchangeType)
                                            .WithHost(OwnerWindow);
                                        ProgramCore.Notifier.Publish(AppNotificationGroupType.Exchange,
                                            Avalonia.Controls.Notifications.NotificationType.Warning, errorMessage.NotificationMessage, settings);
                                        break;
                                    }

                                    // A ban being lifted requests a fresh order book snapshot for
                                    // the current symbol; a ban being set is not acted on here.
                                    if (message.Value is BannedStatusMessage bsm)
                                    {
                                        if(bsm.IsBanned)
                                            break;
                                        
                                        var symbol = Symbol;
                                        symbol?.RequestOrderbookSnapshot();
                                    
                                        break;
                                    }

                                    if (message.Value is RiskTiersLoadedMessage)
                                        UpdateLeveragesButtonState();

                                    break;
                                }
                            case IExchangeUserConnection userConnection:
                                {
                                    // A margin mode change updates the leverage button only when
                                    // it comes from a connection of the active connection's type.
                                    if (userConnection.Type == ActiveConnection?.Type && message.Value is MarginModeChangedMessage)
                                        UpdateLeveragesButtonState();

                                    break;
                                }
                            case ITradingSystem:
                                {
                                    if (message.Value is ExchangeMarketDataConnectionStatusMessage connection)
                                    {
                                        // When a symbol is set, only status messages for its
                                        // exchange, where the symbol is still in storage, are
                                        // handled; the others end this message. With no symbol,
                                        // every status is handled.
                                        var provider = connection.Provider;
                                        var status = connection.ConnectionStatus;
                                        var samePairConnection = false;
                                        var exchange = TradingCore.ExchangeStorage[provider.Exchange.Type];
                                        if (Symbol != null)
                                            samePairConnection = provider.Exchange.Type == Symbol.Exchange && exchange.SymbolStorage[Symbol.Name, Symbol.Type] != null;
                                        if (Symbol != null && !samePairConnection)
                                            continue;

                                        switch (status)
                                        {
                                            case ConnectionStatus.None:
                                            case ConnectionStatus.Reconnecting:
                                            case ConnectionStatus.Disabled:
                                            case ConnectionStatus.Disposed:
                                                break;
                                            // On Connected, UpdateSymbolOnConnectionMessage is
                                            // posted back to the bus only when a symbol is shown
                                            // and no subscription is recorded in
                                            // _symbolChangeInProgress.
                                            case ConnectionStatus.Connected:
                                                {
                                                    _isConnected = true;
                                                    _dontContinueProcessing = false;

                                                    if(_symbolChangeInProgress != null || Symbol == null)
                                                        break;
                                                    
                                                    ProgramCore.BusService.SendMessage(this, this, new UpdateSymbolOnConnectionMessage());
                                                    break;
                                                }
                                            case ConnectionStatus.Disconnecting:
                                                {
                                                    // Disconnecting clears the current symbol's market
                                                    // data, but _symbolChangeInProgress is left as it
                                                    // is.
                                                    _isConnected = false;
                                                    _dontContinueProcessing = false;
                                                    OnSymbolRemoved(Symbol);
                                                    break;
                                                }
                                        }

                                        break;
                                    }

                                    // A failed validation clears the position's closing state, so
                                    // closing it can be started again.
                                    if (message.Value is OutputValidationFailed)
                                    {
                                        var position = Position;
                                        if (position == null)
                                            break;

                                        position.IsClosing = false;
                                        break;
                                    }

                                    // A cancel-all result for this symbol updates the order ping
                                    // the same way as a PingMessage of order type.
                                    if (message.Value is OutputCancelPartialOrderForCancelAll cancelAllOutput && cancelAllOutput.Symbol.Equals(Symbol))
                                    {
                                        LastOrderPing = cancelAllOutput.Ping;
                                        HasOrderPingData = LastOrderPing != 0;
                                        OwnerWindow?.DealsArea?.PingButton.UpdatePing(LastOrderPing);
                                    }

                                    break;
                                }
                            // The batch is matched by the current Symbol as key; batches without
                            // it fall to the default case.
                            case TickersProcessor when message.Value is BatchTickersMessage batch &&
                                                       Symbol != null && batch.Updates.TryGetValue(Symbol, out var sb):
                                {
                                    ChangePercent = sb.PriceChangePercent;
                                    PriceStepValue = sb.PriceStepValue;
                                    break;
                                }
                            default:
                                {
                                // Ping messages are matched by the symbol's hash code. A ping of 0
                                // counts as no order ping data, and market pings are only stored.
                                if (message is { Sender: PingHandler or IStrategicOrderBusSender, Value: PingMessage ping } &&
                                    ping.SymbolHashCode == Symbol?.GetHashCode())
                                {
                                    if (ping.Type == PingMessage.PingType.Order)
                                    {
                                        LastOrderPing = ping.Ping;
                                        HasOrderPingData = LastOrderPing != 0;
                                        OwnerWindow?.DealsArea?.PingButton.UpdatePing(LastOrderPing);
                                    }
                                    else
                                    {
                                        LastMarketPing = ping.Ping;
                                    }
                                }

                                break;
                                }
                        }
                    }

                    // A symbol link is taken only from another sender (by SenderID) that
                    // LinkUtility accepts for this view's linked group.
                    if (message.Sender is ILinkSender l &&
                        message.Value is SymbolLinkMessage sl &&
                        !string.Equals(l.SenderID, SenderID, StringComparison.Ordinal) &&
                        LinkUtility.CheckLinkSenderID(LinkedSenderID, l.SenderID, sl.IsRaisedByActiveWindow))
                    {
                        // When linked to the active window, only the watchlist can change this
                        // view's symbol.
                        if (string.Equals(LinkedSenderID, LinkUtility.ActiveWindowID, StringComparison.Ordinal) &&
                            l is not WatchlistViewModel)
                            continue;

                        // Links raised by the active window, or triggered by another link, are
                        // ignored here.
                        if (sl.IsRaisedByActiveWindow)
                            continue;

                        if (sl.IsTriggeredByLink)
                            continue;

                        var symbol = sl.Symbol;
                        var isBuyDirection = false;

                        // A symbol from another DOM is replaced by its related symbol or a
                        // looked-up match, and it is applied with the buy direction set.
                        if (l is DomViewModel)
                        {
                            symbol = symbol?.RelatedSymbol ?? FindSymbol(symbol);
                            isBuyDirection = true;
                        }

                        // Linking to the symbol already shown does nothing; a null symbol clears
                        // the view.
                        if (Equals(symbol, Symbol))
                            continue;

                        if (symbol == null)
                        {
                            UpdateSymbol(new SelectedSymbolArgs(null, null), isBuyDirection);
                        }
                        else
                        {
                            // The new symbol is opened on its exchange's default user connection.
                            var conn = TradingCore.ExchangeStorage[symbol.Exchange].DefaultExchangeUserConnection;
                            UpdateSymbol(new SelectedSymbolArgs(conn, symbol), isBuyDirection);
                        }
                    }


                    // A position change only sets a flag, and the orders are reloaded here once
                    // per message; the frame is redrawn whole (its layout keeps clear of the
                    // position strip, which every frame's foreground draws).
                    if (NeedUpdatePosition)
                    {
                        Orders = TradingCore.TradingSystem.GetOrders(ActiveConnection, Symbol);
                        NeedUpdatePosition = false;
                        UpdateBackground();
                    }

                }
                catch (Exception ex)
                {
                    // A failure in one message is logged and the loop moves on to the next message
                    // instead of stopping.
                    ProgramCore.LogManager.Logging(AppNotification.RenderError, ex);
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The cancellation source is disposed on every exit path, including cancellation, and
            // the field is left null.
            _messagesCancellation?.Dispose();
            _messagesCancellation = null;
        }
    }
}
