/*
 * Manages the DOM view's market-data side: turning incoming trade ticks into deal-feed elements,
 * reacting to price-level, connection and settings events, and subscribing the current symbol to
 * order-book, trade and watchlist data. Ticks enter through OnTickReceived and reach DrawTick,
 * which either merges a tick into the last deal element or appends a new one. Aggregated deals are
 * handed to the large-print scheduler under its SyncRoot lock. SubscribeMarketData and
 * OnSymbolRemoved are paired through _isSubscribed, and SubscribeToWatchlist remembers which
 * watchlist flags it used so the unsubscribe call can repeat them. Connection status, exchange
 * changes and the ignored-notification counters all lead to UpdatePreviewMode and
 * UpdateConnectionPreviewMode, which rebuild the preview flags from scratch.
 */
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements.Deals;
using Braroro.Enums;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener, IPositionListener, IBannedStatusListener, IBatchTickersListener, IFundingInfoListener, IMarkPriceListener, IAuctionInfoListener, IPropBraroroPortfolioListener
    {
        /// <summary>
        /// Builds the limit price for a trigger order by moving the trigger price by the configured
        /// slippage, and reports through type whether the order is trigger-market or trigger-limit.
        /// It returns null when there is no price, no symbol or zero slippage.
        /// </summary>
        private long? GetPriceWithSlippage(OrderSide side, long? price, ref OrderType type)
        {
            // A missing price returns before type is touched, so the caller's order type stays as
            // it was.
            if (!price.HasValue)
                return null;

            // From here on type is TriggerMarket by default. Callers see that value whenever null
            // is returned for a missing symbol or zero slippage.
            type = OrderType.TriggerMarket;

            if (Symbol == null)
                return null;
            
            if(UserSettings.TradingConfig.TriggerOrderSlippage == 0.0m)
                return null;
            
            type = OrderType.TriggerLimit;
           
            decimal slippageValue = UserSettings.TradingConfig.TriggerOrderSlippage;
            long longSlippage;
            
            if (UserSettings.TradingConfig.TriggerOrderSlippageMode == SlippageMode.Percent)
            {
                // Percent mode scales the long price. For example, slippage 0.5 on a long price of
                // 20000 gives 0.5*20000/100 = 100 long units. The cast then truncates toward zero.
                slippageValue = slippageValue * price.Value / 100;
                longSlippage = (long)slippageValue;
            }
            else
            {
                // Tick mode counts whole tick sizes. For example, 3 with a tick size of 0.01 gives
                // 0.03, which GetLongPrice converts to the long price scale.
                slippageValue = Symbol.TickSize * slippageValue;;
                longSlippage = Symbol.GetLongPrice(slippageValue);
            }
            
            // If the slippage truncates to zero long units, the result comes from
            // OrderValidator.GetOffsetPrice around CurrentPrice instead of from the trigger price.
            if(longSlippage == 0)
                return OrderValidator.GetOffsetPrice(Symbol,side, CurrentPrice);

            // A sell limit goes below the trigger and a buy limit goes above it, which leaves room
            // for the order to fill after it triggers.
            var slip = side == OrderSide.Sell ? -longSlippage : longSlippage;//slippage sign
            price += slip;
            return price;
        }

        /// <summary>
        /// Entry point for each trade tick. With aggregation off, any deal still pending in the
        /// scheduler is completed first, and the tick is drawn without the lock. With aggregation
        /// on, drawing happens under the scheduler's SyncRoot so DrawTick and the scheduler don't
        /// touch the last deal at the same time. Ticks for another symbol, or ticks arriving after
        /// dispose, are dropped.
        /// </summary>
        private void OnTickReceived(Tick tick)
        {
            if(!UserSettings.DealsConfig.AggregateDeals)
            {
                if (_hasPendingAggregatedDeal)
                {
                    _largePrintScheduler.CompletePending();
                    _hasPendingAggregatedDeal = false;
                }
                if(!_isDisposed && Equals(tick.Symbol, Symbol))
                    DrawTick(tick, false);
                return;
            }

            lock (_largePrintScheduler.SyncRoot)
            {
                if(!_isDisposed && Equals(tick.Symbol, Symbol))
                {
                    _hasPendingAggregatedDeal = true;
                    DrawTick(tick, true);
                }
            }
        }

        /// <summary>
        /// Cancels scheduled large-print work, clears the feed and records which symbol the feed
        /// now belongs to. Because C# lock is reentrant, calling this from DrawTick inside
        /// OnTickReceived's lock on the same SyncRoot does not block.
        /// </summary>
        private void ResetDealFeed()
        {
            lock(_largePrintScheduler.SyncRoot)
            {
                _largePrintScheduler.Cancel();
                DealElements.Clear();
                _dealFeedSymbol = Symbol;
                
            }
        }
        private void DrawTick(Tick tick, bool aggregate)
        {
            // A reference change of Symbol means the feed still holds another symbol's deals, so
            // it is cleared before this tick is added.
            if (!ReferenceEquals(_dealFeedSymbol, Symbol))
            {
                ResetDealFeed();
            }
            
            var createNew = false;
            
            DealElement deal;
            // An empty feed means this is the first tick. A new element is created and pre-trading
            // mode ends. createNew makes the element get appended below and skips the similarity
            // check against a previous element.
            if (DealElements.Length == 0)
            {
                createNew = true;
                IsPreTradingMode = false;
                deal = new DealElement(tick.TradeTime.Ticks, tick.OrderSide);
            }
            else
            {
                deal = DealElements.Last();
            }
            
            // Merging only happens into the last element, and only when the tick has the same side
            // as that element.
            var needAgregate = aggregate && deal is { OrderSide: var osaved } && osaved == tick.OrderSide;

            if (needAgregate)
            {
                // This code never changes TradeTime when merging, so the window counts from the
                // deal's first tick. For example, with a range of 1,000,000 ticks (100 ms), a tick
                // 150 ms after the deal started begins a new deal.
                if (deal.TradeTime + UserSettings.DealsConfig.AggregateDealsRangeInTicks < tick.TradeTime.Ticks)
                {
                    needAgregate = false;
                }
            }
            
            if (needAgregate)
            {
                // A merged tick adds to the quantity and USD value and widens the min/max price
                // range of the existing element.
                deal.Quantity += tick.Quantity;
                deal.QuantityInUSD += Symbol.GetLongMoney(tick.Quantity, tick.Price);
                deal.MinPrice = Math.Min(tick.Price, deal.MinPrice);
                deal.MaxPrice = Math.Max(tick.Price, deal.MaxPrice);
                deal.Aggregated = true;
            }
            else
            {
                // On the first tick the element built above is reused, otherwise a fresh element
                // starts at this tick's time and side.
                deal = createNew ? deal : new DealElement(tick.TradeTime.Ticks, tick.OrderSide);
                deal.Quantity = tick.Quantity;
                deal.QuantityInUSD = Symbol.GetLongMoney(tick.Quantity, tick.Price);
                deal.MinPrice = deal.MaxPrice = tick.Price;

                // Unaggregated deals are offered for a large-print notification at once, while
                // aggregated ones go through the scheduler at the end of this method.
                if (!aggregate)
                {
                    ProgramCore.NotificationProvider.TriggerLargePrintNotification(deal, Symbol, this);
                }
            }

            // A merged deal is already in the list, so only new elements are appended.
            if (createNew || !needAgregate)
            {
                DealElements.AddDealElement(deal);
            }

            // The similar-run counter is reset when the side flips or the gap to the previous
            // element reaches SpanSimilar seconds. For example, with SpanSimilar 2, a gap of 2.5 s
            // (25,000,000 ticks) is at least 20,000,000 and resets the counter.
            if (!createNew && DealElements.Length > 1)
            {
                var preLastDelaElementIndex = DealElements.Length - 2;

                var preLastDelaElement = DealElements[preLastDelaElementIndex];

                if (preLastDelaElement != null)
                {
                    if (deal.OrderSide != preLastDelaElement.OrderSide)
                        DealsSettings.CountSimilar = 0;


                    if (Math.Abs(deal.TradeTime - preLastDelaElement.TradeTime) >= DealsSettings.SpanSimilar * TimeSpan.TicksPerSecond)
                        DealsSettings.CountSimilar = 0;
                }
            }

            // The counter grows with every drawn tick, merges included. From the second similar
            // tick on, Aggressive carries the run length, so the third same-side tick within the
            // span gets 3.
            if (++DealsSettings.CountSimilar > 1)
                deal.Aggressive = DealsSettings.CountSimilar;

            deal.NeedUpdate = true;

            if (aggregate)
            {
                // After every aggregated tick the scheduler receives the current deal together
                // with the aggregation range.
                _largePrintScheduler.Update(deal, Symbol, aggregate: true,UserSettings.DealsConfig.AggregateDealsRangeInTicks);
            }
        }
        /// <summary>
        /// The minimum is never below the configured hide threshold. For example, a threshold of
        /// 500 with minQuantity 100 gives 500.
        /// </summary>
        private void OnDealElementsSettingsChanged(long minQuantity, long maxQuantity)
        {
            DealsSettings.MinQuantity = Math.Max(UserSettings.DealsConfig.MinVolumeToHideDealsLong, minQuantity);
            DealsSettings.MaxQuantity = maxQuantity;

            NeedUpdateDealsElements = true;
        }

        private void OnPriceLevelChanged(object sender, PriceLevelsChangedEventArgs e)
        {
            OnPriceLevelChanged();
        }

        private void OnPriceLevelAdded(object sender, PriceLevelEventArgs e)
        {
            OnPriceLevelChanged();
        }

        private void OnPriceLevelsRemoved(object sender, PriceLevelsEventArgs e)
        {
            OnPriceLevelChanged();
        }

        /// <summary>
        /// Callers off the UI thread only post FlushPriceLevelChanged. While _priceLevelFlushPosted
        /// is 1, further calls post nothing, so a burst of level events produces a single post.
        /// </summary>
        private void OnPriceLevelChanged()
        {
            if (_isDisposed)
                return;
            if (!Dispatcher.UIThread.CheckAccess())
            {
                if (Interlocked.Exchange(ref _priceLevelFlushPosted, 1) == 0)
                {
                    Dispatcher.UIThread.Post(FlushPriceLevelChanged);
                }
                return;
            }

            // On the UI thread, the cluster deals levels are refreshed before PriceLevelChanged
            // runs. Both are skipped when the window is missing or closing.
            var win = OwnerWindow;
            if (win == null || win.IsDisposing)
                return;

            win.ClusterDealsArea?.RefreshLevels();
            PriceLevelChanged();
        }
        
        private void OnTabAlertedChanged(object? sender, PriceLevelEventArgs e)
        {
            // Alerts for another symbol, or silent ones, leave the tab as it is. A pending
            // auto-clear is cancelled before the new alert state is set.
            if (!e.Symbol.Equals(Symbol) || e.IsSilentForUser)
                return;

            CancelTabAlertAutoClear();

            var priceLevels = Symbol?.PriceLevels;

            if (priceLevels == null)
                return;
            
            IsTabAlerted = true;
            _owner?.SetAlertedState(priceLevels);
            DockFactory.FindOwner<TabDocumentViewModel>(this)?.SetAlertedState();
        }
        
        private void PriceLevelAddedHandler(object? sender, PriceLevelEventArgs e)
        {
            // A non-silent level added for this symbol brings this document to the front.
            if (e.IsSilentForUser || !e.Symbol.Equals(Symbol)) return;
            Activate();
        }

        private void OnConnectionSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change to the connection's Color matters. The ARGB channels are copied into
            // an Avalonia color, and the color is transparent when there is no active connection.
            // The brush itself is set through a UI-thread post.
            if (!string.Equals(e.PropertyName, nameof(IUserConnectionSettings.Color), StringComparison.Ordinal))
                return;
            
            var background = Colors.Transparent;
            
            if (ActiveConnection?.Settings is { } settings)
                background = new Color(settings.Color.A, settings.Color.R, settings.Color.G, settings.Color.B);

            Dispatcher.UIThread.Post(()
                    =>
                    {
                        ConnectionColor = new SolidColorBrush(background);
                    });
        }

        private void SubscribeMarketData(Symbol? symbol)
        {
            // Does nothing for a null symbol or while already subscribed, so a subscription never
            // runs twice without OnSymbolRemoved in between.
            if (symbol == null || _isSubscribed)
                return;

            NeedRebuildClustes = true;
            NeedRebuildDeals = true;
            NeedUpdatePosition = true;
            ChangePercent = null;
            PriceStepValue = null;
            
            // Only combined order books get a set for tracking visible best prices, other books
            // leave it null.
            _visibleBestPrices = symbol.OrderBook.IsCombined ? new OrderBookPriceSet() : null;
            
            // The initial deal thresholds are one step size in long quantity, raised to the
            // configured minimum, with a maximum of 1.
            OnDealElementsSettingsChanged(symbol.GetLongQuantity(symbol.StepSize), 1);
            SetSizes((int)(QuoteElementHeight * 1.5), 100);


            var depthInfo = symbol.Owner.GetDomDepthInfo(symbol);
            // The second argument is true when the view has no owner window.
            symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, depthInfo), OwnerWindow == null );
            _isSubscribed = true;
            _subscribedSymbol = symbol;
            // The watchlist flags are reset, and _isSubscribed is already true, before
            // SubscribeToWatchlist runs. That method returns early without _isSubscribed, so this
            // order matters.
            _isWatchlistSubscribed = false;
            _watchlistWithTrades = false;
            _watchlistWithPremium = false;
            SubscribeToWatchlist(symbol);
            
            
            this.RaisePropertyChanged(nameof(ShowPriceChangesInTab));
            // Buffered order-book updates and the update and visibility counters are cleared so
            // nothing from the previous symbol is applied.
            _pendingOrderBookUpdates.Clear();
            _lastUpdateId = 0;
            _visibilityPrice = 0;
            _visibilityVersion = 0;
            IsOrderbookStarted = false;

            // The tab alert follows whether the symbol's price levels are currently animating.
            if (symbol.PriceLevels.IsAnimated)
            {
                IsTabAlerted = true;
                _owner?.SetAlertedState(symbol.PriceLevels);
            }
            else
            {
                IsTabAlerted = false;
                _owner?.ResetAlertedState();
            }

            UpdateBackground();
        }

        /// <summary>
        /// Runs only while the order book is processing, unless a reapply is forced. A null symbol
        /// does not match the pattern and so always continues.
        /// </summary>
        private void OnSettingsChanged()
        {
            if (_isDisposed)
                return;

            var symbol = Symbol;
            if (symbol is { OrderBook.IsProcessing: false } && !_forceSettingsReapply)
                return;
                
            _forceSettingsReapply = false;
            

            // Without a saved layout, settings are loaded fresh and cloned under a key made from
            // the symbol's hash. With a saved layout, the layout is used once: it is cleared along
            // with the saved connection id, and the current UserSettings are kept.
            if (_lastSymbolLayout is null)
            {
                // Records whether these settings were applied while the book had no best ask yet.
                _settingsAppliedWithEmptyBook = symbol is { OrderBook.BestAsk: 0 };
                
                var settings = DOMUserConfig.GetSettings(symbol, this);
                UserSettings = symbol != null ? settings.Clone(symbol.GetHashCode().ToString(CultureInfo.InvariantCulture)) : settings;

                EnsureGlobalVolumeSettingsAreApplied();

                if (_updateVolumesOnSettingsApply)
                {
                    _updateVolumesOnSettingsApply = false;
                    UpdateVolumes();
                }
                
                OwnerWindow?.NeedUpdateSize = true;
                OwnerWindow?.ClustersArea?.ResetUserSettings();
            }
            else
            {
                _lastSymbolLayout = null;
                _savedConnectionId = Guid.Empty;
            }

            // Long values are recalculated for the symbol in both branches, and global volume
            // settings are applied again afterwards.
            if (symbol is not null)
                UserSettings.UpdateLongValue(symbol);
            EnsureGlobalVolumeSettingsAreApplied();
            OwnerWindow?.DealsArea?.InitVolumeButtons();
        }

        private void OnSymbolRemoved(Symbol? symbol)
        {
            // The stored symbol is cleared even when no subscription was made.
            _subscribedSymbol = null;
            
            // Unsubscribing is skipped unless SubscribeMarketData completed its subscription, which
            // keeps subscribe and unsubscribe calls paired.
            if (!_isSubscribed)
                return;

            if (symbol != null)
            {
                var depthInfo = symbol.Owner.GetDomDepthInfo(symbol);
                symbol.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, depthInfo ));
                
                
                // The watchlist is unsubscribed with the same trade and premium flags it was
                // subscribed with.
                if (_isWatchlistSubscribed)
                {
                    symbol.Owner.UnsubscribeWatchlist([symbol], _watchlistWithTrades, _watchlistWithPremium);
                    _isWatchlistSubscribed = false;
                    _watchlistWithTrades = false;
                    _watchlistWithPremium = false;
                }
            }

            NeedRebuildClustes = true;
            NeedRebuildDeals = true;
            NeedUpdatePosition = true;
            _isSubscribed = false;
            IsOrderbookStarted = false;
            AwaitClear = true;
            ChangePercent = null;
            PriceStepValue = null;
            _visibleBestPrices = null;
            this.RaisePropertyChanged(nameof(ShowPriceChangesInTab));
            UpdatePriceChangesTabColor();
            UpdateBackground();
        }

        private bool AreChangePercentAvailable(Symbol? symbol)
        {
            // True for a non-null symbol when any of these holds: the show-changes setting, a
            // non-default TimeToFunding, a non-zero funding rate, or prop mode.
            return symbol != null && (ProgramCore.ConfigManager.DOM.ShowPriceChangesInTab || ProgramCore.ConfigManager.DOM.TimeToFunding != default || IsFundingRateNotZero(symbol) || IsPropMode);
        }

        /// <summary>
        /// Keeps at most one watchlist subscription for the symbol, with flags matching current
        /// needs. For example, subscribed with trades=true and premium=false, a funding rate that
        /// turns non-zero causes an unsubscribe with the old flags and a resubscribe with
        /// premium=true. When the watchlist is no longer needed, it is only unsubscribed.
        /// </summary>
        private void SubscribeToWatchlist(Symbol? symbol, bool forceResubscribe = false)
        {
            // A watchlist subscription is only made on top of an active market-data subscription.
            if (symbol == null || !_isSubscribed)
                return;

            var shouldUseTradesWatchlist = FundingInfoVisibility(symbol);
            var shouldUsePremiumWatchlist = IsFundingRateNotZero(symbol);
            var shouldBeActive = AreChangePercentAvailable(symbol);

            var needResubscribe = forceResubscribe ||
                                  (_isWatchlistSubscribed && 
                                   (_watchlistWithTrades != shouldUseTradesWatchlist ||
                                    _watchlistWithPremium != shouldUsePremiumWatchlist));

            if (needResubscribe || !shouldBeActive)
            {
                if (_isWatchlistSubscribed)
                {
                    symbol.Owner.UnsubscribeWatchlist([symbol], _watchlistWithTrades, _watchlistWithPremium);
                    _isWatchlistSubscribed = false;
                    _watchlistWithTrades = false;
                    _watchlistWithPremium = false;
                }
            }

            if (shouldBeActive && !_isWatchlistSubscribed)
            {
                symbol.Owner.SubscribeWatchlist([symbol], shouldUseTradesWatchlist, shouldUsePremiumWatchlist);
                _isWatchlistSubscribed = true;
                _watchlistWithTrades = shouldUseTradesWatchlist;
                _watchlistWithPremium = shouldUsePremiumWatchlist;
            }
        }

        /// <summary>
        /// Detaches this view from the symbol's price-level events and from the exchange's
        /// connection list, then cancels the leverage request and the symbol-events work.
        /// </summary>
        private void UnsubscribeSymbolEvents()
        {
            if (Symbol == null)
                return;

            Symbol.PriceLevels.OnLevelAdded -= OnPriceLevelAdded;
            Symbol.PriceLevels.OnLevelsRemoved -= OnPriceLevelsRemoved;
            Symbol.PriceLevels.OnLevelChanged -= OnPriceLevelChanged;

            var exchange = TradingCore.ExchangeStorage[Symbol.Exchange];
            exchange.UserConnections.OnCollectionChanged -= ExchangeOnUserConnectionsUpdated;

            // A non-Braroro exchange also listens to its Braroro counterpart's connections, so
            // both must be detached.
            if (!exchange.IsBraroro)
                TradingCore.ExchangeStorage.GetBraroro(Symbol.Exchange).UserConnections.OnCollectionChanged -= ExchangeOnUserConnectionsUpdated;

            if (_leverageRequestCancellation != null)
            {
                _leverageRequestCancellation.Cancel();
                _leverageRequestCancellation.Dispose();
            }

            if (_symbolEventsCancellation != null)
            {
                // The generation counter is raised under its lock before the token is cancelled
                // and disposed.
                lock (_symbolEventsGenerationLock)
                {
                    _symbolEventsGeneration++;
                }
                _symbolEventsCancellation.Cancel();
                _symbolEventsCancellation.Dispose();
            }
        }

        private void UnsubscribeConnectionEvents()
        {
            // Without an active connection there are no handlers to remove.
            if (ActiveConnection == null)
                return;

            ActiveConnection.Settings.PropertyChanged -= OnConnectionSettingsChanged;
            ActiveConnection.OnStatusChanged -= OnUserConnectionStatusChanged;
        }

        private void OnUserConnectionStatusChanged(object? sender, StatusChangedEventArgs e)
        {
            var symbol = Symbol;
            // Risk tiers are loaded only when the active connection belongs to the symbol's
            // exchange and is connected.
            if (ActiveConnection != null && symbol != null && ActiveConnection.Type == symbol.Exchange && ActiveConnection.Status == ExchangeStatus.Connected)
                _ = ActiveConnection?.GetUserConnection(symbol.Type)?.LoadRiskTiersAsync(symbol).ConfigureAwait(false);

            UpdatePreviewMode();

            UpdateConnectionPreviewMode();

            OwnerWindow?.DealsArea?.UpdateVolumeButtons();
        }

        /// <summary>
        /// Rebuilds the trading preview state from scratch. The first matching condition, checked
        /// in order, sets the flag and its title. An RMS-disabled account gives preview mode with
        /// an empty title. A notification is logged only when the flag actually changes.
        /// </summary>
        private void UpdatePreviewMode()
        {
            var isPreview = IsPreviewMode;

            IsPreviewMode = false;
            PreviewModeTitle = string.Empty;

            if (Symbol == null)
            {
                IsPreviewMode = true;
            }
            else if (ActiveConnection == null)
            {
                IsPreviewMode = true;
                PreviewModeTitle = ProgramCore.Localizer["DOMWarningNoTradingConnection"];
            }
            else if (ActiveConnection?.GetUserConnection(Symbol!.Type)?.Status != ConnectionStatus.Connected)
            {
                IsPreviewMode = true;
                PreviewModeTitle = ProgramCore.Localizer["DOMWarningNotConnected"];
            }
            else if (!ActiveConnection!.Account.CanTrade(Symbol.Type))
            {
                IsPreviewMode = true;
                PreviewModeTitle = ProgramCore.Localizer["DOMWarningTradingNotAllowed"];
            }
            else if (ActiveConnection.Account.IsHedgeModeEnabled(Symbol))
            {
                IsPreviewMode = true;
                PreviewModeTitle = ProgramCore.Localizer["ExchangeHedgeModeEnabledNotification"];
            }
            else if(ActiveConnection.Account.Permissions.HasFlag(TradingPermissionType.DisabledByRMS))
            {
                IsPreviewMode = true;
            }
                
            this.RaisePropertyChanged(nameof(PreviewModeTitle));

            if (isPreview != IsPreviewMode)
            {
                _ = LogIgnoredNotificationAsync(AppNotification.DomPreviewModeChanged,
                    details: $"old={isPreview} new={IsPreviewMode}");
            }
        }

        /// <summary>
        /// Market-data preview is on when the exchange's market data is not connected. For non-Prop
        /// exchanges it is also on when no user connection is connected, and All returns true for
        /// an empty list. With no symbol, the flag stays false.
        /// </summary>
        private void UpdateConnectionPreviewMode()
        {
            var isPreview = IsConnectionPreviewMode;
            ConnectionStatus? marketDataStatus = null;

            IsConnectionPreviewMode = false;

            if (Symbol != null)
            {
                var exchange = TradingCore.ExchangeStorage[Symbol.Exchange];
                marketDataStatus = exchange.MarketDataProvider.Status;
                IsConnectionPreviewMode = marketDataStatus != ConnectionStatus.Connected
                                          || (Symbol.Exchange != ExchangeType.Prop && exchange.UserConnections.All(c => c.Status != ExchangeStatus.Connected))
                ;
            }

            OwnerWindow?.DealsArea?.UpdateControlButtons();

            if (isPreview != IsConnectionPreviewMode)
            {
                _ = LogIgnoredNotificationAsync(AppNotification.DomConnectionPreviewModeChanged,
                    details: $"old={isPreview} new={IsConnectionPreviewMode} marketDataStatus={marketDataStatus}");
            }
        }

        private void OnExchangeCollectionChanged(IExchange exchange)
        {
            // Picks the first connected user connection, falling back to the exchange default.
            // With a saved layout, the symbol is looked up by the layout's hash.
            ActiveConnection = exchange.UserConnections.FirstOrDefault(IsConnected) ?? exchange.DefaultExchangeUserConnection;

            if (_lastSymbolLayout != null)
            {
                var hash = _lastSymbolLayout.GetHashCode();
                Symbol = exchange.SymbolStorage[hash];
            }

            // The connection came before the symbol: the preview modes are read again with both.
            RefreshConnectionState();
        }
        
        /// <summary>
        /// Counts each ignored notification. The entry is removed when its count reaches zero, so
        /// two adds and one remove leave a count of 1. Unknown notifications return without
        /// refreshing the preview state.
        /// </summary>
        private void RemoveIgnoredNotification(AppNotification notification)
        {
            if (!_notificationCounters.ContainsKey(notification)) 
                return;
            
            _notificationCounters[notification] -= 1; 
            if(_notificationCounters[notification] == 0)
                _notificationCounters.Remove(notification);
            
            UpdatePreviewMode();
            UpdateConnectionPreviewMode();
        }

        private void AddIgnoreNotification(AppException appException)
        {
            // TryAdd starts the count at 0 and the next line increments it, so the first
            // occurrence counts as 1. Both preview modes are then refreshed.
            _notificationCounters.TryAdd(appException.Notification, 0);
            _notificationCounters[appException.Notification] += 1;
            
            UpdatePreviewMode();
            UpdateConnectionPreviewMode();
        }
    }
}
