/*
 * Backs a DOM document view: the constructor creates its caches, locks, collections and initial
 * values, hooks the instance to application-wide bus, theme, config, docking, language, exchange,
 * symbol and clock events, and starts a background message loop. Setters that move the view
 * (MiddleY, MiddlePrice, DomScalePrice) send a RefreshQuotesMessage to this same instance through
 * the bus and redraw the owner window's background. Setting Symbol unhooks the old symbol, resets
 * the per-symbol flags, hooks price-level and connection events for the new one, and then
 * refreshes derived views in a fixed order. The static properties are shared by every DOM
 * instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using Dock.Model.Core;
using QRCoder;
using ReactiveUI;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Data;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Quotes;
using TradeApp.Windows.DOM.Indicators;
using TradeApp.Windows.DOM.Messages;
using Braroro.Enums;
using DataGrid = Avalonia.Controls.DataGrid;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener, IPositionListener, IBannedStatusListener, IBatchTickersListener, IFundingInfoListener, IMarkPriceListener, IAuctionInfoListener, IPropBraroroPortfolioListener
{
    public DomViewModel()
    {
        _notificationCounters = new Dictionary<AppNotification, int>();
        // The ring buffer keeps at most 100 order book updates.
        _orderBookUpdates = new RingBuffer<OrderBookUpdate>(100);
        _ownerLock = new Lock();
        _updateLock = new Lock();
        _points = new List<SKPoint>();
        _pointsLock = new Lock();
        _drawLock = new Lock();
        // Guid.Empty is the starting value for the last seen message id.
        _lastMessageId = Guid.Empty;
        _visibleQuotes = new VisibleQuotes();
        _nextVisibleQuotes = new VisibleQuotes();
        _visibleQuotesPool = new VisibleQuotes[3];
        // Both flags start true, so the first pass treats the view as needing a redraw and the
        // symbol as freshly reset.
        _needsRedraw = true;
        _symbolReset = true;
        _highlightedPrices = new HashSet<long>();
        _orders = new List<Order>();
        // long.MaxValue is also the value the Symbol setter gives ConditionHash when the symbol is
        // null, so a new instance starts in the same state as one with no symbol.
        _additionalConditionHash = long.MaxValue;
        _conditionHash = long.MaxValue;
        // These price and alert fields start at -1 rather than 0, so their starting state stays
        // apart from a real zero.
        _currentPrice = -1L;
        _currentPriceAlert = -1L;
        _currentVolumeAlert = -1L;
        _startRangeRulerPrice = -1L;
        _accountBalanceText = string.Empty;
        _positionSizeText = string.Empty;
        _positionPriceText = string.Empty;
        _positionPnlText = string.Empty;
        _fundingText = string.Empty;
        _markPriceText = string.Empty;
        // The paint caches are keyed by the full set of values that make up each paint, so equal
        // requests reuse one SKPaint; ConcurrentDictionary lets render and update threads share
        // them.
        _strokePaintCache = new ConcurrentDictionary<(SKColor, float, float, bool, int), SKPaint>();
        _textPaintCache = new ConcurrentDictionary<(SKColor, float, string, int, SKFontStyleSlant), SKPaint>();
        _fillPaintCache = new ConcurrentDictionary<(SKColor, float, bool), SKPaint>();
        _colorPaintCache = new ConcurrentDictionary<long, SKPaint>();
        _volumeStep = 1;
        _tickerText = string.Empty;
        _tickerChangeText = string.Empty;
        _tickerVolumeText = string.Empty;
        _tickerTradesText = string.Empty;
        _showTicker = true;
        _statusText = string.Empty;
        _visibleBidRows = new List<int>();
        _visibleAskRows = new List<int>();
        // The funding and mark price fields start at -1 instead of zero.
        _lastFundingRate = decimal.MinusOne;
        _nextFundingTime = -1L;
        _lastMarkPrice = decimal.MinusOne;
        _densityThreshold = 50m;
        _bidRanges = new Dictionary<long, BidRange>();
        _askRanges = new Dictionary<long, AskRange>();
        // A separate plain lock object guards the bid and ask range maps and their key lists.
        _rangesLock = new object();
        _bidRangeKeys = new List<long>();
        _askRangeKeys = new List<long>();
        _pnlBrush = ColorsUtility.ZeroValueBrush;
        _pingUpdateInterval = 1000u;
        _isPingVisible = true;
        _marketPingText = string.Empty;
        _orderPingText = string.Empty;
        // The scheduler gets this instance's notification trigger and order book check as
        // callbacks; the Symbol setter locks its SyncRoot when it swaps symbols.
        _largePrintScheduler = new LargePrintNotificationScheduler(TriggerNotificationIfSymbolMatches, CheckHasOrderBookUpdates, null);
        _renderScaling = 1d;
        HotkeyType = HotkeyType.DOM;
        VisualOrders = new Dictionary<int, VisualOrder>();
        SymbolsSelectorViewModel = new SymbolsSelectorViewModel(this, true);
        RenderSettings = new VisualSettings();
        // The Verdana font is loaded from the application's fonts folder and used as the typeface
        // for control buttons and for the 11pt measuring paint below.
        Uri fontUri = new Uri(Path.Combine(FontsUtility.FontsDir, "Verdana", "Verdana-Regular.ttf"));
        ControlButtonTypeFace = FontsUtility.GetTypeface(fontUri);
        ControlElementFontMeasure = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = true,
            TextSize = 11f,
            Typeface = ControlButtonTypeFace
        };
        // UpdateSettings and UpdateTabTitle run here, before any event subscription, so the
        // initial settings and title come from the starting state with no symbol.
        UpdateSettings();
        UpdateTabTitle();
        DealsSettings = new DealsSettings();
        MaxClustersCount = 10000;
        MaxDealsCount = 500;
        TimeFrame = TimeFrame.FiveMinutes;
        ((IBusListener)this).InitListener();
        // From here on, application-wide managers hold delegates to this instance, which keeps it
        // reachable from them until each handler is removed again.
        ProgramCore.BusService.Subscribe(this);
        ProgramCore.LogManager.OnCriticalError += AddIgnoreNotification;
        ProgramCore.LogManager.OnCriticalErrorResolved += RemoveIgnoredNotification;
        ProgramCore.ThemesManager.OnAppThemeChanged += OnChangeTheme;
        ProgramCore.ThemesManager.OnDOMThemeChanged += OnDOMThemeChanged;
        ProgramCore.ConfigManager.DOM.OnPropertyChanged += ConfigurationPropertyChanged;
        ProgramCore.DockingManager.ActiveWindowChanged += OnActiveWindowChanged;
        ProgramCore.Localizer.OnLanguageChanged += Localizer_OnLanguageChanged;
        TradingCore.ExchangeStorage.OnPriceLevelAlerted += OnTabAlertedChanged;
        TradingCore.ExchangeStorage.OnPriceLevelResetAlert += ExchangeStorage_OnPriceLevelResetAlert;
        TradingCore.SymbolsManager.OnListing += NotificationManager_ListingStatusChanged;
        TradingCore.SymbolsManager.OnSymbolsLoaded += NotificationManager_SymbolLoaded;
        TradingCore.SymbolsManager.OnSymbolSizesChanged += Exchange_SymbolSizesChanged;
        // The clock's SecondTick calls UpdateMiddleIfFunding once per second.
        ProgramCore.Clock.SecondTick += UpdateMiddleIfFunding;
        AddLinkSenderIDCommand = ReactiveCommand.Create<string>(UpdateLinkedSender);
        ClustersElements = new AllClusters(this);
        DealElements = new DealsFeed(this);
        // Grid mode, grid price mode and orders sum are copied once from the DOM configuration as
        // this instance's starting values.
        _showGrid = ProgramCore.ConfigManager.DOM.ShowGrid;
        _gridPriceMode = ProgramCore.ConfigManager.DOM.GridPriceMode;
        _ordersSumType = ProgramCore.ConfigManager.DOM.OrdersSum;
        _messagesCancellation = new CancellationTokenSource();
        _renderCancellation = new CancellationTokenSource();
        // The message loop starts on the thread pool at once, with a token that can stop it.
        Task.Run(ProcessMessagesLoop, _messagesCancellation.Token);
        // The tick loop drains the trades until _tickProcessingCts is cancelled.
        _tickProcessingCts = new CancellationTokenSource();
        _tickProcessingStoppedCts = new CancellationTokenSource();
        // ProcessLastData runs last, once the collections, settings and subscriptions above are in
        // place.
        ProcessLastData();
    }

    public event EventHandler<Symbol?> OnSymbolChanged;
    
    /// <summary>
    /// Static, so one trading indicator state is shared by all DOM instances.
    /// </summary>
    public static IndicatorState TradingIndicator
    {
        get
        {
            return _tradingIndicator;
        }
        set
        {
            // Setting the same value again returns early and writes no log entry.
            if (_tradingIndicator == value)
            {
                return;
            }
            IndicatorState oldValue = _tradingIndicator;
            _tradingIndicator = value;
            // Each real change is logged with both the old and the new state.
            LogEvent(AppNotification.DomTradingIndicatorChanged, $"old={oldValue} new={value}");
        }
    }

    /// <summary>
    /// A static flag shared by every DOM; the setter only stores the value.
    /// </summary>
    public static bool ScaleByMouseWheelMode
    {
        get
        {
            return _scaleByMouseWheelMode;
        }
        set
        {
            if (_scaleByMouseWheelMode != value)
            {
                _scaleByMouseWheelMode = value;
            }
        }
    }

    /// <summary>
    /// A static flag shared by every DOM instance.
    /// </summary>
    public static bool AdjustVolumesByMouseWheelMode
    {
        get
        {
            return _adjustVolumesByMouseWheelMode;
        }
        set
        {
            // There is no equality check, so even setting the same value refreshes the middle of
            // every DOM that is rendering.
            _adjustVolumesByMouseWheelMode = value;
            // Only DOMs whose RenderActive is true are updated; the others keep their current
            // middle.
            foreach (DomViewModel d in ProgramCore.DockingManager.GetDOMs() )
            {
                if (d.RenderActive)
                {
                    d.UpdateMiddle();
                }
            }
        }
    }
    
    /// <summary>
    /// Fixed layout constants used for position drawing.
    /// </summary>
    public static int PositionOffset
    {
        get
        {
            return 4;
        }
    }

    public static int PositionHeightInner
    {
        get
        {
            return 28;
        }
    }

    public static int PositionHeight
    {
        get
        {
            return 36;
        }
    }

    /// <summary>
    /// Only this class can set the tab alert flag.
    /// </summary>
    public bool IsTabAlerted
    {
        get
        {
            return _isTabAlerted;
        }
        private set
        {
            _isTabAlerted = value;
        }
    }

    public ReactiveCommand<string, Unit> AddLinkSenderIDCommand
    {
        get
        {
            return _addLinkSenderIDCommand;
        }
        set
        {
            _addLinkSenderIDCommand = value;
        }
    }

    public List<Order> Orders
    {
        get
        {
            return _orders;
        }
        set
        {
            _orders = value;
        }
    }

    public AllClusters ClustersElements
    {
        get
        {
            return _clustersElements;
        }
        set
        {
            _clustersElements = value;
        }
    }

    public DealsFeed DealElements
    {
        get
        {
            return _dealElements;
        }
        set
        {
            _dealElements = value;
        }
    }

    /// <summary>
    /// Vertical middle of the ladder in pixels.
    /// </summary>
    public int MiddleY
    {
        get
        {
            return _middleY;
        }
        set
        {
            if (_middleY == value)
            {
                return;
            }
            _middleY = value;
            // A change asks this instance, through the bus, to refresh quotes and then redraws the
            // owner window's background; setting the same value does neither.
            ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());
            OwnerWindow?.UpdateBackground();
        }
    }

    public Type WindowType
    {
        get
        {
            return typeof(DOMWindow);
        }
    }

    public long AdditionalConditionHash
    {
        get
        {
            return _additionalConditionHash;
        }
        set
        {
            _additionalConditionHash = value;
        }
    }

    /// <summary>
    /// Tracks the control that shows this view model.
    /// </summary>
    public Control OwnerControl
    {
        get
        {
            return _ownerControl;
        }
        set
        {
            bool OwnerChanged;
            // Changing the owner is serialized on _ownerLock, so the counter and the reference
            // change together.
            lock (_ownerLock)
            {
                if (_ownerControl == value)
                {
                    return;
                }
                if (value == null)
                {
                    // Count goes down when the owner is cleared and up when one is set, and is
                    // clamped so it never drops below zero.
                    Count--;
                }
                else
                {
                    Count++;
                }
                if (Count < 0)
                {
                    Count = 0;
                }
                // True only when there was no owner before, that is, when a control is attached to
                // an unowned view model; clearing an owner or swapping one owner for another
                // leaves it false.
                OwnerChanged = _ownerControl == null;
                _ownerControl = value;
            }
            // On first attach the order book is restored through the bus and the clusters are
            // asked to update. This runs outside the lock, so those calls don't run while
            // _ownerLock is held.
            if (OwnerChanged)
            {
                ProgramCore.BusService.SendMessage(this, this, new RestoreOrderBookMessage());
                ClustersElements?.RequestUpdate();
            }
        }
    }

    /// <summary>
    /// Null when there is no owner or the owner is not a DOMWindow, so callers use ?. on it.
    /// </summary>
    public DOMWindow OwnerWindow
    {
        get
        {
            return OwnerControl as DOMWindow;
        }
    }

    /// <summary>
    /// Product of the DOM scale and the symbol's tick size in long-price units. A product of zero
    /// (for example, before a symbol has set SymbolScalePrice) becomes 1, so MiddlePrice never
    /// divides by zero.
    /// </summary>
    public long RenderScalePrice
    {
        get
        {
            long Buffer = (long)DomScalePrice * (long)SymbolScalePrice;
            if (Buffer == 0)
            {
                return 1;
            }
            return Buffer;
        }
    }

    public int DomScalePrice
    {
        get
        {
            return _domScalePrice;
        }
        // A new DOM scale re-applies the settings, resets the clusters area position, and then
        // recalculates the scale, in that order.
        set
        {
            if (_domScalePrice == value)
            {
                return;
            }
            _domScalePrice = value;
            UpdateSettings();
            OwnerWindow?.ClustersArea?.ResetPosition();
            RecalculateScale();
        }
    }

    /// <summary>
    /// Set by the Symbol setter from the symbol's tick size converted to a long price.
    /// </summary>
    public int SymbolScalePrice
    {
        get
        {
            return _symbolScalePrice;
        }
        private set
        {
            _symbolScalePrice = value;
        }
    }

    public long MiddlePrice
    {
        get
        {
            if (Symbol == null || Symbol.TickSize == 0m)
            {
                return 0L;
            }
            // Integer division snaps the stored middle down to a multiple of the render scale. For
            // example, with DomScalePrice 5 and SymbolScalePrice 10 the scale is 50, and a stored
            // 12345 reads as 12345 / 50 * 50 = 12300.
            return _middlePrice / RenderScalePrice * RenderScalePrice;
        }
        set
        {
            // Values below 1 are clamped to 1, and refresh work happens only if the stored value
            // was not already 1.
            if (value < 1)
            {
                if (_middlePrice != 1)
                {
                    _middlePrice = 1L;
                    ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());
                    UpdateSettings();
                    OwnerWindow?.UpdateBackground();
                }
                return;
            }
            if (_middlePrice == value)
            {
                return;
            }
            // A change sends a quote refresh through the bus, re-applies the settings and redraws
            // the owner window's background.
            _middlePrice = value;
            ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());
            UpdateSettings();
            OwnerWindow?.UpdateBackground();
        }
    }

    public VisualSettings RenderSettings
    {
        get
        {
            return _renderSettings;
        }
        private set
        {
            _renderSettings = value;
        }
    }

    /// <summary>
    /// The height is kept at 1 or more, and the half height and the mobile notification icon size
    /// are derived from it.
    /// </summary>
    public int QuoteElementHeight
    {
        get
        {
            return _quoteElementHeight;
        }
        set
        {
            if (_quoteElementHeight == value)
            {
                return;
            }
            if (value < 1)
            {
                value = 1;
            }
            _quoteElementHeight = value;
            // Example: a height of 15 gives a half height of 7 (integer division) and an icon size
            // of 13; a height of 1 gives 0 and 1, because the icon size is held at 1 or more.
            QuoteElementHalfHeight = value / 2;
            MobileNotificationIconSize = Math.Max(1, value - 2);
        }
    }

    public int QuoteElementHalfHeight
    {
        get
        {
            return _quoteElementHalfHeight;
        }
        private set
        {
            _quoteElementHalfHeight = value;
        }
    }

    public int QuoteTextHiddenElementHeight
    {
        get
        {
            return 8;
        }
    }

    public int QuoteTextHiddenElementHalfHeight
    {
        get
        {
            return 4;
        }
    }

    public int ClusterElementWidth
    {
        get
        {
            // In ByBidAsk mode the getter raises a width below 20 to 20 through the setter, so
            // reading the property can change it.
            if (UserSettings.Mode == ClustersType.ByBidAsk && _clusterElementWidth < 20)
            {
                ClusterElementWidth = 20;
            }
            return _clusterElementWidth;
        }
        set
        {
            // Widths are clamped to the range 10 to 500 inclusive.
            if (value < 10)
            {
                value = 10;
            }
            if (value > 500)
            {
                value = 500;
            }
            _clusterElementWidth = value;
        }
    }

    public int MinClusterElementWidth
    {
        get
        {
            return _minClusterElementWidth;
        }
        set
        {
            _minClusterElementWidth = value;
        }
    }

    public int MaxClusterElementWidth
    {
        get
        {
            return _maxClusterElementWidth;
        }
        set
        {
            _maxClusterElementWidth = value;
        }
    }

    public SKPaint ControlElementFontMeasure
    {
        get
        {
            return _controlElementFontMeasure;
        }
        set
        {
            _controlElementFontMeasure = value;
        }
    }

    public SKPaint QuotePriceFontMeasure
    {
        get
        {
            return _quotePriceFontMeasure;
        }
        set
        {
            _quotePriceFontMeasure = value;
        }
    }

    public SKPaint QuoteBoldPriceFontMeasure
    {
        get
        {
            return _quoteBoldPriceFontMeasure;
        }
        set
        {
            _quoteBoldPriceFontMeasure = value;
        }
    }

    public SKFont QuotePriceFontMeasureFont
    {
        get
        {
            return _quotePriceFontMeasureFont;
        }
        set
        {
            _quotePriceFontMeasureFont = value;
        }
    }

    public SKPaint QuoteVolumeFontMeasure
    {
        get
        {
            return _quoteVolumeFontMeasure;
        }
        set
        {
            _quoteVolumeFontMeasure = value;
        }
    }

    public Channel<BusMessage> Messages
    {
        get
        {
            return _messages;
        }
        set
        {
            _messages = value;
        }
    }

    public Channel<Ticker> TickerMessages
    {
        get
        {
            return _tickerMessages;
        }
        set
        {
            _tickerMessages = value;
        }
    }

    public Channel<Tick> TickMessages
    {
        get
        {
            return _tickMessages;
        }
        set
        {
            _tickMessages = value;
        }
    }

    public long ConditionHash
    {
        get
        {
            return _conditionHash;
        }
        set
        {
            _conditionHash = value;
        }
    }

    /// <summary>
    /// Assigning a symbol drives the full per-symbol reset and resubscription.
    /// </summary>
    public Symbol? Symbol
    {
        get
        {
            return _symbol;
        }
        set
        {
            // An equal symbol returns early, but a null assigned over a null does not, so clearing
            // an empty DOM still runs the reset below.
            if (_symbol != null && _symbol.Equals(value))
            {
                return;
            }
            if (_symbol != null)
            {
                _previousSymbol = _symbol;
            }
            // Events of the old symbol are unhooked and the tab alert is cleared before the field
            // changes, so handlers never run against a half-switched symbol.
            UnsubscribeSymbolEvents();
            ClearDockTabAlertNotification();
            // The scheduler is cancelled and the symbol swapped under its SyncRoot, so the swap
            // cannot interleave with other code that locks the same object.
            lock (_largePrintScheduler.SyncRoot)
            {
                _largePrintScheduler.Cancel();
                _symbol = value;
            }
            _lastPrice = null;
            // The condition hash follows the symbol and falls back to long.MaxValue, the same
            // value the constructor uses.
            ConditionHash = _symbol?.GetHashCode() ?? long.MaxValue;
            LastMarketPing = 0u;
            HasOrderPingData = false;
            _symbolReset = true;
            // Clearing these flags makes the first order book and ticker that arrive afterwards
            // count as initial data for the new symbol.
            _hasInitialOrderBook = false;
            _hasInitialTicker = false;
            // The new symbol's first trade recalculates its auto volumes again.
            _firstTickProcessed = false;
            _autoPopulateRecalculated = false;
            if (_symbol != null)
            {
                IExchange exchange = TradingCore.ExchangeStorage[_symbol.Exchange];
                // The tick size converted to a long price is stored as an int and becomes the
                // symbol part of RenderScalePrice.
                SymbolScalePrice = (int)_symbol.GetLongPrice(_symbol.TickSize);
                // Fresh cancellation sources are created for the new symbol's work.
                _symbolCancellation = new CancellationTokenSource();
                _symbolDataCancellation = new CancellationTokenSource();
                _symbol.PriceLevels.OnLevelAdded += OnPriceLevelAdded;
                _symbol.PriceLevels.OnLevelsRemoved += OnPriceLevelsRemoved;
                _symbol.PriceLevels.OnLevelChanged += OnPriceLevelChanged;
                // With no active connection, the exchange's default user connection is used.
                if (ActiveConnection == null)
                {
                    ActiveConnection = exchange.DefaultExchangeUserConnection;
                }
                // Risk tiers are loaded only when the connection belongs to this symbol's exchange
                // and is connected; the task is started and not awaited, so the setter does not
                // wait for it.
                if (ActiveConnection != null && ActiveConnection.Type == _symbol.Exchange && ActiveConnection.Status == ExchangeStatus.Connected)
                {
                    ActiveConnection?.GetUserConnection(_symbol.Type)?.LoadRiskTiersAsync(_symbol).ConfigureAwait(continueOnCapturedContext: false);
                }
                exchange.UserConnections.OnCollectionChanged += ExchangeOnUserConnectionsUpdated;
                // For an exchange that is not itself Braroro, connection changes on the matching
                // Braroro exchange are also followed.
                if (!exchange.IsBraroro)
                {
                    TradingCore.ExchangeStorage.GetBraroro(_symbol.Exchange).UserConnections.OnCollectionChanged += ExchangeOnUserConnectionsUpdated;
                }
                // Captured here and used further down, so quotes are refreshed only if market data
                // was connected when the symbol was set; a feed already connected also lets the
                // message loop subscribe, as its Connected status message would.
                _isConnected = _oldConnectionStatus = exchange.MarketDataProvider.Status == ConnectionStatus.Connected;
                // Pre-trading mode follows the symbol's trade status, and with no symbol it is
                // off.
                IsPreTradingMode = _symbol.Status == TradeStatus.PreTrading;
            }
            else
            {
                IsPreTradingMode = false;
            }
            // The derived views are refreshed in this order: buying power, the cluster deals
            // levels, clearing clusters and the deal feed, the tab title, and then the scale.
            RefreshPropBuyingPower();
            OwnerWindow?.ClusterDealsArea?.RefreshLevels();
            ClustersElements?.Clear();
            ResetDealFeed();
            UpdateTabTitle();
            RecalculateScale();
            if (_oldConnectionStatus)
            {
                ProgramCore.BusService.SendMessage(this, this, new RefreshQuotesMessage());
            }
            // Observers are notified only after the condition is updated, so handlers of the
            // Symbol property change and OnSymbolChanged see the new state.
            UpdateCondition();
            this.RaisePropertyChanged("Symbol");
            OnSymbolChanged?.Invoke(this, Symbol);
            DOMWindow ownerWindow = OwnerWindow;
            if (ownerWindow != null)
            {
                // Clearing the owner window's Options and waking its compositor happens last,
                // after all state for the new symbol is set.
                ownerWindow.Options = null;
                ownerWindow.WakeCompositor();
            }
        }
    }

    public SymbolFilterType SymbolFilterType
    {
        get
        {
            return _symbolFilterType;
        }
        set
        {
            _symbolFilterType = value;
        }
    }

    /// <summary>
    /// Always true: this view model always uses a connection.
    /// </summary>
    public bool UseConnection
    {
        get
        {
            return true;
        }
    }

    public long CurrentPrice
    {
        get
        {
            return _currentPrice;
        }
        set
        {
            _currentPrice = value;
        }
    }

    public long CurrentPriceAlert
    {
        get
        {
            return _currentPriceAlert;
        }
        private set
        {
            _currentPriceAlert = value;
        }
    }

    public long CurrentVolumeAlert
    {
        get
        {
            return _currentVolumeAlert;
        }
        private set
        {
            _currentVolumeAlert = value;
        }
    }

    public long StartRangegRulerPrice
    {
        get
        {
            return _startRangeRulerPrice;
        }
        set
        {
            _startRangeRulerPrice = value;
        }
    }

    /// <summary>
    /// Looked up from the active connection's account on every read, and null when there is no
    /// symbol, no connection, no account or no position.
    /// </summary>
    public Position? Position
    {
        get
        {
            if (Symbol == null)
            {
                return null;
            }
            return ActiveConnection?.Account?.GetPosition(Symbol);
        }
    }

    /// <summary>
    /// Evaluates Position, so each read does the account lookup again.
    /// </summary>
    public bool HasPosition
    {
        get
        {
            return Position != null;
        }
    }
}
