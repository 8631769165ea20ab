/*
 * A trade tape document that shows the trades of one selected symbol, with symbol linking to other
 * windows, paused scrolling and tab alert states. The constructor clones the global column layout,
 * joins the message bus, attaches config, alert, theme and symbol-catalog handlers, and starts the
 * two channel loops; Dispose undoes these. While paused, the scroll offset counts rows above the
 * live bottom and grows as visible trades arrive, so the viewed rows stay put; returning to zero
 * or calling ScrollToLive resumes live-follow. Redraws go through UpdateBackground, which lets
 * only one UI invalidation be queued at a time.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TradeApp.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Configuration;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Windows.TradeTape;
using TradeApp.Windows.TradeTape.Elements;
using TradeApp.Windows.TradeTape.Enums;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal sealed partial class TradeTapeViewModel: RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IBusListener, IDockTabProvider, ILinkListener, ISymbolsSelector, ITickListener
    {
        /// <summary>
        /// Shared by all instances; UpdateGlobalColumnsConfig queues the global settings save on
        /// it.
        /// </summary>
        internal readonly static DeferredExecutor Executor = new DeferredExecutor(2000);

        private TradeTapeTab _tab = null;

        private bool _isBraroroConnection = false;

        /// <summary>
        /// PushedSlots value already taken into account by CompensateScrollForNewTrades while
        /// paused.
        /// </summary>
        private long _lastPushedSlots = 0;

        private bool _isDisposed = false;

        private int _scrollOffset = 0; // Rows above bottom; 0 == live-follow.

        private long _pausedTotalPushed = 0; // TotalPushed snapshot at pause-enter.

        /// <summary>
        /// Written only through the Symbol setter and the field itself; the setter keeps the
        /// subscription and the feed in step with this value.
        /// </summary>
        private Symbol _symbol = null;

        /// <summary>
        /// True while a trades subscription is held for _symbol; it guards SubscribeTrades and
        /// UnsubscribeTrades against doing the same thing twice.
        /// </summary>
        private bool _isSubscribed = false;

        private string _tabBaseAssetTitle;

        private string _tabQuoteAssetTitle;

        private string _symbolTypeTitle;

        /// <summary>
        /// Holds the saved symbol until it can be resolved; UpdateSymbol clears it once the user
        /// picks a symbol.
        /// </summary>
        private SymbolLayout _symbolLayout = null;

        private bool _symbolsSelectorIsOpen = false;

        /// <summary>
        /// Shared by both drain loops and cancelled by Dispose; each loop disposes it and sets it
        /// to null in its finally block.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private SvgImage _exchangeIcon = null;

        private SolidColorBrush _alertsTabBackground = null;

        private int _invalidatePending = 0; // 0 = no invalidate in flight, 1 = one in flight.

        private bool _isTabAlerted = false;

        private readonly TradeTapeFeed _feed = new TradeTapeFeed();

        private TradeTapeUserConfig _userSettings = new TradeTapeUserConfig();

        private Channel<BusMessage> _messages = null;

        private Channel<Ticker> _tickerMessages = null;

        private Channel<Tick> _tickMessages = null;

        private long _additionalConditionHash = long.MaxValue;

        private long _conditionHash = long.MaxValue;

        private string _linkedSenderID = string.Empty;

        private SymbolFilterType _symbolFilterType = SymbolFilterType.All;

        private SymbolsSelectorViewModel _symbolsSelectorViewModel = null;

        private ReactiveCommand<string, Unit> _addLinkSenderIDCommand = null;

        private bool _isHotkeysBlocked = false;

        private bool _isVolumeEditing = false;

        private string _tabTitle = string.Empty;

        private Control _ownerControl = null;

        private TradeTapeScrollMode _scrollMode = TradeTapeScrollMode.LiveFollow;

        private TradeTapeColumnLayout _columns = null;

        public TradeTapeViewModel()
        {
            // The titles start empty so UpdateTabTitle below falls back to the caption or a saved
            // old title.
            _tabBaseAssetTitle = _tabQuoteAssetTitle = _symbolTypeTitle = string.Empty;
            HotkeyType = Core.Enums.HotKeys.HotkeyType.DOM;
            SymbolsSelectorViewModel = new SymbolsSelectorViewModel(this);
            UpdateTabTitle();
            // A clone of the global layout, so per-window column changes stay local until
            // UpdateGlobalColumnsConfig writes them back.
            Columns = ProgramCore.ConfigManager.TradeTape.Columns.Clone();
            Columns.OnLayoutChanged += OnColumnsLayoutChanged;

            AddLinkSenderIDCommand = ReactiveCommand.Create<string>(AddLinkSenderID);

            ((IBusListener)this).InitListener();
            ProgramCore.BusService.Subscribe(this);

            ProgramCore.ConfigManager.TradeTape.OnPropertyChanged += OnTradeTapeConfigChanged;

            TradingCore.ExchangeStorage.OnPriceLevelAlerted += OnPriceLevelAlerted;
            TradingCore.ExchangeStorage.OnPriceLevelResetAlert += OnPriceLevelResetAlert;
            ProgramCore.ThemesManager.OnAppThemeChanged += OnAppThemeChanged;
            TradingCore.SymbolsManager.OnSymbolsLoaded += OnSymbolsLoaded;
            TradingCore.SymbolsManager.OnSymbolSizesChanged += OnSymbolSizesChanged;

            // Both drain loops are started from a thread-pool thread; they exit when the token
            // source is cancelled.
            _ = Task.Run(() => { ProcessMessages(); ProcessTicks(); }, _cancellationTokenSource.Token);
        }

        public void CompensateScrollForNewTrades()
        {
            // Compensation applies only while paused; in live-follow the view is always pinned to
            // the newest rows.
            bool shouldSkip = ScrollMode != TradeTapeScrollMode.Paused;
            if (shouldSkip)
                return;

            long currentWrite = Feed.PushedSlots;

            if (currentWrite == _lastPushedSlots)
                return;

            Symbol symbol = Symbol;

            if (symbol == null)
            {
                // With no symbol the counter still moves forward, so pushes made now are not
                // counted later.
                _lastPushedSlots = currentWrite;
                return;
            }

            // Example: with _lastPushedSlots 100, PushedSlots 104 and three of those four rows
            // passing the user's filters, the offset grows by 3 and the same rows stay on screen.
            int visibleSinceLast =
                Feed.CountVisibleSince(_lastPushedSlots, UserSettings, symbol);

            _lastPushedSlots = currentWrite;

            if (visibleSinceLast > 0)
                _scrollOffset += visibleSinceLast;
        }

        public void ClampScrollOffset(int maxVisibleOffset)
        {
            bool isPaused = ScrollMode == TradeTapeScrollMode.Paused;
            // Only a paused offset is clamped, for example after a resize leaves fewer rows; a
            // negative maximum clamps to 0.
            bool isOutOfRange = isPaused && _scrollOffset > maxVisibleOffset;

            if (isOutOfRange)
                _scrollOffset = Math.Max(0, maxVisibleOffset);
        }

        public void ScrollBy(int rowDelta, int maxVisibleOffset)
        {
            // Positive deltas move up into history and negative ones move back toward the live
            // bottom.
            if (rowDelta == 0)
                return;

            // Without a scrollable range there is nothing to move, so the mode is not changed.
            if (maxVisibleOffset <= 0)
                return;

            bool isLiveFollow = ScrollMode == TradeTapeScrollMode.LiveFollow;

            if (isLiveFollow)
            {
                bool isScrollingUp = rowDelta > 0;

                // In live-follow, scrolling down is already at the bottom and does nothing.
                if (!isScrollingUp)
                    return;

                ScrollMode = TradeTapeScrollMode.Paused;
                // The pause snapshots feed counters so NewTradesSincePause and compensation count
                // from this moment.
                _pausedTotalPushed = Feed.TotalPushed;
                _lastPushedSlots = Feed.PushedSlots;
                _scrollOffset = 0;
            }

            // Example: offset 3, delta -5 and maximum 50 clamps to 0, which switches back to
            // live-follow; delta +60 stops at 50.
            _scrollOffset = Math.Clamp(_scrollOffset + rowDelta, 0, maxVisibleOffset);

            if (_scrollOffset == 0)
                ScrollToLive();
            else
                UpdateBackground();
        }

        public void ScrollToLive()
        {
            ScrollMode = TradeTapeScrollMode.LiveFollow;
            _scrollOffset = 0;
            _pausedTotalPushed = 0;
            _lastPushedSlots = 0;
            UpdateBackground();
        }

        /// <summary>
        /// Same as ScrollToLive but with no redraw; it is used when the feed is cleared and a
        /// redraw follows anyway.
        /// </summary>
        private void ResetScrollState()
        {
            ScrollMode = TradeTapeScrollMode.LiveFollow;
            _scrollOffset = 0;
            _pausedTotalPushed = 0;
            _lastPushedSlots = 0;
        }

        public void UpdateBackground()
        {
            // Only the caller that moves the flag from 0 to 1 posts; calls made while a post is
            // queued return at once.
            if (Interlocked.CompareExchange(ref _invalidatePending, 1, 0) != 0)
                return;

            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before invalidating, so a tick that arrives during the
                // redraw can queue another one.
                Interlocked.Exchange(ref _invalidatePending, 0);
                OwnerWindow?.InvalidateTape();
            }, DispatcherPriority.Render);
        }

        public void UpdateTabTitle()
        {
            Symbol symbol = Symbol;

            ExchangeType? exchangeType = symbol?.Exchange;
            ExchangeIcon = exchangeType.HasValue ? TradingCore.ExchangeStorage[exchangeType.Value].Icon : null;
            // The badge shows only for a Braroro exchange and only while the exchange icon option
            // is on.
            IsBraroroConnection = exchangeType.HasValue && TradingCore.ExchangeStorage[exchangeType.Value].IsBraroro && ShowExchangeIconInTab;

            if (symbol != null)
            {
                TabTitle = symbol.Title;

                bool isPerpetual = symbol.ContractType == ContractType.Perpetual;
                // Example: a perpetual spot symbol with base ABC and quote XYZ shows "ABC/" and
                // "XYZ"; a non-perpetual one shows its full title and an empty quote part.
                TabBaseAssetTitle = isPerpetual ? symbol.BaseAsset + (symbol.Type == SymbolType.Spot ? "/" : string.Empty) : symbol.Title;
                TabQuoteAssetTitle = isPerpetual ? symbol.QuoteAsset : string.Empty;
                SymbolTypeTitle = symbol.Type.GetLabel();
            }
            else
            {
                bool hasInitialTitle = !string.IsNullOrWhiteSpace(TabBaseAssetTitle);

                // A title already in place, such as one restored by LoadFromDB, is kept while the
                // symbol is unresolved.
                if (hasInitialTitle)
                    return;

                // Otherwise the old title stored under the layout hash is used, or the localized
                // caption when there is none.
                if (_symbolLayout == null || !ProgramCore.OldSymbolTitles.ContainsKey(_symbolLayout.GetHashCode()))
                    TabTitle = TabBaseAssetTitle = ProgramCore.Localizer["TradeTapeCaption"];
                else
                    TabTitle = TabBaseAssetTitle = ProgramCore.OldSymbolTitles[_symbolLayout.GetHashCode()];
            }
        }

        public bool IsSenderReceiving(IBusSender sender)
        {
            // Ticker processor messages are received only when the DOM setting for price changes
            // in tabs is on; every other sender is received.
            return sender is not TickersProcessor || ProgramCore.ConfigManager.DOM.ShowPriceChangesInTab;
        }

        public void SelectSymbol(SelectedSymbolArgs e)
        {
            ProgramCore.ContextMenuManager.CloseContextMenu(SymbolsSelectorMenuName);

            // Choosing a symbol by hand drops any link, so linked messages no longer override it.
            LinkedSenderID = string.Empty;

            UpdateSymbol(e);
        }

        public ContextMenuRoot GetLinkMenuItem(string classType = "")
        {
            // Menu order: no linking, active window, one submenu per sender type, then single-item
            // senders at the end; the current choice gets a check mark.
            ContextMenuRoot linkMenuItem = new ContextMenuRoot
            {
                Tag = "LinkToWindow",
                RootText = { Text = ProgramCore.Localizer["LinkToWindow"] },
                Classes = { classType },
            };

            ContextMenuItem noLinkItem = new ContextMenuItem
            {
                ItemText = { Text = ProgramCore.Localizer["NoLinking"] },
                Classes = { classType },
                IconPath =
                {
                    Data = string.IsNullOrWhiteSpace(LinkedSenderID)
                        ? (Geometry)PathsProvider.GetPath("check")
                        : null
                },
                Command = AddLinkSenderIDCommand,
                CommandParameter = string.Empty
            };

            linkMenuItem.Controls.Add(noLinkItem);

            ContextMenuItem activeWindowItem = new ContextMenuItem
            {
                ItemText = { Text = ProgramCore.Localizer["LinkToActiveWindow"] },
                Classes = { classType },
                IconPath =
                {
                    Data = string.Equals(LinkedSenderID, LinkUtility.ActiveWindowID, StringComparison.Ordinal)
                        ? (Geometry)PathsProvider.GetPath("check")
                        : null
                },
                Command = AddLinkSenderIDCommand,
                CommandParameter = LinkUtility.ActiveWindowID
            };

            linkMenuItem.Controls.Add(activeWindowItem);

            List<ILinkSender> allLinkSenders = ProgramCore.DockingManager.GetLinkSenders();

            if (allLinkSenders.Count != 0)
            {
                Dictionary<Type, List<Control>> dict = new Dictionary<Type, List<Control>>();

                List<Control> singleItems = new List<Control>();

                foreach (ILinkSender linkSender in allLinkSenders)
                {
                    Control item;

                    // DOM senders get a richer item showing asset titles, symbol type and
                    // connection color; other senders show their name.
                    if (linkSender is DomViewModel e)
                    {
                        item = new DOMLinkerContextMenuItem
                        {
                            TabBaseAssetTitle = { Text = e.TabBaseAssetTitle },
                            TabQuoteAssetTitle = { Text = e.TabQuoteAssetTitle },
                            SymbolTypeTitle = { Text = e.Symbol?.Type.GetLabel() },
                            ConnectionColor = { Background = e.ConnectionColor },
                            Classes = { classType },
                            IconPath =
                            {
                                Data = string.Equals(linkSender.SenderID, LinkedSenderID, StringComparison.Ordinal)
                                    ? (Geometry)PathsProvider.GetPath("check")
                                    : null
                            },
                            Command = AddLinkSenderIDCommand,
                            CommandParameter = linkSender.SenderID,
                            Tag = linkSender
                        };
                    }
                    else
                    {
                        item = new ContextMenuItem
                        {
                            ItemText = { Text = linkSender.SenderName },
                            Classes = { classType },
                            IconPath =
                            {
                                Data = string.Equals(linkSender.SenderID, LinkedSenderID, StringComparison.Ordinal)
                                    ? (Geometry)PathsProvider.GetPath("check")
                                    : null
                            },
                            Command = AddLinkSenderIDCommand,
                            CommandParameter = linkSender.SenderID,
                            Tag = linkSender
                        };
                    }

                    // These handlers drive the hover highlighting and are removed in
                    // OnLinkItemDetached when the item leaves the visual tree.
                    item.PointerEntered += OnLinkItemPointerEntered;
                    item.PointerExited += OnLinkItemPointerExited;
                    item.DetachedFromVisualTree += OnLinkItemDetached;

                    if (linkSender.IsSingleItem)
                        singleItems.Add(item);
                    else
                    {
                        // Grouping uses the runtime type, and the submenu title is the localized
                        // type name.
                        Type type = linkSender.GetType();

                        if (!dict.TryGetValue(type, out var items))
                        {
                            items = new List<Control>();
                            dict.Add(type, items);
                        }

                        items.Add(item);
                    }
                }

                foreach (KeyValuePair<Type, List<Control>> keyValuePair in dict)
                {
                    ContextMenuRoot contextMenuRoot = new ContextMenuRoot
                    {
                        RootText = { Text = ProgramCore.Localizer[keyValuePair.Key.Name] },
                        Classes = { classType }
                    };

                    contextMenuRoot.Controls.AddRange(keyValuePair.Value);

                    linkMenuItem.Controls.Add(contextMenuRoot);
                }

                foreach (Control item in singleItems)
                    linkMenuItem.Controls.Add(item);

            }

            return linkMenuItem;
        }

        public override void UpdateLink(Dictionary<string, string> links)
        {
            // When the dictionary has an entry for the current ID, the ID is replaced with the
            // mapped value; otherwise it stays as it is.
            if (links.TryGetValue(LinkedSenderID, out string value))
                LinkedSenderID = value;
        }

        public override void CopyFrom(WindowDocument source)
        {
            // Sources of any other document type are ignored.
            if (source is not TradeTapeViewModel tradeTapeViewModel)
                return;

            CopyFrom(tradeTapeViewModel);
            // The link ID is copied here rather than in the typed CopyFrom, so only this overload
            // carries the link over.
            LinkedSenderID = tradeTapeViewModel.LinkedSenderID;
        }

        private void AddLinkSenderID(string senderID)
        {
            LinkedSenderID = senderID;

            // No follow-up is needed for unlinking or for the active-window mode.
            if (string.IsNullOrWhiteSpace(senderID) || string.Equals(senderID, LinkUtility.ActiveWindowID, StringComparison.Ordinal))
                return;

            // Linking to a specific sender asks it to send its link message, which then reaches
            // this window through the message loop.
            ProgramCore.DockingManager.GetLinkSenders()
                .Find(item => string.Equals(item.SenderID, senderID, StringComparison.Ordinal))
                ?.SendLinkMessage(false, false);
        }
    }
}
