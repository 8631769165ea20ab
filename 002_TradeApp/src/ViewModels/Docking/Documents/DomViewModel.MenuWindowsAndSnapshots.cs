/*
 * Serves the DOM view model with visibility checks for funding info and mark-price delta, and
 * checks whether a limit price has real volume inside its aggregated visible row. It also clears
 * density-lifetime markers and tab alerts, builds the popup windows for timeframes, scales,
 * leverages, alerts, volume and symbol selection, and prepares orders and quotes for rendering.
 * Quote rows pass through a lock-guarded working snapshot: InitNotReadyScreenSnapshot builds it
 * and sets _workingQuotesChanged, and GetReadySnapshot copies it into a rotating read buffer and
 * publishes that buffer. PrepareVisualOrders groups orders by the pixel row their price maps to
 * and hands a copy to the render options.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.HighPerformance;
using Braroro.Enums;
using ReactiveUI;
using System.Buffers;
using System.Globalization;
using TradeApp.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Controls.Render;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Recording;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements;
using TradeApp.Windows.DOM.Elements.Quotes;
using TradeApp.ViewModels.Controls.DOM;
using TradeApp.ViewModels.Controls.SymbolsSelector;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal sealed partial class DomViewModel : RenderContextBase, IAssetListener
    {
        /// <summary>
        /// True only for futures when the configured TimeToFunding mode is anything other than
        /// NotSet.
        /// </summary>
        private static bool FundingInfoVisibility(Symbol? symbol)
        {
            return symbol?.Type == SymbolType.Future && ProgramCore.ConfigManager.DOM.TimeToFunding != TimeToFundingMode.NotSet;
        }

        /// <summary>
        /// Returns true, and shows a toast naming the symbol, when the recorder is playing back
        /// this symbol's order book; trading is blocked in that state, so callers should treat true
        /// as a reason to stop.
        /// </summary>
        private static bool IsEform(Symbol? symbol)
        {
            if (!OrderBookStreamRecorder.IsPlaying(symbol!))
                return false;

            ProgramCore.Notifier.PublishToast(AppNotification.OrderBookPlaybackTradingBlocked, symbol!.Title);
            return true;
        }

        private bool IsMarkPriceDeltaVisible(Symbol? symbol) => symbol?.Type == SymbolType.Future && UserSettings.GeneralConfig.ShowMarkPriceDelta;

        /// <summary>
        /// Maps a raw limit price to the start price of the visible row that contains it, then
        /// succeeds only if that row has quote volume and the matching bid or ask range holds
        /// positive volume at the exact limit price. After the first guard, basisPrice keeps the
        /// row price even when the method returns false.
        /// </summary>
        private bool TryResolveVisibleLimitDeltaBasis(long limitPrice, VisibleQuotes visibleQuotes, out long basisPrice)
        {
            basisPrice = 0L;

            if (limitPrice <= 0L)
                return false;

            // Clamps the row width to at least 1 so GetRowPrice never gets a zero or negative
            // scale.
            long scalePrice = RenderScalePrice;

            if (scalePrice < 1L)
                scalePrice = 1L;

            // Prices strictly below BestAsk are treated as the bid side; prices equal to or above
            // it are looked up among the asks.
            bool isBuySide = limitPrice < BestAsk;
            basisPrice = VisibleQuotes.GetRowPrice(limitPrice, BestAsk, scalePrice);

            if (!visibleQuotes.TryGetValue(basisPrice, out QuoteRenderElement quote) || quote.Volume <= 0)
                return false;

            return isBuySide
                ? TryGetBidVolumeAtExactPrice(basisPrice, limitPrice)
                : TryGetAskVolumeAtExactPrice(basisPrice, limitPrice);
        }

        private bool TryGetBidVolumeAtExactPrice(long basisPrice, long exactPrice)
        {
            if (!Bids.TryGetValue(basisPrice, out BidRange bidRange))
                return false;

            // Bid ranges count offsets upward from StartPrice, for example start 100 and exact 103
            // give offset 3.
            long offset = exactPrice - bidRange.StartPrice;
            return bidRange.TryGetVolumeAtOffset(offset, out long volume) && volume > 0L;
        }

        private bool TryGetAskVolumeAtExactPrice(long basisPrice, long exactPrice)
        {
            if (!Asks.TryGetValue(basisPrice, out AskRange askRange))
                return false;

            // Ask ranges count offsets downward from StartPrice, for example start 110 and exact
            // 107 give offset 3.
            long offset = askRange.StartPrice - exactPrice;
            return askRange.TryGetVolumeAtOffset(offset, out long volume) && volume > 0L;
        }

        /// <summary>
        /// Cancels any pending delayed hide first, so a timer cannot fire after the markers are
        /// cleared here.
        /// </summary>
        private void ClearInactiveDensityLifetimeMarkers()
        {
            _densityLifetimeHideCancellation?.Cancel();
            _densityLifetimeHideCancellation?.Dispose();
            _densityLifetimeHideCancellation = null;

            // Skips the redraw when nothing is shown and no items remain, so repeated calls stay
            // cheap.
            if (!IsDensityLifetimeVisible && GetDensityLifetimeItems().Count == 0)
                return;

            IsDensityLifetimeVisible = false;
            UpdateDensityLifetimeItems([]);
            // Bumping the version tells the renderer the lifetime items changed, even though the
            // list is now empty.
            IncrementDensityLifetimeRenderVersion();
            UpdateBackground();
        }

        private void IncrementDensityLifetimeRenderVersion() => DensityLifetimeRenderVersion++;

        private void RestoreIndicatorsSwitchState()
        {
            // Restores the scale percent only when a restore was flagged as pending.
            if (_scalePercentRestorePending)
                RestoreScalePercent();
        }


        /// <summary>
        /// Gates the density-lifetime computation. It needs a positive period, a symbol and owner
        /// window, a ready order book, a visible window height, a positive row height and scale, at
        /// least one quote row, and positive best bid and ask. A null QuotesArea makes the row
        /// check false.
        /// </summary>
        private bool CanStartDensityLifetimeCompute(decimal periodSeconds)
        {
            if (periodSeconds <= 0m)
                return false;

            Symbol? symbol = Symbol;
            DOMWindow? window = OwnerWindow;

            if (symbol is null || window is null || !symbol.OrderBook.IsReady)
                return false;

            if (window.Bounds.Height <= 0d || QuoteElementHeight <= 0 || SymbolScalePrice <= 0)
                return false;

            return window.QuotesArea?.PriceCount > 0 && symbol.OrderBook.BestAsk > 0L && symbol.OrderBook.BestBid > 0L;
        }

        /// <summary>Сброс визуального уведомления у вкладки и внутренних списков в редакторе алертов.</summary>
        private void ClearDockTabAlertNotification()
        {
            if (!IsTabAlerted)
                return;

            // The tab flag is cleared before the rest, and the early return above makes a second
            // call a no-op.
            IsTabAlerted = false;

            PriceLevelsStorage? priceLevels = Symbol?.PriceLevels;

            // The alerts-reset event is raised only when the price levels were animating, so
            // listeners are not notified when nothing visible changed.
            if (priceLevels is { IsAnimated: true })
            {
                priceLevels.IsAnimated = false;

                if (Symbol is { } symbolForAlerts)
                    TradeApp.TradingSystem.TradingCore.ExchangeStorage.RaiseSymbolAlertsReset(symbolForAlerts);
            }

            // Alert state is cleared on both the direct owner and the tab document that hosts this
            // view model in the dock.
            _owner?.ResetAlertedState();

            DockFactory.FindOwner<TabDocumentViewModel>(this)?.ResetAlertedState();
        }

        private ContextMenuWindow CreateTimeframesMenuWindow(string docID)
        {
            // The timeframe popup binds directly to this view model as its DataContext.
            DOMTimeFramePopup PopupControl = new()
            {
                DataContext = this,
            };

            ContextMenuWindow ContextMenuWindow = new([PopupControl], this, docID)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                MinWidth = 50,
                Background = RenderSettings.MainHeaderBgBrush,
                Foreground = RenderSettings.Text02Brush,
            };

            ContextMenuWindow.OnHide += OnTfContextMenuOnClosing;
            ContextMenuWindow.Opened += OnTfContextMenuOpened;

            return ContextMenuWindow;
        }

        private ContextMenuWindow CreateScalesMenuWindow(string docID)
        {
            // Seeds the popup's temporary mode and value from user settings. In Price mode the
            // value comes from ScalePrice; in any other mode it comes from ScalePercent.
            ScalesViewModeTemp = UserSettings.ScalesViewMode;
            ScalePriceTemp = ScalesViewModeTemp == DOMScalesViewMode.Price ? UserSettings.ScalePrice : UserSettings.ScalePercent;

            DOMScalePopup popup = new(this);

            ContextMenuWindow window = new([popup], this, docID)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                MinWidth = 50,
                Background = RenderSettings.MainHeaderBgBrush,
                Foreground = RenderSettings.Text02Brush,
                MainBorder = {
                    BorderBrush = RenderSettings.DividerBorderBrush,
                },
            };

            window.OnHide += MenuScale_MenuClosed;
            window.Opened += OnScaleContextMenuOpened;

            return window;
        }

        private ContextMenuWindow CreateLeveragesMenuWindow(string docID)
        {
            DOMLeveragesPopup popup = new(this);

            ContextMenuWindow window = new([popup], this, docID)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                MinWidth = 50,
                Background = RenderSettings.MainHeaderBgBrush,
                Foreground = RenderSettings.Text02Brush,
            };

            window.OnHide += MenuLeverages_MenuClosed;
            window.Opened += MenuLeverages_MenuOpened;

            return window;
        }

        private ContextMenuWindow CreateAlertsMenuWindow(string docID)
        {
            DOMAlertsPopup popup = new(this);

            // Unlike the other menus, this window sets no Background, sizes to its content in both
            // directions and also listens to PropertyChanged.
            ContextMenuWindow window = new([popup], this, docID)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                MinWidth = 50,
                SizeToContent = SizeToContent.WidthAndHeight,
                Foreground = RenderSettings.Text02Brush,
            };

            window.OnHide += MenuTeamAlerts_MenuClosed;

            window.PropertyChanged += MenuTeamAlerts_PropertyChanged;
            window.Opened += MenuTeamAlerts_MenuOpened;

            return window;
        }


        private ContextMenuWindow CreateVolumeMenuWindow(string docID)
        {
            // The volume popup gets its own view model that wraps this one.
            DOMVolumeEditPopup popup = new() { DataContext = new DOMVolumeEditPopupViewModel(this) };

            ContextMenuWindow window = new([popup], this, docID, true)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                MinWidth = 50,
                Background = RenderSettings.MainHeaderBgBrush,
                Foreground = RenderSettings.Text02Brush,
            };

            window.Opened += MenuVolumeEdit_MenuOpened;
            window.OnHide += MenuVolumeEdit_MenuClosed;

            return window;
        }

        private ContextMenuWindow CreateSymbolsMenuWindow(string docID)
        {
            SymbolsSelectorControl symbolsSelector = new()
            {
                DataContext = SymbolsSelectorViewModel,
            };

            SymbolsSelectorViewModel.UpdateOwner(symbolsSelector);

            // The symbol selector window also takes _owner and can be resized vertically. Its
            // starting height comes from the general config, with a floor of 66.
            ContextMenuWindow window = new([symbolsSelector], _owner!, this, docID)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                AllowVerticalResizing = true,
                SizeToContent = SizeToContent.Width,
                MinHeight = 66,
                Height = ProgramCore.ConfigManager.General.SymbolsSelectorHeight,
            };

            // Padding is removed so the selector fills the window edge to edge.
            window.SetZeroPadding();

            window.Opened += SymbolsSelector_OnOpen;
            window.OnHide += SymbolsSelector_OnHide;

            return window;
        }

        /// <summary>
        /// Detaches the two handlers attached in CreateSymbolsMenuWindow from the window that
        /// raised the event, then clears the open flag.
        /// </summary>
        private void SymbolsSelector_OnHide(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ContextMenuWindow contextMenu = (ContextMenuWindow)sender!;

            contextMenu.Opened -= SymbolsSelector_OnOpen;
            contextMenu.OnHide -= SymbolsSelector_OnHide;
            SymbolsSelectorIsOpen = false;
        }

        private void SymbolsSelector_OnOpen(object? sender, EventArgs e)
        {
            SymbolsSelectorIsOpen = true;

            // Takes the first SymbolsSelectorControl among the window's panel children; if none is
            // present, OnOpen is not called.
            SymbolsSelectorControl? symbolsSelectorControl = (SymbolsSelectorControl?)((ContextMenuWindow)sender!).ControlsPanel.Children.FirstOrDefault(x => x is SymbolsSelectorControl);
            symbolsSelectorControl?.OnOpen();
        }

        /// <summary>
        /// Always stores docID as the linked sender. A message is sent only when the ID is not
        /// blank, differs from the active-window ID and matches a registered link sender, compared
        /// ordinally.
        /// </summary>
        private void UpdateLinkedSender(string docID)
        {
            string senderId = docID;
            LinkedSenderID = senderId;

            if (string.IsNullOrWhiteSpace(senderId) || string.Equals(senderId, LinkUtility.ActiveWindowID, StringComparison.Ordinal))
                return;

            ProgramCore.DockingManager.GetLinkSenders()
                .Find(s => string.Equals(s.SenderID, senderId, StringComparison.Ordinal))?
                .SendLinkMessage(false, false);
        }

        /// <summary>
        /// Rebuilds VisualOrders from a copied list of Orders, so later changes to Orders do not
        /// affect this loop. Each visible order is placed on the pixel row of its limit or stop
        /// price, and orders on the same row share one VisualOrder.
        /// </summary>
        private void PrepareVisualOrders(DomRenderOptions domRenderOptions, Symbol symbol)
        {
            List<Order> orders = [.. Orders];
            VisualOrders.Clear();

            if (orders is { Count: > 0 } && symbol is not null)
            {
                string stepSizeFormatSeparated = symbol.StepSizeFormatSeparated;

                bool isStopLossAdded = false;
                bool isTakeProfitAdded = false;

                foreach (Order order in orders)
                {
                    if (!VisualOrder.IsVisible(order))
                        continue;

                    // Only the first StopLoss and the first TakeProfit that are actually placed
                    // are shown; later ones of the same type are skipped.
                    if (order.Type == OrderType.StopLoss && isStopLossAdded)
                        continue;
                    else if (order.Type == OrderType.TakeProfit && isTakeProfitAdded)
                        continue;

                    // Zero means no drawable price, so order types outside the switch, or orders
                    // lacking the needed price, are left out.
                    long renderPrice = 0;

                    switch (order.Type)
                    {
                        case OrderType.Limit:
                        case OrderType.LimitGTD:
                            if (order.Price.HasValue)
                                renderPrice = order.Price.Value;
                            break;
                        case OrderType.StopLoss:
                        case OrderType.TakeProfit:
                        case OrderType.StopMarket:
                        case OrderType.StopLimit:
                        case OrderType.AppStopLoss:
                        case OrderType.AppTakeProfit:
                        case OrderType.TriggerMarket:
                        case OrderType.TriggerLimit:
                            if (order.StopPrice.HasValue)
                                renderPrice = order.StopPrice.Value;
                            break;
                    }

                    if (renderPrice != 0)
                    {
                        // Rounding before PriceToY makes orders at nearly equal prices land on the
                        // same Y key.
                        renderPrice = RoundPrice(renderPrice);

                        int y = PriceToY(domRenderOptions.MiddlePrice, domRenderOptions.ScalePrice, renderPrice, domRenderOptions.MiddleY);

                        if (!VisualOrders.TryGetValue(y, out VisualOrder? visualOrder))
                        {
                            visualOrder = new VisualOrder(y);
                            VisualOrders.Add(y, visualOrder);
                        }

                        // These flags are set only after a price was found, so a StopLoss with no
                        // StopPrice does not hide a later one.
                        if (order.Type == OrderType.StopLoss)
                            isStopLossAdded = true;
                        else if (order.Type == OrderType.TakeProfit)
                            isTakeProfitAdded = true;

                        // Shows remaining GTD time as hours and minutes, for example 5 h 7 min
                        // left gives "05:07". The text is empty once the time has expired or
                        // reaches 100 hours. When several GTD orders share a row, the last one
                        // processed sets the text.
                        if (order.GoodTillTime.HasValue)
                        {
                            TimeSpan timeLeft = order.GoodTillTime.Value - DateTime.UtcNow;

                            if (timeLeft <= TimeSpan.Zero)
                            {
                                visualOrder.GTDRemainingTime = string.Empty;
                            }
                            else
                            {
                                int totalHours = (int)timeLeft.TotalHours;
                                visualOrder.GTDRemainingTime = totalHours < 100
                                    ? $"{totalHours:D2}:{timeLeft.Minutes:D2}"
                                    : string.Empty;
                            }
                        }

                        visualOrder.Add(order, this, stepSizeFormatSeparated);
                    }
                }
            }

            // The render options get their own dictionary, because VisualOrders is cleared at the
            // start of the next call. The signature combines these orders with
            // VisibleLimitsOrders.
            domRenderOptions.VisualOrders = new Dictionary<int, VisualOrder>(VisualOrders);
            domRenderOptions.VisualOrdersSignature = DomRenderOptions.GetVisualOrdersSignature(VisualOrders, VisibleLimitsOrders);
        }


        private void PreflightReset()
        {
            RestartOrderBook();
            NeedUpdatePosition = true;
        }

        private void InitNotReadyScreenSnapshot()
        {
            // Syncs the ready state first. It then records the middle price, scale and row count
            // that this snapshot is laid out for.
            SyncReadySnapshotState();

            if (Symbol is null || OwnerWindow is null)
                return;

            int priceCount = OwnerWindow?.QuotesArea?.PriceCount ?? 0;
            long middlePrice = MiddlePrice;
            long scalePrice = RenderScalePrice;
            int count = priceCount;

            _laidOutMiddlePrice = middlePrice;
            _laidOutScalePrice = scalePrice;
            _laidOutRowCount = count;

            // With no rows and an empty working snapshot, only its metadata is refreshed and
            // marked changed. If rows existed before, execution falls through and replaces them
            // with an empty snapshot.
            if (count == 0)
            {
                using (_workingQuotesLock.EnterScope())
                {
                    if (_workingQuotes.Count == 0)
                    {
                        _workingQuotes.BestAsk = BestAsk;
                        _workingQuotes.BestBid = BestBid;
                        _workingQuotes.Symbol = _mergedSymbol;
                        _workingQuotes.RenderScalePrice = _mergedScalePrice;
                        _workingQuotes.OrderBookGeneration = Volatile.Read(ref _visibleQuotesGeneration);
                        _workingQuotesChanged = true;
                        return;
                    }
                }
            }

            VisibleQuotes visibleQuotes = new(count * 2);

            // Builds 2 × count rows centred on the middle price, for example middle 1000, scale 10
            // and count 3 give prices 970 to 1020. Negative prices are skipped.
            for (int i = -count; i < count; i++)
            {
                long price = middlePrice + i * scalePrice;
                if (price < 0) continue;

                // A duplicate price key is logged with the layout values rather than thrown.
                if (!visibleQuotes.TryAdd(price, GetQuoteRenderElement(price, false, Symbol.OrderBook.IsAllowCrossed)))
                {
                    string message = string.Create(CultureInfo.InvariantCulture, $"MiddlePrice:{middlePrice}; ScalePrice:{scalePrice}; Count:{count}; index:{i}; price:{price}");
                    ProgramCore.LogManager.Logging(AppNotification.DOMInitQuotesError, message, null);
                }
            }

            visibleQuotes.BestAsk = BestAsk;
            visibleQuotes.BestBid = BestBid;
            visibleQuotes.AuctionMode = AuctionMode;
            visibleQuotes.AuctionPrice = GetAuctionPrice(scalePrice);
            visibleQuotes.Symbol = _mergedSymbol;
            visibleQuotes.RenderScalePrice = _mergedScalePrice;
            visibleQuotes.OrderBookGeneration = Volatile.Read(ref _visibleQuotesGeneration);

            // The new snapshot is swapped in under the same lock that GetReadySnapshot uses, so a
            // reader never copies a half-replaced reference.
            using (_workingQuotesLock.EnterScope())
            {
                _workingQuotes = visibleQuotes;
                _workingQuotesChanged = true;
            }
        }

        /// <summary>
        /// Publishes changes only when the working snapshot was marked changed. It advances a ring
        /// index over _quotesReadCopies, creates a buffer the first time a slot is used, copies the
        /// working quotes into it and publishes it with Volatile.Write. Because each publish writes
        /// into the next buffer in the ring, a reader still holding the previous snapshot keeps
        /// consistent data until the ring wraps around.
        /// </summary>
        private VisibleQuotes GetReadySnapshot()
        {
            using (_workingQuotesLock.EnterScope())
            {
                if (_workingQuotesChanged)
                {
                    _quotesReadCopyIndex =
                        (_quotesReadCopyIndex + 1) % _quotesReadCopies.Length;

                    VisibleQuotes target =
                        _quotesReadCopies[_quotesReadCopyIndex] ??=
                            new VisibleQuotes();

                    _workingQuotes.CopyTo(target);

                    Volatile.Write(ref _publishedQuotes, target);

                    // Clearing the flag means later calls return the same published instance
                    // without copying again, until new quotes arrive.
                    _workingQuotesChanged = false;
                }

                return _publishedQuotes!;
            }
        }

    }
}
