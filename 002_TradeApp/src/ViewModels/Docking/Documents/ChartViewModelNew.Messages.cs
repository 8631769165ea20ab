/*
 * Keeps a chart document in step with its bus messages: each call to ProcessMessages drains the
 * Messages channel for about 8 ms and dispatches each message by payload type. The payloads cover
 * layout, indicator settings, orders, trades, connection status, symbol links, ban status, tickers
 * and queued pointer input. Most updates only set flags on the owner window, such as NeedKeyFrame
 * or NeedUpdateTrades, and do not redraw at once. The same partial class also builds candles from
 * ticks, runs the drawings and indicators popup menus with hotkey suspension, highlights linked
 * senders from menu items, and adds an open interest plot to the layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.HighPerformance;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading.Channels;
using TradeApp.Controls;
using TradeApp.Controls.Render;
using TradeApp.Controls.VChart;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Docking;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Indicators;
using TradeApp.Windows.ChartNew.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Docking.Documents {
    internal sealed partial class ChartViewModelNew : WindowDocument, IRenderObjectModel, IWindowViewModel, IDisposable, ISymbolsSelector,
                                                      IHasConnection, IBusSender, IBusListener, ILinkListener, IDockTabProvider,
                                                      ITickListener, IBannedStatusListener, ITradeListener, IBatchTickersListener,
                                                      IChartViewModel, IOrderListener, IOpenInterestListener {
        #region Private methods

        /// <summary>
        /// Folds one tick into the candle list: it floors the tick time to the interval's start,
        /// adds a new candle when that start differs from the last candle's, then applies the tick
        /// to the last candle.
        /// </summary>
        private void UpdateKlinesFromTick(List<Kline> klines, Tick tick, KlineIntervalType interval, Models.TradingSystem.Symbol symbol) {
            // The enum's numeric value is used as the interval length in seconds, so a value of 60
            // gives 60000 ms here.
            var intervalMs = (int) interval * TimeFrameUtility.OneSecondInMs;
            // Monthly candles cannot be floored by a fixed length, so their start is the first day
            // of the tick's month; every other interval starts from the tick time itself in
            // seconds.
            var startTime = interval == KlineIntervalType.OneMonth ? DateTimeUtility.ConvertToSeconds(new DateTime(tick.TradeTime.Year, tick.TradeTime.Month, 1)).Value : DateTimeUtility.ConvertToSeconds(tick.TradeTime).Value;

            if (interval != KlineIntervalType.OneMonth) {
                // Unix time 0 fell on a Thursday. Shifting by 259200 s (3 days) before flooring
                // and back after makes weekly candles start on Monday 00:00 instead of Thursday.
                if (interval == KlineIntervalType.OneWeek)
                    startTime += 259200;

                // Integer division then multiplication floors to a multiple of the interval; with
                // 60 s, a tick at 125 s becomes 120 s.
                startTime /= (int) interval;
                startTime *= (int) interval;

                if (interval == KlineIntervalType.OneWeek) {
                    startTime -= 259200;
                }
            }

            // Candle start times are kept in milliseconds, so the floored seconds are scaled only
            // after all rounding is done.
            startTime *= 1000L;

            var kline = klines.LastOrDefault();

            // An empty list gets a flat candle at the tick's real price; its start equals
            // startTime, so the next block is skipped and the tick is applied to it directly.
            if (kline == null) {
                var price = symbol.GetRealPrice(tick.Price);

                kline = new Kline {
                    OpenPrice = price,
                    LowPrice = price,
                    HighPrice = price,
                    ClosePrice = price,
                    StartTime = startTime,
                    IntervalType = interval,
                    IsClosed = false
                };
                klines.Add(kline);
            }

            // A different start time means the tick lies outside the last candle, which is then
            // closed and followed by a new open candle.
            if (kline.StartTime != startTime) {
                // Except for months, the new candle starts exactly one interval after the last
                // one. If the tick is two or more intervals later, for example last start 0 ms and
                // tick at 180000 ms with 60000 ms candles, the new candle starts at 60000 and
                // opens flat at the previous close. Each later tick adds one more step.
                var nextStartTime = interval == KlineIntervalType.OneMonth ? startTime : kline.StartTime + intervalMs;
                var newPrice = symbol.GetRealPrice(tick.Price);

                kline.IsClosed = true;
                kline = new Kline {
                    OpenPrice = nextStartTime == startTime ? newPrice : kline.ClosePrice,
                    LowPrice = nextStartTime == startTime ? newPrice : kline.ClosePrice,
                    HighPrice = nextStartTime == startTime ? newPrice : kline.ClosePrice,
                    ClosePrice = nextStartTime == startTime ? newPrice : kline.ClosePrice,
                    StartTime = nextStartTime,
                    IntervalType = interval,
                    IsClosed = false
                };

                klines.Add(kline);
            }

            // The tick always lands on the last candle in the list, whether existing, just seeded
            // or just added.
            kline?.UpdateFromTick(tick);
        }

        /// <summary>
        /// Drains queued bus messages on the caller's thread within a budget of about 8 ms. An
        /// exception in one message is logged and the loop moves on to the next.
        /// </summary>
        private void ProcessMessages() {
            if (Messages == null)
                return;

            // TickCount64 is in milliseconds, so this marks the start of the 8 ms budget checked
            // after each message and in the finally block.
            var startTicks = Environment.TickCount64;
            // Pointer moves are coalesced: only the latest move is kept and replayed once, either
            // before the next non-move pointer event or in the finally block.
            PointerEventArgs pendingMoveArgs = null;
            var hasPendingMove = false;
            var pendingMovePoint = default(PointerPoint);

            try {
                // TryRead does not wait, so the loop ends as soon as the channel is empty, the
                // budget runs out, or a branch returns.
                while (Messages.Reader.TryRead(out var message)) {
                    if (message == null)
                        continue;

                    try {
                        // A symbol waiting in _symbolHash is resolved only once the exchange's
                        // market data is connected and its symbols came from the database. It is
                        // retried on every message until then and reset to -1 once it succeeds.
                        if (_symbolHash != -1) {
                            // Resolution needs the exchange loaded, its market data provider
                            // connected and its symbols read from the database; until then
                            // _symbolHash stays set and this check repeats on the next message.
                            var loadedExchange = TradingCore.ExchangeStorage[_symbolExchange];

                            if (loadedExchange != null) {
                                var rootProvider = loadedExchange.MarketDataProvider;

                                if (rootProvider != null && rootProvider.Status == ConnectionStatus.Connected && loadedExchange.SymbolStorage.WasLoadedFromDB) {
                                    // The link sender ID is captured here and written back after
                                    // Symbol and ActiveConnection are assigned, so resolving the
                                    // pending symbol keeps the link ID that was in effect before.
                                    var senderId = LinkedSenderID;

                                    Symbol = loadedExchange.SymbolStorage[_symbolHash];

                                    // A BitgetBraroro symbol is mapped to the Bitget symbol with
                                    // the same name and type.
                                    if (Symbol != null && Symbol.Exchange == ExchangeType.BitgetBraroro)
                                        Symbol = TradingCore.ExchangeStorage[ExchangeType.Bitget].SymbolStorage[Symbol.Name, Symbol.Type];

                                    Guid.TryParse(_connectionId, out var connectionId);

                                    // When no user connection of the exchange has the parsed ID,
                                    // the exchange's default user connection is used.
                                    ActiveConnection = loadedExchange.UserConnections.FirstOrDefault(m => m.ID == connectionId) ?? loadedExchange.DefaultExchangeUserConnection;
                                    _symbolHash = -1;
                                    LinkedSenderID = senderId;
                                }
                            }
                        }

                        // A layout from another chart is applied only when layout sync is on. The
                        // chart's own layout, such as the one AddOpenInterestPlot sends when it
                        // comes back here, is applied, saved for the tab group, and the plots are
                        // rebuilt if the chart area no longer matches it.
                        if (message.Value is ChartLayout layout) {
                            if (!message.Sender.Equals(this)) {
                                if (SyncOpenChartsLayout && message.Sender is ChartViewModelNew) {
                                    ApplyLayout(layout);
                                }
                            }
                            else {
                                ApplyLayout(layout);
                                SaveTabGroupIndicators();

                                if (OwnerWindow is { } window && !window.RootArea.ChartArea.IsBuiltFrom(layout))
                                    window.NeedRefreshPlots();
                            }
                        }
                        else if (message.Value is UpdateAllOpenInterestMessage && message.Sender != null) {
                            // Only the sender saves the tab group indicators; every chart that
                            // receives the message refreshes its open interest indicators from
                            // their settings.
                            if (message.Sender.Equals(this))
                                SaveTabGroupIndicators();

                            if (OwnerWindow is { } window) {
                                foreach (var plot in window.RootArea.ChartArea.Plots) {
                                    foreach (var indicator in plot.Indicators)
                                        if (indicator is OpenInterestIndicator openInterest)
                                            openInterest.UpdateSettings();
                                }

                                window.NeedKeyFrame = true;
                            }
                        }
                        else if (message.Value is LazyScalpSettings lazyScalp) {
                            // Settings from another chart are copied into every LazyScalpBoard
                            // indicator of this layout, and a redraw is requested. The chart's own
                            // message re-applies its layout instead.
                            if (!message.Sender.Equals(this)) {
                                var window = OwnerWindow;

                                foreach (var plot in Layout.Plots) {
                                    foreach (var indicator in plot.CustomIndicators) {
                                        if (indicator.Type == IndicatorType.LazyScalpBoard) {
                                            if (indicator.Settings is LazyScalpSettings settings)
                                                settings.CopyFrom(lazyScalp);
                                        }
                                    }
                                }

                                if (window != null)
                                    window.NeedKeyFrame = true;
                            }
                            else ApplyLayout(Layout);
                        }
                        else {
                            // Volume indicators re-read their fill settings, and a key frame is
                            // requested whenever at least one volume indicator is found.
                            if (message.Value is UpdateAllVolumesMessage) {
                                if (OwnerWindow is { } window) {
                                    foreach (var plot in window.RootArea.ChartArea.Plots) {
                                        foreach (var indicator in plot.Indicators) {
                                            if (indicator is VolumeIndicator volume) {
                                                volume.UpdateFillSettings();
                                                window.NeedKeyFrame = true;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (message.Value is PointerMessage pointerMessage) {
                                if (OwnerWindow != null) {
                                    // A move is only stored here, so a burst of moves in one drain
                                    // costs a single PointerMoved call.
                                    if (pointerMessage.Type == PointerEventType.Move) {
                                        pendingMoveArgs = pointerMessage.Args;
                                        pendingMovePoint = pointerMessage.CurrentPoint;
                                        hasPendingMove = true;
                                    }
                                    else {
                                        // The stored move is replayed before any enter, exit,
                                        // press, release or wheel event, so the window sees
                                        // pointer events in the order they arrived.
                                        if (hasPendingMove) {
                                            OwnerWindow.PointerMoved(pendingMoveArgs, pendingMovePoint);
                                            hasPendingMove = false;
                                        }

                                        switch (pointerMessage.Type) {
                                            case PointerEventType.Enter: {
                                                OwnerWindow.PointerEntered(pointerMessage.Args, pointerMessage.CurrentPoint);
                                                break;
                                            }

                                            case PointerEventType.Exit: {
                                                OwnerWindow.PointerExited(pointerMessage.Args, pointerMessage.CurrentPoint);
                                                break;
                                            }

                                            case PointerEventType.Press: {
                                                OwnerWindow.PointerPressed(pointerMessage.Args as PointerPressedEventArgs, pointerMessage.CurrentPoint);
                                                break;
                                            }

                                            case PointerEventType.Release: {
                                                OwnerWindow.PointerReleased(pointerMessage.Args as PointerReleasedEventArgs, pointerMessage.CurrentPoint);
                                                break;
                                            }

                                            case PointerEventType.Wheel: {
                                                OwnerWindow.PointerWheelChanged(pointerMessage.Args as PointerWheelEventArgs);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (message.Value is Order order && ActiveConnection != null && Symbol != null && order.Symbol.Equals(Symbol)) {
                                // An order for this chart's symbol with a connection present makes
                                // the window refresh its order levels and redraw its background;
                                // orders for other symbols are ignored.
                                if (OwnerWindow is { } window) {
                                    window.NeedUpdateLevels = true;
                                    window.UpdateBackground();
                                }
                            }
                            else if (message.Value is CrossSettings cross) {
                                // Cross sync follows the chart that sent active settings for the
                                // same symbol; the chart's own message or an inactive cross clears
                                // it, and other symbols leave it unchanged.
                                if (cross.Symbol?.Equals(Symbol) == true)
                                    SyncCross = message.Sender == this || !cross.Active ? null : message.Sender as ChartViewModelNew;
                            }
                            else if (message != null && message.Sender is ExchangeAccount && message.Value is TradeMessage tradeMessage) {
                                if (ActiveConnection != null && Symbol != null) {
                                    // A trade message without a trade acts as a refresh signal:
                                    // daily trades are loaded once if none are held and the
                                    // connection belongs to the symbol's exchange, then the trades
                                    // layer is marked for update.
                                    if (tradeMessage.Trade == null) {
                                        if (Trades == null && ActiveConnection?.Type == Symbol?.Exchange)
                                            Trades = ActiveConnection?.Account?.GetDailyTrades(Symbol);

                                        if (OwnerWindow is { } window) {
                                            window.NeedUpdateTrades = true;
                                        }
                                    }
                                    else if (tradeMessage.Trade.Symbol.Equals(Symbol)) {
                                        // The first trade for the symbol loads the daily trades
                                        // from the account; later trades are appended to the held
                                        // list.
                                        if (Trades == null && ActiveConnection?.Type == Symbol?.Exchange) {
                                            Trades = ActiveConnection?.Account?.GetDailyTrades(Symbol);
                                        }
                                        else Trades?.Add(tradeMessage.Trade);

                                        // Distinct builds a new list without repeats under the
                                        // Trade type's equality, so a trade that is both loaded
                                        // and appended appears once.
                                        if (Trades != null)
                                            Trades = Trades.Distinct().ToList();

                                        if (OwnerWindow is { } window)
                                            window.NeedUpdateTrades = true;
                                    }
                                }
                            }
                            else if (message != null && message.Sender is ITradingSystem && message.Value is ExchangeMarketDataConnectionStatusMessage statusMessage) {
                                var marketDataProvider = statusMessage.Provider;
                                var connectionStatus = statusMessage.ConnectionStatus;
                                var isOwnSymbol = false;
                                // The symbol counts as this chart's own only if the status comes
                                // from the symbol's exchange and that exchange still stores a
                                // symbol with the same name and type.
                                var providerExchange = TradingCore.ExchangeStorage[marketDataProvider.Exchange.Type];

                                if (_symbol != null)
                                    isOwnSymbol = marketDataProvider.Exchange.Type == _symbol.Exchange && providerExchange.SymbolStorage[_symbol.Name, _symbol.Type] != null;

                                if (isOwnSymbol) {
                                    // For the chart's own symbol, only Connected and Disconnecting
                                    // change the connection flag and renew the kline subscription.
                                    switch (connectionStatus) {
                                        case ConnectionStatus.Connected:
                                        case ConnectionStatus.Disconnecting: {
                                            IsConnected = connectionStatus == ConnectionStatus.Connected;

                                            SubscribeKlines(true);
                                            break;
                                        }

                                        default:
                                            // This return leaves ProcessMessages itself, not just
                                            // this message. Messages still queued wait for the
                                            // next call, the subscription updates below are
                                            // skipped, and the finally block still replays any
                                            // pending move.
                                            return;
                                    }
                                }

                                // Additional and open interest subscriptions are recomputed for
                                // every status from a trading system, including statuses of other
                                // exchanges.
                                UpdateAdditionalSubscribes();
                                UpdateOISubscribes();
                            }
                            else if (message != null && message.Sender is ILinkSender linkSender && message.Value is SymbolLinkMessage linkMessage) {
                                // The link message is handled only if LinkUtility accepts the
                                // sender for this chart's linked ID; a null symbol is passed on
                                // with a null connection.
                                if (LinkUtility.CheckLinkSenderID(LinkedSenderID, linkSender.SenderID, linkMessage.IsRaisedByActiveWindow)) {
                                    var linkedSymbol = linkMessage.Symbol;
                                    
                                    UpdateSymbol(new SelectedSymbolArgs(linkedSymbol == null ? null : TradingCore.ExchangeStorage[linkedSymbol.Exchange].DefaultExchangeUserConnection, linkedSymbol));
                                }
                            }
                            else if (message != null && message.Sender is IExchangeUserConnectionByType connectionByType && message.Value is BannedStatusMessage bannedMessage) {
                                var currentSymbol = _symbol;

                                // Only an unban for the chart's own exchange and symbol type acts.
                                // Without loaded history it reloads symbol data and the trade
                                // subscription; with history loaded it re-applies itself through
                                // CopyFrom(this).
                                if (!bannedMessage.IsBanned && currentSymbol != null && currentSymbol.Exchange == connectionByType.ExchangeType && currentSymbol.Type == connectionByType.SymbolType) {
                                    if (!Klines.HistotyLoaded) {
                                        LoadSymbolData();
                                        RecalculateTradeSubscription(false);
                                    }
                                    else CopyFrom(this);
                                }
                            }
                            else if (message.Value is BatchTickersMessage tickersMessage) {
                                // Only the ticker for this chart's symbol is read from the batch;
                                // if it is absent, the percent keeps its last value.
                                if (Symbol != null && tickersMessage.Updates.TryGetValue(Symbol, out var ticker))
                                    ChangePercent = ticker.PriceChangePercent;
                            }
                        }
                    }
                    catch (Exception ex) {
						// Logging here and not rethrowing keeps the loop draining after a failing
						// message.
						ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
                    }

                    // The budget is checked after each message, including a failed one, so one
                    // call holds the thread for not much more than 8 ms plus the last message's
                    // cost.
                    if (Environment.TickCount64 - startTicks > 8) {
                        break;
                    }
                }
            }
            catch (Exception ex) {
                ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            }
            finally {
                // A move still pending at the end is replayed here. In that case only, the rest of
                // the 8 ms budget is slept away.
                if (hasPendingMove && pendingMoveArgs != null) {
                    OwnerWindow?.PointerMoved(pendingMoveArgs, pendingMovePoint);

                    // For example, if draining took 3 ms, the thread sleeps 5 ms; if it took 8 ms
                    // or more, it does not sleep.
                    var all = 8 - (int) (Environment.TickCount64 - startTicks);

                    if (all > 0)
                        Thread.Sleep(all);
                }
            }
        }

        /// <summary>
        /// Only a change of the connection's color matters; the name is compared without regard to
        /// case.
        /// </summary>
        private void OnConnectionSettingsPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (string.Equals(e.PropertyName, "Color", StringComparison.OrdinalIgnoreCase)) {
                var clr = Colors.Transparent;
                var pair = _activeConnection?.Settings;

                // With no active connection or settings, the background falls back to transparent.
                if (pair != null)
                    clr = new Color(pair.Color.A, pair.Color.R, pair.Color.G, pair.Color.B);

                // The color is computed here and posted to the UI dispatcher, so BackgroundColor
                // is set on the UI thread whichever thread raised the event.
                Dispatcher.UIThread.Post(() => BackgroundColor = clr.ToUInt32());
            }
        }

        /// <summary>
        /// Removes all three handlers, this one included, so a link menu item that leaves the
        /// visual tree no longer refers to this view model.
        /// </summary>
        private void OnLinkMenuItemDetached(object sender, VisualTreeAttachmentEventArgs e) {
            if (!(sender is ContextMenuItem menuItem))
                return;

            menuItem.PointerEntered -= OnLinkMenuItemPointerEntered;
            menuItem.PointerExited -= OnLinkMenuItemPointerExited;
            menuItem.DetachedFromVisualTree -= OnLinkMenuItemDetached;
        }

        private void OnLinkMenuItemPointerEntered(object sender, PointerEventArgs e) {
            // The item's Tag holds the link sender it stands for. A sender in another tab also
            // gets its tab highlighted, so the user can find it; OnLinkMenuItemPointerExited
            // undoes both.
            if ((sender as Control)?.Tag is ILinkSender linkSender) {
                var ownTab = DockFactory.FindOwner<TabDocumentViewModel>(this);
                var senderTab = DockFactory.FindOwner<TabDocumentViewModel>(linkSender as Dock.Model.Core.IDockable);

                if (ownTab != senderTab) {
                    senderTab?.AlertTab?.HighlightTab(true);
                    linkSender.Highlight(true);
                }
                else linkSender.Highlight(true);
            }
        }

        private void OnLinkMenuItemPointerExited(object sender, PointerEventArgs e) {
            if ((sender as Control)?.Tag is ILinkSender linkSender) {
                var ownTab = DockFactory.FindOwner<TabDocumentViewModel>(this);
                var senderTab = DockFactory.FindOwner<TabDocumentViewModel>(linkSender as Dock.Model.Core.IDockable);

                if (ownTab != senderTab) {
                    senderTab?.AlertTab?.HighlightTab(false);
                    linkSender.Highlight(false);
                }
                else linkSender.Highlight(false);
            }
        }

        /// <summary>
        /// The popup's DataContext is this view model. Opened and OnHide are wired here and
        /// released in OnDrawingsMenuHidden, so every menu built here has one paired open and hide
        /// cycle.
        /// </summary>
        private ContextMenuWindow CreateDrawingsMenu(string menuName) {
            var popup = new VChartDrawingsPopup() { DataContext = this };
            var menu = new ContextMenuWindow([popup], this, menuName) {
                WindowStartupLocation = WindowStartupLocation.Manual,
                MinWidth = 50,
                Background = new SolidColorBrush(ThemeSettings.Instance.Global.BackMenuColor.ToColor()),
                Foreground = new SolidColorBrush(ThemeSettings.Instance.Global.ForeColor.ToColor())
            };

            menu.OnHide += OnDrawingsMenuHidden;
            menu.Opened += OnDrawingsMenuOpened;
            return menu;
        }

        private ContextMenuWindow CreateIndicatorsMenu(string menuName) {
            var popup = new VChartIndicatorsPopup() {
                DataContext = this
            };

            var menu = new ContextMenuWindow([popup], this, menuName) {
                WindowStartupLocation = WindowStartupLocation.Manual,
                MinWidth = 50,
                Background = new SolidColorBrush(ThemeSettings.Instance.Global.BackMenuColor.ToColor()),
                Foreground = new SolidColorBrush(ThemeSettings.Instance.Global.ForeColor.ToColor())
            };

            menu.OnHide += OnIndicatorsMenuHidden;
            menu.Opened += OnIndicatorsMenuOpened;
            return menu;
        }

        private void OnDrawingsMenuOpened(object sender, EventArgs e) {
            // While the menu is open, _hotKeysSuspended is true and the drawing hotkeys are disabled.
            // OnDrawingsMenuHidden reverses both.
            _hotKeysSuspended = true;
            ProgramCore.HotKeysManager.SetState(false, "VChart.DrawingButtons.Activation");
            ((VChartDrawingsPopup) ((ContextMenuWindow) sender).ControlsPanel.Children.FirstOrDefault(m => m is VChartDrawingsPopup)).OnPopupOpen();

            // The window flag tells the chart that the drawings menu is open; OnDrawingsMenuHidden
            // clears it.
            if (OwnerWindow is { } window) {
                window.IsMenuDrawingsOpened = true;
            }
        }

        /// <summary>
        /// Releases both handlers so the hidden menu no longer refers to this view model, and turns
        /// the drawing hotkeys back on.
        /// </summary>
        private void OnDrawingsMenuHidden(object sender, Avalonia.Interactivity.RoutedEventArgs e) {
            (sender as ContextMenuWindow).OnHide -= OnDrawingsMenuHidden;
            (sender as ContextMenuWindow).Opened -= OnDrawingsMenuOpened;
            ProgramCore.HotKeysManager.SetState(true, "VChart.DrawingButtons.Deactivation");
            _hotKeysSuspended = false;

            if (OwnerWindow is { } window) {
                window.IsMenuDrawingsOpened = false;
                // NeedUpdateButtons makes the window redraw its buttons once the menu is gone.
                window.NeedUpdateButtons = true;
            }
        }

        private void OnIndicatorsMenuOpened(object sender, EventArgs e) {
            // While the menu is open, _hotKeysSuspended is true and the indicator hotkeys are disabled.
            // OnIndicatorsMenuHidden reverses both.
            _hotKeysSuspended = true;
            ProgramCore.HotKeysManager.SetState(false, "VChart.IndicatorsButton.Activation");
            ((VChartIndicatorsPopup) ((ContextMenuWindow) sender).ControlsPanel.Children.FirstOrDefault(m => m is VChartIndicatorsPopup)).OnPopupOpen();

            if (OwnerWindow is { } window) {
                window.IsMenuIndicatorsOpened = true;
            }
        }

        /// <summary>
        /// Mirrors OnDrawingsMenuHidden for the indicators menu: it releases both handlers,
        /// restores the hotkeys and clears the window's open flag.
        /// </summary>
        private void OnIndicatorsMenuHidden(object sender, Avalonia.Interactivity.RoutedEventArgs e) {
            (sender as ContextMenuWindow).OnHide -= OnIndicatorsMenuHidden;
            (sender as ContextMenuWindow).Opened -= OnIndicatorsMenuOpened;
            ProgramCore.HotKeysManager.SetState(true, "VChart.IndicatorsButton.Deactivation");
            _hotKeysSuspended = false;

            if (OwnerWindow is { } window) {
                window.IsMenuIndicatorsOpened = false;
                window.NeedUpdateButtons = true;
            }
        }
        /// <summary>
        /// Adds a plot holding an open interest indicator to the layout and broadcasts the layout;
        /// nothing happens while the chart has no owner window.
        /// </summary>
        private void AddOpenInterestPlot() {
            if (OwnerWindow == null)
                return;

            var plots = Layout.Plots;
            // FindIndex gives -1 when no plot is main. The new plot then keeps 20 percent, no plot
            // shrinks, the loop below does not run, and the plot is appended.
            var mainIndex = plots.FindIndex(m => m.IsMain);

            var plot = new ChartPlot {
                IsMain = false,
                HeightPercent = 20
            };

            if (mainIndex >= 0) {
                var mainPlot = plots[mainIndex];

                // The new plot takes at most 20 percent and never more than half the main plot: a
                // main plot at 60 gives 20 and keeps 40, and a main plot at 30 gives 15 and keeps
                // 15.
                plot.HeightPercent = Math.Min(20, mainPlot.HeightPercent / 2f);
                mainPlot.HeightPercent -= plot.HeightPercent;
            }

            plot.CustomIndicators.Add(new ChartIndicator {
                ScaleType = IndicatorScaleType.Custom,
                Type = IndicatorType.OpenInterest,
                Settings = new OpenInterestSettings(true) {
                    Exchanges = [],
                    TakesExchangeMeasure = true
                }
            });

            var hasOpenInterestAbove = false;

            // Looks only at plots above the main plot for an existing open interest indicator.
            for (int i = 0; i < mainIndex; i++) {
                hasOpenInterestAbove |= plots[i].CustomIndicators.Exists(m => m.Type == IndicatorType.OpenInterest);
            }

            // With open interest already above the main plot, the new plot is inserted directly
            // above it, pushing the main plot down; otherwise it goes to the bottom.
            plots.Insert(hasOpenInterestAbove ? mainIndex : plots.Count, plot);
            // The layout is sent with this view model as sender, so other charts apply it only
            // under layout sync.
            ProgramCore.BusService.SendMessage(this, typeof(ChartViewModelNew), Layout);
        }

        #endregion
    }
}
