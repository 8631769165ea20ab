/*
 * Tab alert state, lifecycle, symbol selection, clipboard paste, link-menu hover highlighting,
 * trade subscription and reaction to config and symbol-catalog events. UpdateSymbol is the main
 * entry for changing the instrument: it clears titles when needed, assigns Symbol (whose setter
 * resubscribes and clears the feed), then loads per-exchange user settings. Trade subscription is
 * tracked by _isSubscribed, so SubscribeTrades and UnsubscribeTrades are idempotent and can be
 * called from the Symbol setter, connection messages and Dispose alike. Dispose removes every
 * handler the constructor attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using SkiaSharp;
using System;
using System.Linq;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.TradeTape;
using TradeApp.Windows.TradeTape.Elements;
using TradeApp.Windows.TradeTape.Enums;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal sealed partial class TradeTapeViewModel
    {
        /// <summary>
        /// Same effect as OnPriceLevelAlerted, but with no symbol or silence check, and it still
        /// runs when Symbol has no price levels.
        /// </summary>
        public void SetAlertedState()
        {
            IsTabAlerted = true;
            _tab?.SetAlertedState(Symbol?.PriceLevels);
            DockFactory.FindOwner<TabDocumentViewModel>(this)?.SetAlertedState();
        }

        internal void SetupTab(TradeTapeTab tab)
        {
            // A tab can be attached after an alert was raised; the stored IsTabAlerted flag lets
            // the new tab show the alert at once.
            _tab = tab;

            if (IsTabAlerted)
                _tab?.RestoreAlertedState();
        }

        public override void Dispose()
        {
            // A second call returns here, so handlers are not removed twice and the token source
            // is not cancelled twice.
            if (_isDisposed)
                return;

            _isDisposed = true;

            // --- Cancel async operations first so background drains can exit
            // before listeners are detached.
            _cancellationTokenSource?.Cancel();

            // --- Unsubscribe events
            ProgramCore.ConfigManager.TradeTape.OnPropertyChanged -= OnTradeTapeConfigChanged;
            TradingCore.ExchangeStorage.OnPriceLevelAlerted -= OnPriceLevelAlerted;
            TradingCore.ExchangeStorage.OnPriceLevelResetAlert -= OnPriceLevelResetAlert;
            ProgramCore.ThemesManager.OnAppThemeChanged -= OnAppThemeChanged;
            TradingCore.SymbolsManager.OnSymbolsLoaded -= OnSymbolsLoaded;
            TradingCore.SymbolsManager.OnSymbolSizesChanged -= OnSymbolSizesChanged;
            // These removals match the subscriptions made in the constructor one for one; a new
            // subscription added there needs a removal here.
            Columns.OnLayoutChanged -= OnColumnsLayoutChanged;

            // --- Unsubscribe from symbol data (trades only)
            if (_symbol != null)
                UnsubscribeTrades();

            // The bus unsubscription comes after the cancellation above, so the drain loops are
            // already being told to stop when bus delivery ends.
            ProgramCore.BusService.UnSubscribe(this);

            base.Dispose();
        }

        internal void OpenInstrumentSelector()
        {
            _tab?.OpenSymbolsSelector();
        }

        internal void Activate()
        {
            // The alert is cleared even when nothing is animating; the exchange-wide reset event
            // is raised only if the price levels were still animated.
            IsTabAlerted = false;
            PriceLevelsStorage priceLevelsStorage = Symbol?.PriceLevels;

            if (priceLevelsStorage != null && priceLevelsStorage.IsAnimated)
            {
                priceLevelsStorage.IsAnimated = false;
                TradingCore.ExchangeStorage.RaiseSymbolAlertsReset(Symbol);
            }

            ChartDrawingsStorage drawings = Symbol?.Drawings;

            if (drawings != null)
                drawings.IsAnimated = false;

            _tab?.ResetAlertedState();
            DockFactory.FindOwner<TabDocumentViewModel>(this)?.ResetAlertedState();
        }

        internal void OpenSymbolsSelector(Point point)
        {
            if (_tab == null)
                return;

            // The menu name includes Id, so SelectSymbol can close exactly this window's popup.
            ProgramCore.ContextMenuManager.ShowContextMenu(CreateSymbolsSelectorMenu, _tab, point, SymbolsSelectorMenuName);
        }

        internal void SwitchInstrumentType()
        {
            Symbol relatedSymbol = Symbol?.RelatedSymbol;

            if (relatedSymbol == null)
                return;

            // && binds tighter than ||, so this reads as: a future whose exchange has no futures
            // connection, or a spot symbol whose exchange has no spot connection, cancels the
            // switch.
            if (!TradingCore.ExchangeStorage[relatedSymbol.Exchange].IsConnectFutures && relatedSymbol.Type == SymbolType.Future
                || !TradingCore.ExchangeStorage[relatedSymbol.Exchange].IsConnectSpot && relatedSymbol.Type == SymbolType.Spot) return;

            UpdateSymbol(new SelectedSymbolArgs(null, relatedSymbol));
        }

        internal void ClearInstrument()
        {
            if (!IsGroup)
                UpdateSymbol(new SelectedSymbolArgs(null, null));
        }

        internal void UpdateSymbol(SelectedSymbolArgs e, bool isTriggeredByLink = false)
        {
            // A repeated pick of the same symbol returns before anything is reset, so the feed and
            // scroll position survive.
            if (Symbol != null && Symbol.Equals(e.Symbol))
                return;

            // The titles are cleared before Symbol is assigned because the setter calls
            // UpdateTabTitle, which keeps a non-empty base title; clearing first lets it fall back
            // to the caption.
            if (e.Symbol == null)
                TabQuoteAssetTitle = TabBaseAssetTitle = SymbolTypeTitle = string.Empty;

            Symbol = e.Symbol;

            if (e.Symbol != null)
            {
                ExchangeType exchangeType =
                    ExchangeTypeUtility.GetBaseExchangeType(e.Symbol.Exchange);

                // Settings are chosen by base exchange type and symbol type; a null config keeps
                // the current UserSettings.
                TradeTapeUserConfig newConfig = ProgramCore.ConfigManager.TradeTape.GetUserConfig(exchangeType, e.Symbol.Type);

                if (newConfig != null)
                {
                    // A clone is used so that later edits stay with this window and do not change
                    // the shared config.
                    UserSettings = newConfig.Clone();
                    UserSettings.RecalcLong(Symbol);
                }
            }

            // Dropping the saved layout stops OnSymbolsLoaded from later replacing the user's
            // choice with the symbol restored from the layout.
            _symbolLayout = null;
        }

        internal async void PasteTickerFromClipboard()
        {
            if (_tab == null)
                return;

            Avalonia.Input.Platform.IClipboard clipboard = TopLevel.GetTopLevel(OwnerWindow)?.Clipboard;

            if (clipboard == null)
                return;

            try
            {
                // ConfigureAwait(false) lets the rest run off the UI thread, which is why the
                // selector is opened through Dispatcher.UIThread below.
                string text = await clipboard.TryGetTextAsync().ConfigureAwait(false);
                text = StringUtility.TrimInvisible(text);

                if (!string.IsNullOrWhiteSpace(text))
                    await Dispatcher.UIThread.InvokeAsync(() => _tab.OpenSymbolsSelector(text));
            }
            catch (Exception e)
            {
                // Clipboard failures are logged here instead of escaping the async void method.
                ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, e);
            }
        }

        internal void ClearFeed()
        {
            Feed.Clear();
            // The scroll state is reset along with the feed, because a paused offset into rows
            // that no longer exist would be meaningless.
            ResetScrollState();
        }

        internal void ShowContextMenu(ContextMenuWindow contextMenu, Point point)
        {
            TradeTapeWindow ownerWindow = OwnerWindow;

            if (ownerWindow == null)
                return;

            ProgramCore.ContextMenuManager.ShowContextMenu(contextMenu, ownerWindow, point);
        }

        internal void CopyFrom(TradeTapeViewModel source)
        {
            Symbol = source.Symbol;
            SymbolFilterType = source.SymbolFilterType;
            // The settings are cloned and not shared, and RecalcLong is rerun against the copied
            // Symbol.
            UserSettings = source.UserSettings.Clone();
            UserSettings.RecalcLong(Symbol);
        }

        internal void UpdateGlobalColumnsConfig()
        {
            ProgramCore.ConfigManager.TradeTape.Columns = Columns.Clone();
            // The save goes through the shared DeferredExecutor rather than being written at once
            // on every layout change.
            Executor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
        }

        private void RestoreSymbolFromLayout(IExchange exchange)
        {
            if (_symbolLayout != null)
            {
                // The stored layout's hash serves as the key into the exchange's symbol storage.
                int hash = _symbolLayout.GetHashCode();
                Symbol = exchange.SymbolStorage[hash];
                UserSettings.RecalcLong(Symbol);
            }
        }

        private void OnLinkItemDetached(object sender, VisualTreeAttachmentEventArgs e)
        {
            if (!(sender is ContextMenuItem item))
                return;

            // These removals match the three handlers GetLinkMenuItem attaches to each link item
            // when it builds the menu.
            item.PointerEntered -= OnLinkItemPointerEntered;
            item.PointerExited -= OnLinkItemPointerExited;
            item.DetachedFromVisualTree -= OnLinkItemDetached;
        }

        private void OnLinkItemPointerEntered(object sender, PointerEventArgs e)
        {
            if ((sender as Control)?.Tag is ILinkSender linkSender)
            {
                TabDocumentViewModel owner = DockFactory.FindOwner<TabDocumentViewModel>(this);
                TabDocumentViewModel linkOwner = DockFactory.FindOwner<TabDocumentViewModel>(linkSender as Dock.Model.Core.IDockable);

                // When the linked window sits in another tab document, that document's tab is
                // highlighted too, so the user can see where the link points; PointerExited
                // mirrors this with false.
                if (owner != linkOwner)
                {
                    linkOwner?.AlertTab?.HighlightTab(true);
                    linkSender.Highlight(true);
                }
                else
                {
                    linkSender.Highlight(true);
                }
            }
        }
        private void OnLinkItemPointerExited(object sender, PointerEventArgs e)
        {
            if ((sender as Control)?.Tag is ILinkSender linkSender)
            {
                TabDocumentViewModel owner = DockFactory.FindOwner<TabDocumentViewModel>(this);
                TabDocumentViewModel linkOwner = DockFactory.FindOwner<TabDocumentViewModel>(linkSender as Dock.Model.Core.IDockable);

                if (owner != linkOwner)
                {
                    linkOwner?.AlertTab?.HighlightTab(false);
                    linkSender.Highlight(false);
                }
                else
                {
                    linkSender.Highlight(false);
                }
            }
        }

        private void OnSymbolsLoaded(object sender, SymbolLoadedEventArgs e)
        {
            if (_symbolLayout != null && e != null)
            {
                // A Unified load, or a load matching the saved exchange and symbol type, is the
                // moment the saved symbol can first be found, so the restore is retried here.
                if (e.SymbolType == SymbolType.Unified || e.ExchangeType == _symbolLayout.Exchange && e.SymbolType == _symbolLayout.Type)
                {
                    IExchange exchange = TradingCore.ExchangeStorage[_symbolLayout.Exchange];
                    RestoreSymbolFromLayout(exchange);
                }
            }
        }

        private void OnSymbolSizesChanged(object sender, SymbolSizesChangedEventArgs e)
        {
            Symbol symbol = Symbol;
            if (symbol == null || !e.Symbol.Equals(symbol))
                return;


            // Size changes affect the long values derived from the symbol, so they are recomputed
            // before the redraw.
            UserSettings.RecalcLong(Symbol);

            UpdateBackground();
        }
        private void SubscribeTrades(Symbol symbol)
        {
            if (_isSubscribed)
                return;

            // The flag is set right after the call; the second argument tells the subscription
            // whether a window is attached yet.
            symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.Trades), OwnerWindow == null);
            _isSubscribed = true;
        }

        private void UnsubscribeTrades()
        {
            // Both checks are needed: there is nothing to release if no subscription is held or no
            // symbol is set.
            if (!_isSubscribed || _symbol == null)
                return;

            _symbol.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.Trades));
            _isSubscribed = false;
        }

        private void OnTradeTapeConfigChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // The names match TradeTape config property names; any other property is ignored.
                case "ShowExchangeIconInTab":
                    this.RaisePropertyChanged(nameof(ShowExchangeIconInTab));
                    UpdateTabTitle();
                    break;

                case "MinimizeVolume":
                case "ShowMilliseconds":
                    UpdateBackground();
                    break;

                case "LongDealColor":
                case "LongDealAggColor":
                case "ShortDealColor":
                case "ShortDealAggColor":
                    // Color changes rebuild the window's fonts before the redraw so the new colors
                    // are used.
                    OwnerWindow?.EnsureFontsBuilt();
                    UpdateBackground();
                    break;
            }
        }
    }
}
