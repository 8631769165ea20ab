/*
 * Drives one docked chart document. It holds the selected symbol, timeframe and trading
 * connection, and feeds an embedded Chromium browser through a ChartBrowserBus that draws the
 * chart page. Setting Symbol is the main entry point: its setter rewires drawing, price-level and
 * connection-list events, then UpdateSymbol moves the trade subscription and calls UpdateView,
 * which decides whether the page is cleared or redrawn. Two background loops started by the
 * constructor drain the bus and tick channels. MessageTypeCheck reacts to link, status, theme,
 * banned and ticker messages, while ReadTickers folds ticks into the current bar and pushes it to
 * the page at a throttled rate. Layout state travels as ChartSaveSettings, stored property by
 * property through reflection and applied through RestoredSettings, which may put off resolving
 * the symbol until market data connects.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Dock.Model.Core;
using TradeApp.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using static TradeApp.TradingSystem.TradingCore;
using TradingCore = TradeApp.TradingSystem.TradingCore;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;
using Xilium.CefGlue;
using Xilium.CefGlue.Avalonia;
using Xilium.CefGlue.Common.Events;
using Xilium.CefGlue.Common.Handlers;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed class ChartViewModel : WindowDocument, IWindowViewModel, IDisposable, ISymbolsSelector, IHasConnection, IBusSender,
    IBusListener, ILinkListener, IDockTabProvider, ITickListener, IBannedStatusListener, ITradeListener, IBatchTickersListener,
    IChartViewModel
{
    #region Static

    /// <summary>
    /// Static, so all charts share one main-panel visibility: setting MainPanelVisibility on any
    /// instance changes what every other instance reports, though only the instance being set calls
    /// UpdateView.
    /// </summary>
    private static bool _mainPanelVisibility = true;
    /// <summary>
    /// Prop mode needs an initialised product context; before that it reads false, so IsCryptoMode
    /// reads true.
    /// </summary>
    internal static bool IsPropMode => ProductContext.IsInitialized && ProductContext.Current.IsProp;
    internal static bool IsCryptoMode => !IsPropMode;

    #endregion

    #region Events

    /// <summary>
    /// Raised at the very end of the Symbol setter, after subscriptions, timeframe, view and tab
    /// title have been updated; the symbol passed is null when the chart is cleared.
    /// </summary>
    public event Action<object, Symbol> OnSymbolChanged;

    #endregion

    #region Fields

    /// <summary>
    /// Task.Run runs LaunchMessages synchronously, and both loops it starts are async void, so this
    /// task completes once each loop has reached its first pending await, not when the loops
    /// finish.
    /// </summary>
    private readonly Task _task;

    /// <summary>
    /// Bridge to the chart page: bars, trades, drawings, signal levels and theme updates all go
    /// through it, and its LoadedData flag gates drawing and screenshot calls.
    /// </summary>
    private readonly ChartBrowserBus _browserBus;

    private readonly string _active = string.Empty;

    private bool _dev;

    /// <summary>
    /// Bar currently being built from ticks. It is set to null whenever symbol, timeframe or socket
    /// state changes so ReadTickers reloads it from history; UpdateView swaps it with Interlocked
    /// because ReadTickers works on it from another thread.
    /// </summary>
    private Kline _kline;

    /// <summary>
    /// Time in milliseconds, from DateTimeUtility, of the last bar sent to the page; ReadTickers
    /// sends another bar only when more than 25 ms have passed since this value.
    /// </summary>
    private long _last;

    /// <summary>
    /// Symbol of the last tick folded into _kline; a tick for a different symbol makes ReadTickers
    /// discard the bar and start over.
    /// </summary>
    private Symbol _connectionSymbol;

    /// <summary>
    /// Stops ReadMessages; that loop disposes it and sets it to null when it ends through
    /// cancellation.
    /// </summary>
    private CancellationTokenSource _toMessagesCancellationTokenSource;

    /// <summary>
    /// Stops ReadTickers; that loop disposes it and sets it to null in its finally block, however
    /// the loop ends.
    /// </summary>
    private CancellationTokenSource _toTicksCancellationTokenSource;

    private IExchangeUserConnection _activeConnection = null;

    private SolidColorBrush _connectionColor;

    private string _tabTitle;

    private string _tabBaseAssetTitle = string.Empty;

    private string _tabQuoteAssetTitle = string.Empty;

    private string _symbolTypeTitle = string.Empty;

    private Symbol _symbol;

    private bool _disposed;

    /// <summary>
    /// Symbol whose trade subscription and socket-status handler are currently held, or null while
    /// disconnected. UpdateSymbol compares it with _symbol to move the subscription, and
    /// UpdatePercentSubscription treats it as the previously subscribed watchlist symbol.
    /// </summary>
    private Symbol _bufferSymbol;

    private bool _isConnected;

    private SolidColorBrush _backgroundBrush;

    private ChartTab _tab;

    /// <summary>
    /// True while the symbol has an alert that has not been acknowledged, so SetupTab can replay
    /// the alerted state onto a tab attached later.
    /// </summary>
    private bool _alternateActiveConnection;

    private AvaloniaCefBrowser _chartBrowser;

    private readonly Lock _screenshotLock = new();

    /// <summary>
    /// Last saved or snapshotted layout state, kept so a chart without a live page or without its
    /// symbol can still save, and later restore, its layout.
    /// </summary>
    private ChartSaveSettings _restoredSettings;

    private KlineIntervalType _timeFrame = KlineIntervalType.OneMinute;

    private bool _showTrades;

    /// <summary>
    /// True while the page is drawing UsedSymbol; UpdateView uses it to tell a page that must be
    /// cleared by reload from one that only needs a view update.
    /// </summary>
    private bool _isDrawNow;

    /// <summary>
    /// True while this chart holds a watchlist subscription for tab price changes;
    /// ShowPriceChangesInTab also requires it, so the percentage appears only after a subscription
    /// has been made.
    /// </summary>
    private bool _subscribeOnTabs;

    private decimal? _changePercent;

    private SolidColorBrush _changePercentBrush = ColorsUtility.ZeroValueBrush;

    private bool _symbolsSelectorIsOpen;

    private bool _isPreTradingMode;

    private string _leftLayout = string.Empty; // Макет до переключения на связанный инструмент

    private bool _isBraroroConnection;

    private SvgImage _exchangeIcon;

    /// <summary>
    /// Raised only during ClearInstrument and passed to ChartSaveSettings.CreateFrom when the
    /// Symbol setter snapshots the layout.
    /// </summary>
    private bool _dontSaveLayout;

    private ReactiveCommand<string, Unit> _addLinkSenderIDCommand;

    private SymbolsSelectorViewModel _symbolsSelectorViewModel;

    private bool _hotkeysAreBlocked;

    private bool _loaded;

    private string _linkedSenderID = string.Empty;

    /// <summary>
    /// Intervals the current symbol's exchange offers for its type; empty while no symbol is set,
    /// which lets TimeFrame take any value.
    /// </summary>
    private readonly List<KlineIntervalType> _supportedIntervalTypes;

    private string _lastLayout = string.Empty;

    private bool _needReset = true;

    private ChartFullScreenWindow _fullScreenWindowWindow;

    #endregion

    #region Properties

    public ReactiveCommand<string, Unit> AddLinkSenderIDCommand
    {
        get => _addLinkSenderIDCommand;
        set => _addLinkSenderIDCommand = value;
    }

    public string TabTitle
    {
        get => _tabTitle;
        set => this.RaiseAndSetIfChanged(ref _tabTitle, value);
    }

    public string TabBaseAssetTitle
    {
        get => _tabBaseAssetTitle;
        set => this.RaiseAndSetIfChanged(ref _tabBaseAssetTitle, value);
    }

    public string TabQuoteAssetTitle
    {
        get => _tabQuoteAssetTitle;
        set => this.RaiseAndSetIfChanged(ref _tabQuoteAssetTitle, value);
    }

    public Type WindowType => typeof(ChartWindow);

    public Control OwnerControl { get; set; }

    /// <summary>
    /// Bus messages for this chart; ReadMessages drains them on a background thread and hands each
    /// one to MessageTypeCheck.
    /// </summary>
    public Channel<BusMessage> Messages { get; set; }
    public Channel<Ticker> TickerMessages { get; set; }
    /// <summary>
    /// Ticks for this chart; ReadTickers drains them in batches and skips any tick whose symbol is
    /// not the current one.
    /// </summary>
    public Channel<Tick> TickMessages { get; set; }

    /// <summary>
    /// Starts at long.MaxValue and becomes the symbol's hash whenever a symbol is set; clearing the
    /// symbol leaves the last hash in place.
    /// </summary>
    public long ConditionHash { get; set; } = long.MaxValue;
    public long AdditionalConditionHash { get; set; } = long.MaxValue;

    public Symbol Symbol
    {
        get => _symbol;
        set
        {
            // Equal symbols are ignored, but null to null is not, so clearing an already empty
            // chart still runs the whole update path.
            if (_symbol is not null && _symbol.Equals(value))
                return;

            // Before the old symbol is dropped, a loaded, unbanned chart that is being cleared
            // snapshots its layout into RestoredSettings, so picking a symbol again can restore
            // it. Dispose sets _disposed first, so clearing during disposal takes no snapshot.
            if (!_disposed && _symbol is not null && value is null && !IsBanned && IsLoaded)
                RestoredSettings = ChartSaveSettings.CreateFrom(this, _dontSaveLayout);

            // Has to run before _symbol is replaced, because it detaches the handlers from the old
            // symbol's drawing, level and connection storages.
            UnsubscribeSymbolDrawings();

            _symbol = value;
            // IsConnected is set before UpdateSymbol, since that method subscribes to trades only
            // while connected.
            IsConnected = _symbol is not null && _symbol.Owner.Status == ConnectionStatus.Connected;
            // The interval list is rebuilt before UpdateTimeFrame, so the timeframe is clamped to
            // what the new symbol supports before the view is redrawn. For example, with 5m, 15m
            // and 1h supported, a current 30m becomes 15m.
            UpdateSupportedIntervalTypes();
            UpdateTimeFrame();
            UpdateSymbol(subscribeDOMPart: true);

            if (_symbol is not null)
            {
                // Trades drawn for the previous symbol are cleared from the page before those of
                // the new symbol arrive.
                if (ShowTrades)
                    _browserBus.ClearTrades();

                _symbol.Drawings.OnDrawingObjectAdded += DrawingsOnOnDrawingObjectAdded;
                _symbol.Drawings.OnDrawingObjectsRemoved += DrawingsOnOnDrawingObjectRemoved;
                _symbol.Drawings.OnDrawingObjectChanged += DrawingsOnOnDrawingObjectChanged;
                _symbol.Drawings.OnAnimateResetRaised += DrawingsOnOnAnimateResetRaised;

                _symbol.PriceLevels.OnLevelAdded += OnLevelAdded;
                _symbol.PriceLevels.OnLevelChanged += OnLevelChanged;
                _symbol.PriceLevels.OnLevelsRemoved += OnLevelsRemoved;

                var exchange = TradingCore.ExchangeStorage[_symbol.Exchange];
                exchange.UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
                // For a non-Braroro exchange, the matching Braroro exchange's connection list is
                // watched too, so the chart can move to it when a connection appears.
                // UnsubscribeSymbolDrawings mirrors this pairing.
                if (!exchange.IsBraroro)
                    TradingCore.ExchangeStorage.GetBraroro(_symbol.Exchange).UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;

                ConditionHash = _symbol.GetHashCode();
                // An animated drawing storage means an alert is still pending for this symbol, so
                // the tab is put into, or taken out of, its alerted state to match, and the flag
                // lets SetupTab replay it.
                if (_symbol.Drawings.IsAnimated)
                {
                    _alternateActiveConnection = true;
                    _tab?.SetAlertedState(_symbol.Drawings);
                }
                else
                {
                    _alternateActiveConnection = false;
                    _tab?.ResetAlertedState();
                }

                // Pre-trading state is read here on every symbol change and later refreshed by
                // listing events in SymbolsManager_OnListing.
                IsPreTradingMode = _symbol.Status == TradeStatus.PreTrading;
            }

            this.RaisePropertyChanged();
            OnSymbolChanged?.Invoke(this, Symbol);
        }
    }

    public string SymbolTypeTitle
    {
        get => _symbolTypeTitle;
        set => this.RaiseAndSetIfChanged(ref _symbolTypeTitle, value);
    }

    public SymbolFilterType SymbolFilterType { get; set; }

    public string TimeFrameDescription => TimeFrame.GetDescription();

    public KlineIntervalType TimeFrame
    {
        get => _timeFrame;
        set
        {
            if (_timeFrame.Equals(value))
                return;

            _timeFrame = value;

            // The new value is stored before this check. When the list is empty or contains it,
            // subscription and view are refreshed and notifications raised; otherwise
            // UpdateTimeFrame sets the nearest supported value through this setter again, and that
            // nested call raises the notifications.
            if (SupportedIntervalTypes.Count == 0 || SupportedIntervalTypes.Contains(TimeFrame))
            {
                UpdateSymbol(subscribeDOMPart: false);
                this.RaisePropertyChanged();
                this.RaisePropertyChanged(nameof(TimeFrameDescription));
            }
            else
                UpdateTimeFrame();
        }
    }

    public bool MainPanelVisibility
    {
        get => _mainPanelVisibility;
        set
        {
            _mainPanelVisibility = value;
            // The redraw runs before the notification, so the page already reflects the new
            // visibility when bindings react.
            UpdateView();
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// With no active connection the tab colour comes from the theme brush; otherwise the brush
    /// last built by the ActiveConnection setter or by Settings_PropertyChanged is returned.
    /// </summary>
    public SolidColorBrush ConnectionColor => ActiveConnection == null
        ? ColorsUtility.GetBrush("tabheader_hover_bg_brush")
        : _connectionColor;

    public bool UseConnection => true;

    public IExchangeUserConnection ActiveConnection
    {
        get => _activeConnection;
        set
        {
            // Reference comparison, so only a switch to a different connection object rewires
            // handlers and colour.
            if (ReferenceEquals(ActiveConnection, value))
                return;

            if (_activeConnection != null)
            {
                // Handlers move with the connection, so colour edits and status changes of the
                // previous connection stop reaching this chart.
                _activeConnection.Settings.PropertyChanged -= Settings_PropertyChanged;
                _activeConnection.OnStatusChanged -= Connection_OnStatusChanged;
            }

            _activeConnection = value;
            var color = Colors.Transparent;

            if (_activeConnection != null)
            {
                _activeConnection.Settings.PropertyChanged += Settings_PropertyChanged;
                _activeConnection.OnStatusChanged += Connection_OnStatusChanged;
                color = new Color(_activeConnection.Settings.Color.A, _activeConnection.Settings.Color.R,
                    _activeConnection.Settings.Color.G, _activeConnection.Settings.Color.B);
            }

            // The brush is created and announced on the UI thread, possibly after this setter has
            // returned, so until then ConnectionColor still returns the previous brush. A null
            // connection gives a transparent brush, but ConnectionColor reports the theme brush in
            // that case anyway.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                _connectionColor = new SolidColorBrush(color);
                this.RaisePropertyChanged(nameof(ConnectionColor));
            });
            this.RaisePropertyChanged();
        }
    }

    public SymbolsSelectorViewModel SymbolsSelectorViewModel
    {
        get => _symbolsSelectorViewModel;
        set => _symbolsSelectorViewModel = value;
    }

    public ChartWindow OwnerWindow => OwnerControl as ChartWindow;

    public bool IsHotkeysBlocked
    {
        get => _hotkeysAreBlocked;
        set => _hotkeysAreBlocked = value;
    }

    public bool IsLoaded
    {
        get => _loaded;
        set => _loaded = value;
    }

    /// <summary>
    /// True only when the symbol and its owner exist and the owner reports banned; a chart with no
    /// symbol counts as not banned.
    /// </summary>
    public bool IsBanned => _symbol?.Owner?.IsBanned == true;

    public bool IsConnected
    {
        get => _isConnected;
        set => this.RaiseAndSetIfChanged(ref _isConnected, value);
    }

    public AvaloniaCefBrowser ChartBrowser
    {
        get => _chartBrowser;

        set
        {
            // Replacing the browser first resets the bus's Oi subscriptions, detaches the old
            // browser's handlers and disposes it, so no event from a discarded browser reaches
            // this chart.
            if (Equals(value, _chartBrowser))
                return;

            if (_chartBrowser != null)
            {
                _browserBus.ResetOiSubscriptions();
                _chartBrowser.JavascriptUncaughException -= Browser_JavascriptUncaughException;
                _chartBrowser.ConsoleMessage -= Browser_OnConsoleMessage;
                _chartBrowser.UnhandledException -= Browser_OnUnhandledException;
                _chartBrowser.Initialized -= Browser_Initialized;
                _chartBrowser.Dispose();
            }

            _chartBrowser = value;

            if (_chartBrowser != null)
            {
                _chartBrowser.JavascriptUncaughException += Browser_JavascriptUncaughException;
                _chartBrowser.ConsoleMessage += Browser_OnConsoleMessage;
                _chartBrowser.UnhandledException += Browser_OnUnhandledException;
                _chartBrowser.Initialized += Browser_Initialized;
                _chartBrowser.DragHandler = new CefDragHandler();

                // The UpdateViewMessage travels through the bus back to this chart, where
                // MessageTypeCheck reloads the page only if a symbol is set.
                ProgramCore.BusService.SendMessage(this, this, new UpdateViewMessage());
            }
        }
    }

    public string LinkedSenderID
    {
        get => _linkedSenderID;
        set => _linkedSenderID = value;
    }

    public List<KlineIntervalType> SupportedIntervalTypes => _supportedIntervalTypes;

    public ChartSaveSettings RestoredSettings
    {
        get => _restoredSettings;

        set
        {
            // Reference comparison; assigning the same settings object again does nothing, not
            // even a tab title refresh.
            if (_restoredSettings == value)
                return;

            _restoredSettings = value;

            if (_restoredSettings is not null)
            {
                try
                {
                    // Defaults are applied before each saved value so missing or unparsable text
                    // falls back: one-minute timeframe, all symbol filters, main panel shown,
                    // trades hidden. For example, MainPanelVisibility "False" hides the panel,
                    // while an empty string leaves it shown.
                    TimeFrame = KlineIntervalType.OneMinute;

                    if (_restoredSettings.TimeFrame.FromDescription<KlineIntervalType>() is { } interval)
                        TimeFrame = interval;

                    LinkedSenderID = _restoredSettings.LinkedSenderID;

                    SymbolFilterType = SymbolFilterType.All;

                    if (_restoredSettings.SymbolFilterType.FromDescription<SymbolFilterType>() is { } symbolFilter)
                        SymbolFilterType = symbolFilter;

                    MainPanelVisibility = !bool.TryParse(_restoredSettings.MainPanelVisibility, out var v) || v;

                    ShowTrades = bool.TryParse(_restoredSettings.ShowTrades, out var s) && s;

                    // Settings without an exchange cannot locate a symbol, so they are dropped
                    // after their timeframe, link and flags have been applied.
                    if (string.IsNullOrWhiteSpace(_restoredSettings.Exchange))
                        _restoredSettings = null;
                }
                catch(Exception e)
                {
                    // Any failure while applying the saved values is logged and discards the whole
                    // settings object.
                    ProgramCore.LogManager.Logging(AppNotification.ChartLoadError, e);
                    _restoredSettings = null;
                }
            }

            if (_restoredSettings is not null)
            {
                // The symbol is looked up only when the chart has none or holds another one than
                // the saved hash names; the hash is compared as an invariant-culture decimal
                // string.
                if (Symbol is null || !Symbol.GetHashCode().ToString(CultureInfo.InvariantCulture).Equals(_restoredSettings.SymbolHash))
                {
                    if (!string.IsNullOrWhiteSpace(_restoredSettings.SymbolHash))
                    {
                        // The saved exchange text is matched first as an enum description, then
                        // against a few display names the switch maps to enum values; anything
                        // else leaves the exchange unknown and the symbol unresolved.
                        var exchangeType = _restoredSettings.Exchange.FromDescription<ExchangeType>() ?? _restoredSettings.Exchange switch
                        {
                            "Binance Alpha" => ExchangeType.BinanceAlpha,
                            "KuCoin" => ExchangeType.Kucoin,
                            "MEXC" => ExchangeType.Mexc,
                            "Gate.io" => ExchangeType.GateIo,
                            _ => (ExchangeType?)null
                        };

                        var exchange = exchangeType.HasValue ? TradingCore.ExchangeStorage[exchangeType.Value] : null;

                        if (exchange is not null)
                        {
                            // An unparsable id gives Guid.Empty, so unless a connection has that
                            // id the exchange's default connection is chosen.
                            _ = Guid.TryParse(_restoredSettings.ActiveConnection, out var id);
                            ActiveConnection = exchange.UserConnections.FirstOrDefault(x => x.ID == id) ??
                                               exchange.DefaultExchangeUserConnection;

                            // The symbol is looked up now only while market data is connected;
                            // otherwise SymbolHash stays set and MessageTypeCheck resolves it on a
                            // later bus message. Clearing SymbolHash after the lookup ends those
                            // retries.
                            if (exchange.MarketDataProvider.Status == ConnectionStatus.Connected)
                            {
                                var hash = !string.IsNullOrWhiteSpace(_restoredSettings.SymbolHash)
                                    ? int.Parse(_restoredSettings.SymbolHash, CultureInfo.InvariantCulture)
                                    : (int?)null;

                                if (hash.HasValue)
                                {
                                    Symbol = exchange.SymbolStorage[hash.Value];
                                    _restoredSettings.SymbolHash = string.Empty;
                                }
                            }
                        }
                    }
                }
            }

            // Same bus round trip as in the ChartBrowser setter: the page reloads once
            // MessageTypeCheck handles the message.
            if (Symbol is not null)
                ProgramCore.BusService.SendMessage(this, this, new UpdateViewMessage());

            // The title is refreshed even when no symbol was found, so a restored chart shows its
            // saved title before market data arrives.
            UpdateTabTitle();
        }
    }

    /// <summary>
    /// Set by OnConnection_OnStatusChanged when the drawn symbol's socket changes state;
    /// ReadTickers then discards and reloads the current bar, holds back closed bars for that tick,
    /// and clears the flag.
    /// </summary>
    internal bool SocketStateChanged { get; set; }

    /// <summary>
    /// Symbol and timeframe the page was last set up for, as recorded by UpdateView; they can
    /// differ from Symbol and TimeFrame while the page is not loaded or the symbol's owner is not
    /// connected.
    /// </summary>
    internal Symbol UsedSymbol { get; set; }

    internal KlineIntervalType? UsedTimeFrame { get; set; }

    internal bool IsPreTradingMode
    {
        get => _isPreTradingMode;

        private set
        {
            if (_isPreTradingMode == value)
                return;

            _isPreTradingMode = value;
            this.RaisePropertyChanged();
        }
    }

    internal bool ShowTrades
    {
        get => _showTrades;

        set
        {
            if (_showTrades.Equals(value))
                return;

            // Any change calls CreateTrades, whether trades are being shown or hidden;
            // OnChartThemeChanged relies on this by switching the value off and on again.
            _showTrades = value;
            _browserBus.CreateTrades();
            this.RaisePropertyChanged();
        }
    }

    internal string LastLayout
    {
        get => _lastLayout;
        set => _lastLayout = value;
    }

    internal decimal? ChangePercent
    {
        get => _changePercent;

        set
        {
            // ChangePercentUtility decides two things separately: a notification is raised only
            // when the shown value differs, and the brush is recomputed only when the sign
            // differs. For example, going from 1.21 to 1.22 can update the text while the colour
            // stays green.
            var oldChangePercent = _changePercent;
            var newChangePercent = value;

            if (_changePercent == value)
                return;

            _changePercent = value;

            if (!ChangePercentUtility.IsShownEqual(oldChangePercent, newChangePercent))
                this.RaisePropertyChanged();

            if (!ChangePercentUtility.IsSignEqual(oldChangePercent, newChangePercent))
                InitBackground();
        }
    }

    internal SolidColorBrush ChangePercentBrush
    {
        get => _changePercentBrush;
        set => this.RaiseAndSetIfChanged(ref _changePercentBrush, value);
    }

    /// <summary>
    /// Needs both the config switch and an active watchlist subscription made by
    /// UpdatePercentSubscription.
    /// </summary>
    internal bool ShowPriceChangesInTab => ProgramCore.ConfigManager.Chart.ShowPriceChangesInTab && _subscribeOnTabs;

    internal bool ShowExchangeIconInTab => ProgramCore.ConfigManager.Chart.ShowExchangeIconInTab;

    internal bool NeedResetScale
    {
        get => _needReset;
        set => _needReset = value;
    }

    internal bool DrawSignalMode { get; set; }

    internal ChartFullScreenWindow FullScreenWindowWindow
    {
        get => _fullScreenWindowWindow;
        set => _fullScreenWindowWindow = value;
    }

    internal bool SymbolsSelectorIsOpen
    {
        get => _symbolsSelectorIsOpen;

        set
        {
            if (_symbolsSelectorIsOpen == value)
                return;

            _symbolsSelectorIsOpen = value;
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Ids include the document Id so CloseContextMenu closes only this chart's selectors.
    /// </summary>
    internal string SymbolsSelectorId => $"ChartSymbolsSelector{Id}";

    internal string TimeFrameSelectorId => $"ChartTimeFrameSelector{Id}";

    internal bool IsBraroroConnection
    {
        get => _isBraroroConnection;
        set => this.RaiseAndSetIfChanged(ref _isBraroroConnection, value);
    }

    internal SvgImage ExchangeIcon
    {
        get => _exchangeIcon;
        set => this.RaiseAndSetIfChanged(ref _exchangeIcon, value);
    }

    #endregion

    #region Constructors

    public ChartViewModel()
    {
        // The bus is created first because later steps can call into it; UpdateTabTitle and
        // InitBackground at the end run with no symbol, giving the localized default title and the
        // neutral brush.
        _browserBus = new ChartBrowserBus(this);
        _tabTitle = string.Empty;
        _timeFrame = KlineIntervalType.OneMinute;
        HotkeyType = HotkeyType.Chart;
        SymbolsSelectorViewModel = new SymbolsSelectorViewModel(this, true);

        _supportedIntervalTypes = [];

        // Global handlers attached here are all removed again in Dispose.
        ProgramCore.ThemesManager.OnChartThemeChanged += OnChartThemeChanged;
        ProgramCore.ThemesManager.OnAppThemeChanged += OnApplicationThemeChanged;
        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
        ProgramCore.ConfigManager.General.PropertyChanged += General_PropertyChanged;
        ProgramCore.ConfigManager.Chart.PropertyChanged += Chart_PropertyChanged;
        TradingCore.ExchangeStorage.OnPriceLevelAlerted += OnPriceLevelAlerted;
        TradingCore.ExchangeStorage.OnPriceLevelResetAlert += OnPriceLevelReset;
        TradingCore.SymbolsManager.OnListing += SymbolsManager_OnListing;
        TradingCore.SymbolsManager.OnSymbolSizesChanged += SymbolsManager_OnSymbolSizesChanged;

        AddLinkSenderIDCommand = ReactiveCommand.Create<string>(AddLinkSenderIDTask);

        ((IBusListener)this).InitListener();
        ProgramCore.BusService.Subscribe(this);

        _toMessagesCancellationTokenSource = new CancellationTokenSource();
        _toTicksCancellationTokenSource = new CancellationTokenSource();

        // LaunchMessages starts ReadMessages and then ReadTickers; because both are async void,
        // ReadTickers starts as soon as ReadMessages reaches its first wait, and both then run off
        // the UI thread.
        _task = Task.Run(LaunchMessages, _toMessagesCancellationTokenSource.Token);

        UpdateTabTitle();
        InitBackground();
    }

    #endregion

    #region Public methods

    public void ClearSignalLevels()
    {
        _browserBus.ClearSignalLevels();
    }

    public void UpdateTabTitle()
    {
        // Icon and Braroro flag follow Symbol, while titles prefer UsedSymbol, the symbol the page
        // is actually drawing, then Symbol, then the saved settings.
        var exchangeType = Symbol?.Exchange;
        IsBraroroConnection = exchangeType is not null && TradingCore.ExchangeStorage[exchangeType.Value].IsBraroro && ShowExchangeIconInTab;
        ExchangeIcon = exchangeType is null ? null : TradingCore.ExchangeStorage[exchangeType.Value].Icon;

        if (UsedSymbol is not null)
        {
            TabTitle = UsedSymbol.Title;

            // Perpetual contracts split the title into base and quote parts, and a Spot-type one
            // gets a slash after the base. For example, base ABC and quote XYZ give "ABC/" and
            // "XYZ" for spot, "ABC" and "XYZ" for a future; other contracts show the full title
            // and an empty quote.
            var isFutures = UsedSymbol.ContractType == ContractType.Perpetual;

            TabBaseAssetTitle = isFutures
                ? UsedSymbol.BaseAsset + (UsedSymbol.Type == SymbolType.Spot ? "/" : string.Empty)
                : UsedSymbol.Title;
            TabQuoteAssetTitle = isFutures ? UsedSymbol.QuoteAsset : string.Empty;
            SymbolTypeTitle = UsedSymbol.Type.GetLabel();
        }
        else if (Symbol is { } symbol)
        {
            TabTitle = symbol.Title;

            var isFutures = symbol.ContractType == ContractType.Perpetual;

            TabBaseAssetTitle = isFutures ? symbol.BaseAsset + (symbol.Type == SymbolType.Spot ? "/" : string.Empty) : symbol.Title;
            TabQuoteAssetTitle = isFutures ? symbol.QuoteAsset : string.Empty;
            SymbolTypeTitle = symbol.Type.GetLabel();
        }
        else
        {
            // Without any symbol the saved settings supply the title: stored title and asset parts
            // when present, else a title found by hash in ProgramCore.OldSymbolTitles, else the
            // localized default.
            if (_restoredSettings == null)
            {
                TabTitle = TabBaseAssetTitle = ProgramCore.Localizer["ChartButtonTitle"];
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(_restoredSettings.SymbolTitle))
                {
                    TabTitle = _restoredSettings.SymbolTitle;

                    if (!string.IsNullOrWhiteSpace(_restoredSettings.SymbolBaseAsset))
                    {
                        TabBaseAssetTitle = _restoredSettings.SymbolBaseAsset;
                        TabQuoteAssetTitle = _restoredSettings.SymbolQuoteAsset;
                        SymbolTypeTitle = _restoredSettings.SymbolTypeTitle;
                    }
                    else
                        TabBaseAssetTitle = _restoredSettings.SymbolTitle;
                }
                else
                {
                    var hash = !string.IsNullOrWhiteSpace(_restoredSettings.SymbolHash)
                        ? int.Parse(_restoredSettings.SymbolHash, CultureInfo.InvariantCulture)
                        : (int?)null;
                    if (hash.HasValue && ProgramCore.OldSymbolTitles.TryGetValue(hash.Value, out var title))
                    {
                        TabTitle = TabBaseAssetTitle = title;
                    }
                    else
                    {
                        TabTitle = TabBaseAssetTitle = ProgramCore.Localizer["ChartButtonTitle"];
                    }
                }
            }
        }
    }

    public void SetNavigationVisibility(string value)
    {
        // Calls the page's setNavigationVisibility function with the value as a string literal;
        // nothing happens while no browser exists.
        ChartBrowser?.ExecuteJavaScript($"window.setNavigationVisibility('{value}')");
    }

    public void Dispose()
    {
        // Repeated calls return at once.
        if (_disposed)
            return;

        try
        {
            // Raised first so the Symbol setter below takes no layout snapshot during disposal.
            _disposed = true;

            // Both loops are cancelled before the handlers and browser they call into are torn
            // down.
            _toMessagesCancellationTokenSource?.Cancel();
            _toTicksCancellationTokenSource?.Cancel();

            _browserBus.Dispose();

            OwnerWindow?.Dispose();

            // Clearing the connection detaches its colour and status handlers.
            ActiveConnection = null;

            ProgramCore.ThemesManager.OnChartThemeChanged -= OnChartThemeChanged;
            ProgramCore.ThemesManager.OnAppThemeChanged -= OnApplicationThemeChanged;
            ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged;
            ProgramCore.ConfigManager.General.PropertyChanged -= General_PropertyChanged;
            ProgramCore.ConfigManager.Chart.PropertyChanged -= Chart_PropertyChanged;
            TradingCore.ExchangeStorage.OnPriceLevelAlerted -= OnPriceLevelAlerted;
            TradingCore.ExchangeStorage.OnPriceLevelResetAlert -= OnPriceLevelReset;
            TradingCore.SymbolsManager.OnListing -= SymbolsManager_OnListing;
            TradingCore.SymbolsManager.OnSymbolSizesChanged -= SymbolsManager_OnSymbolSizesChanged;
            ProgramCore.BusService.UnSubscribe(this);

            SymbolsSelectorViewModel?.Dispose();
            // Clearing the symbol detaches drawing, level and connection-list handlers, drops
            // trade and watchlist subscriptions, and lets UpdateView run with no symbol; the
            // browser is disposed last through the ChartBrowser setter.
            Symbol = null;

            ChartBrowser = null;
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.DisposeException, exception);
        }
    }

    public void SelectSymbol(SelectedSymbolArgs e)
    {
        ProgramCore.ContextMenuManager.CloseContextMenu(SymbolsSelectorId);

        // Choosing no symbol also breaks the link, so the linked sender cannot set a symbol again
        // straight away.
        if (e.Symbol == null)
            LinkedSenderID = string.Empty;

        UpdateSymbol(e);
    }

    public void ChangeTimeFrame(KlineIntervalType timeframe)
    {
        ProgramCore.ContextMenuManager.CloseContextMenu(TimeFrameSelectorId);
        TimeFrame = timeframe;
    }

    public ContextMenuRoot GetLinkMenuItem(string classType = "")
    {
        // Menu order is No linking, Link to active window, then one submenu per sender type for
        // senders that can have several instances, then single-item senders at the end. A check
        // mark marks the entry whose id equals LinkedSenderID, and an empty id checks No linking.
        var rootLinkToWindow = new ContextMenuRoot
        {
            Tag = "LinkToWindow",
            RootText = { Text = ProgramCore.Localizer["LinkToWindow"] }
        };
        rootLinkToWindow.Classes.Add(classType);

        var noLinking = new ContextMenuItem
        {
            ItemText = { Text = ProgramCore.Localizer["NoLinking"] }
        };
        noLinking.Classes.Add(classType);

        noLinking.IconPath.Data = string.IsNullOrWhiteSpace(LinkedSenderID)
            ? (Geometry)PathsProvider.GetPath("check")
            : null;
        noLinking.Command = AddLinkSenderIDCommand;
        noLinking.CommandParameter = String.Empty;
        rootLinkToWindow.Controls.Add(noLinking);

        var linkToActiveWindow = new ContextMenuItem
        {
            ItemText = { Text = ProgramCore.Localizer["LinkToActiveWindow"] }
        };
        linkToActiveWindow.Classes.Add(classType);

        linkToActiveWindow.IconPath.Data = string.Equals(LinkedSenderID, LinkUtility.ActiveWindowID, StringComparison.Ordinal)
            ? (Geometry)PathsProvider.GetPath("check")
            : null;
        linkToActiveWindow.Command = AddLinkSenderIDCommand;
        linkToActiveWindow.CommandParameter = LinkUtility.ActiveWindowID;
        rootLinkToWindow.Controls.Add(linkToActiveWindow);

        var linkSenders = ProgramCore.DockingManager.GetLinkSenders();
        if (linkSenders.Count != 0)
        {
            var singleTypeControls = new Dictionary<Type, List<Control>>();
            var singleItemControls = new List<Control>();

            foreach (var linkSender in linkSenders)
            {
                // External API senders appear only when external linking is allowed in the general
                // settings.
                if (linkSender is ExternalApiServer && !ProgramCore.ConfigManager.General.AllowExternaLinking)
                    continue;

                Control menuItem = null;

                // DOM senders get a richer item showing their asset titles, symbol type label and
                // connection colour; every other sender is shown by name.
                if (linkSender is DomViewModel dom)
                {
                    var domItem = new DOMLinkerContextMenuItem
                    {
                        TabBaseAssetTitle =
                        {
                            Text = dom.TabBaseAssetTitle
                        },
                        TabQuoteAssetTitle =
                        {
                            Text = dom.TabQuoteAssetTitle
                        },
                        SymbolTypeTitle =
                        {
                            Text = dom.Symbol?.Type.GetLabel()
                        },
                        ConnectionColor =
                        {
                            Background = dom.ConnectionColor
                        }
                    };
                    domItem.Classes.Add(classType);

                    domItem.IconPath.Data = string.Equals(linkSender.SenderID, LinkedSenderID, StringComparison.Ordinal)
                        ? (Geometry)PathsProvider.GetPath("check")
                        : null;
                    domItem.Command = AddLinkSenderIDCommand;
                    domItem.CommandParameter = linkSender.SenderID;
                    // The sender is kept in Tag so psi_PointerEntered and psi_PointerExited can
                    // highlight it.
                    domItem.Tag = linkSender;

                    menuItem = domItem;
                }
                else
                {
                    var item = new ContextMenuItem { ItemText = { Text = linkSender.SenderName } };
                    item.Classes.Add(classType);
                    item.IconPath.Data = string.Equals(linkSender.SenderID, LinkedSenderID, StringComparison.Ordinal)
                        ? (Geometry)PathsProvider.GetPath("check")
                        : null;
                    item.Command = AddLinkSenderIDCommand;
                    item.CommandParameter = linkSender.SenderID;

                    item.Tag = linkSender;

                    menuItem = item;
                }

                // Hover handlers are removed again by MenuItem_OnDetachedFromVisualTree when the
                // item leaves the visual tree.
                menuItem.PointerEntered += psi_PointerEntered;
                menuItem.PointerExited += psi_PointerExited;
                menuItem.DetachedFromVisualTree += MenuItem_OnDetachedFromVisualTree;

                if (linkSender.IsSingleItem)
                {
                    singleItemControls.Add(menuItem);
                    continue;
                }

                // Grouping uses the runtime type, so for example three DOM windows end up as three
                // items in one submenu titled by the localized type name.
                var type = linkSender.GetType();
                if (!singleTypeControls.TryGetValue(type, out var typeControls))
                {
                    typeControls = new List<Control>();
                    singleTypeControls.Add(type, typeControls);
                }

                typeControls.Add(menuItem);
            }

            foreach (var item in singleTypeControls)
            {
                var lsri = new ContextMenuRoot { RootText = { Text = ProgramCore.Localizer[item.Key.Name] } };
                lsri.Classes.Add(classType);
                lsri.Controls.AddRange(item.Value);
                rootLinkToWindow.Controls.Add(lsri);
            }

            foreach (var control in singleItemControls)
            {
                rootLinkToWindow.Controls.Add(control);
            }
        }


        return rootLinkToWindow;
    }

    public override void CopyFrom(WindowDocument source)
    {
        // Sources of another document type are ignored.
        if (source is not ChartViewModel chart)
            return;

        CopyFrom(chart);
    }

    public override void UpdateLink(Dictionary<string, string> links)
    {
        // Link ids are remapped through the given map; an id missing from the map is kept
        // unchanged.
        if (links.TryGetValue(LinkedSenderID, out var newLinkedSenderID))
            LinkedSenderID = newLinkedSenderID;
    }

    public override void SaveToDB(LayoutDBContext context)
    {
        // A fresh snapshot is taken only from a live, loaded, unbanned page that has drawn a
        // symbol; otherwise the last restored settings are saved, and with neither nothing is
        // written.
        var settings = ChartBrowser != null && !IsBanned && IsLoaded && UsedSymbol != null
            ? ChartSaveSettings.CreateFrom(this, false)
            : _restoredSettings;

        if (settings == null)
            return;

        // A snapshot without a layout gives way to restored settings that still carry one, so a
        // saved drawing setup is not replaced by an empty one.
        if (string.IsNullOrWhiteSpace(settings.Layout) && _restoredSettings != null && !string.IsNullOrWhiteSpace(_restoredSettings.Layout))
            settings = _restoredSettings;

        if (!string.Equals(MainPanelVisibility.ToString(), settings.MainPanelVisibility, StringComparison.Ordinal))
            settings.MainPanelVisibility = MainPanelVisibility.ToString();

        // Symbol fields are filled only when the settings carry no hash, so a restore still
        // waiting for its symbol keeps pointing at the saved one.
        if (string.IsNullOrWhiteSpace(settings.SymbolHash) && Symbol != null)
        {
            settings.SymbolTitle = Symbol.Title;
            settings.SymbolBaseAsset = Symbol.BaseAsset + (Symbol.Type == SymbolType.Spot ? "/" : string.Empty);
            settings.SymbolQuoteAsset = Symbol.QuoteAsset;
            settings.SymbolTypeTitle = Symbol.Type.GetLabel();
            settings.SymbolName = Symbol.Name;
            settings.SymbolHash = Symbol.GetHashCode().ToString(CultureInfo.InvariantCulture);
            settings.SymbolType = Symbol.Type.GetDescription();
            settings.Exchange = Symbol.Exchange.GetDescription();
        }

        if (!settings.ActiveConnection.Equals(ActiveConnection == null ? string.Empty : ActiveConnection.ID.ToString(), StringComparison.Ordinal))
            settings.ActiveConnection = ActiveConnection == null ? string.Empty : ActiveConnection.ID.ToString();

        if (!LinkedSenderID.Equals(settings.LinkedSenderID, StringComparison.Ordinal))
            settings.LinkedSenderID = LinkedSenderID;

        // Each writable property is stored as its ToString text, with null as an empty string,
        // under an id built by GetPropertyID from the property name; LoadFromDB reads them back
        // with the same ids.
        var properties = settings.GetType().GetProperties();
        foreach (var propertyInfo in properties)
        {
            if (!propertyInfo.CanWrite)
                continue;

            var value = propertyInfo.GetValue(settings)?.ToString() ?? string.Empty;
            context.WindowConfig.Add(new DBSettingItem(GetPropertyID(propertyInfo.Name), value));
        }
    }

    public override void LoadFromDB(LayoutDBContext context)
    {
        var settings = new ChartSaveSettings();
        var properties = settings.GetType().GetProperties();

        foreach (var propertyInfo in properties)
        {
            if (propertyInfo == null || !propertyInfo.CanWrite || propertyInfo.DeclaringType == null)
                continue;

            // A missing item is treated as an empty string.
            var dbValue = context.Find<DBSettingItem>(GetPropertyID(propertyInfo.Name));
            // An open-instance delegate of the property setter is invoked through dynamic with a
            // string argument, so the call binds only for properties whose type accepts a string;
            // any other property type fails at run time.
            var method = propertyInfo.SetMethod?.CreateDelegate(
                typeof(Action<,>).MakeGenericType(propertyInfo.DeclaringType, propertyInfo.PropertyType));

            if (method != null)
                ((dynamic)method)(settings, dbValue?.Data ?? string.Empty);
        }

        if (!string.IsNullOrWhiteSpace(settings.SymbolName))
        {
            // Records without a base asset use the symbol name for it.
            if (string.IsNullOrEmpty(settings.SymbolBaseAsset))
                settings.SymbolBaseAsset = settings.SymbolName;

            var exchangeTypeDescripton = settings.Exchange.FromDescription<ExchangeType>() ?? settings.Exchange switch
            {
                "Binance Alpha" => ExchangeType.BinanceAlpha,
                "KuCoin" => ExchangeType.Kucoin,
                "MEXC" => ExchangeType.Mexc,
                "Gate.io" => ExchangeType.GateIo,
                _ => (ExchangeType?)null
            };

            // The related exchange may differ from the saved one, for example a Braroro pair
            // versus its plain exchange. In that case the hash is recomputed for the related
            // exchange, and exchange prefixes in the layout are rewritten to match.
            var exchange = exchangeTypeDescripton.HasValue
                ? TradingCore.ExchangeStorage.GetRelatedExchange(exchangeTypeDescripton.Value)
                : null;
            if (exchange is not null && exchange.Type != exchangeTypeDescripton)
            {
                settings.Exchange = exchange.Type.GetDescription();
                // The title comes from this chart's current Symbol and is empty when none is set.
                settings.SymbolTitle = Symbol?.Title ?? string.Empty;
                var symbolType = settings.SymbolType.FromDescription<SymbolType>().GetValueOrDefault();
                settings.SymbolHash = Symbol.GetHashCode(settings.SymbolName, symbolType, exchange.Type).ToString(CultureInfo.InvariantCulture);
                settings.Layout = exchange.Type switch
                {
                    ExchangeType.Binance => settings.Layout.Replace("BRARORO", "BINANCE", StringComparison.Ordinal),
                    ExchangeType.BinanceBraroro => settings.Layout.Replace("BINANCE", "BRARORO", StringComparison.Ordinal),
                    ExchangeType.Bybit => settings.Layout.Replace("BRARORO|BYBIT", "BYBIT", StringComparison.Ordinal),
                    ExchangeType.BybitBraroro => settings.Layout.Replace("BYBIT", "BRARORO|BYBIT", StringComparison.Ordinal),
                    ExchangeType.OKX => settings.Layout.Replace("BRARORO|OKX", "OKX", StringComparison.Ordinal),
                    ExchangeType.GateIo => settings.Layout.Replace("BRARORO|GATEIO", "GATEIO", StringComparison.Ordinal),
                    ExchangeType.Bitget => settings.Layout.Replace("BRARORO|BITGET", "BITGET", StringComparison.Ordinal),
                    ExchangeType.BitgetBraroro => settings.Layout.Replace("BITGET", "BRARORO|BITGET", StringComparison.Ordinal),
                    _ => settings.Layout
                };
            }
        }

        // Applying through RestoredSettings resolves the symbol at once when market data is
        // connected, or leaves it for MessageTypeCheck.
        RestoredSettings = settings;
    }

    public bool IsSenderReceiving(IBusSender sender)
    {
        // Ticker batches from TickersProcessor are taken only while tab price changes are shown;
        // messages from all other senders are accepted.
        return sender is not TickersProcessor || ProgramCore.ConfigManager.Chart.ShowPriceChangesInTab;
    }

    #endregion

    #region Internal methods

    internal void Activate()
    {
        // Acknowledges alerts on activation: stops the drawing and level animations, tells the
        // exchange storage the symbol's alerts were reset only if drawings were animated, and
        // clears the alerted state of the owning tab document.
        _alternateActiveConnection = false;

        var drawingsStorage = Symbol?.Drawings;
        if (drawingsStorage != null && drawingsStorage.IsAnimated)
        {
            drawingsStorage.IsAnimated = false;
            TradingCore.ExchangeStorage.RaiseSymbolAlertsReset(Symbol);
        }

        var priceLevels = Symbol?.PriceLevels;
        if (priceLevels != null)
            priceLevels.IsAnimated = false;

        DockFactory.FindOwner<TabDocumentViewModel>(this)?.ResetAlertedState();
    }

    internal void CopyFrom(ChartViewModel source)
    {
        // Snapshot of the source first; if it has no layout but the source still holds restored
        // settings with one, that settings object itself is shared.
        RestoredSettings = ChartSaveSettings.CreateFrom(source);

        if (string.IsNullOrWhiteSpace(RestoredSettings?.Layout) && !string.IsNullOrWhiteSpace(source.RestoredSettings?.Layout))
            RestoredSettings = source.RestoredSettings;
    }

    internal void UpdateSymbol(SelectedSymbolArgs e)
    {
        // Symbol is set before the connection so the setter's subscriptions are in place. The
        // connection is then the one passed in, else the current one when it belongs to the same
        // exchange, else that exchange's default.
        Symbol = e.Symbol;

        if (_symbol == null)
        {
            TabBaseAssetTitle = ProgramCore.Localizer["ChartButtonTitle"];
            TabQuoteAssetTitle = string.Empty;
            SymbolTypeTitle = string.Empty;
            // Clearing hash and title stops MessageTypeCheck from restoring the saved symbol again
            // and makes the tab fall back to the default title.
            if (_restoredSettings is not null)
                _restoredSettings.SymbolTitle = _restoredSettings.SymbolHash = string.Empty;
        }
        else
            ActiveConnection = e.Connection ?? (_symbol.Exchange == ActiveConnection?.Type
                ? ActiveConnection
                : TradingCore.ExchangeStorage[_symbol.Exchange].DefaultExchangeUserConnection);
    }

    internal void UpdateView()
    {
        // Until the page is loaded, not banned and present, only the wanted symbol and timeframe
        // are recorded, which lets UpdateTabTitle show them.
        if (!IsLoaded || IsBanned || ChartBrowser == null)
        {
            UsedSymbol = _symbol;
            UsedTimeFrame = _timeFrame;
            return;
        }

        try
        {
            // Interlocked read of _symbol, because this can run on the message loop thread while
            // another thread sets the symbol.
            var newSymbol = Interlocked.CompareExchange(ref _symbol, null, null);
            if (newSymbol == null)
            {
                // With no symbol, a page that is drawing is cleared by marking it unloaded and
                // reloading it with the layout copied; otherwise the bus only refreshes its view.
                if (UsedSymbol != null && _isDrawNow)
                {
                    UsedSymbol = null;
                    UsedTimeFrame = null;
                    IsLoaded = false;
                    Interlocked.Exchange(ref _kline, null);
                    _isDrawNow = false;
                    RefreshBrowser(true);
                }
                else
                {
                    _browserBus?.UpdateView();
                }

                return;
            }

            var start = DateTime.UtcNow;
            // Waits up to three seconds, polling every 10 ms, for the symbol's data to load, then
            // loads it from the exchange database itself. The calling thread is blocked meanwhile.
            while (newSymbol?.WasLoaded == false)
            {
                Thread.Sleep(10);

                if (DateTime.UtcNow - start >= TimeSpan.FromSeconds(3))
                {
                    using (var exchangeContext = new ExchangeDBContext())
                        newSymbol?.LoadFromDB(exchangeContext);

                    break;
                }
            }

            // A disconnected owner clears a drawing page like a missing symbol does, except that
            // IsLoaded is left for RefreshBrowser to reset.
            if (newSymbol?.Owner?.Status != ConnectionStatus.Connected)
            {
                if (_isDrawNow)
                {
                    UsedSymbol = null;
                    UsedTimeFrame = null;
                    Interlocked.Exchange(ref _kline, null);
                    _isDrawNow = false;
                    RefreshBrowser(true);
                }
                else
                {
                    _browserBus?.UpdateView();
                }

                return;
            }

            // A different symbol or timeframe, or a page not yet drawing, starts a new drawing
            // session; dropping the bar makes ReadTickers reload it from history.
            if (!Equals(UsedSymbol, newSymbol) ||
                UsedTimeFrame != TimeFrame ||
                !_isDrawNow)
            {
                UsedSymbol = newSymbol;
                UsedTimeFrame = TimeFrame;
                Interlocked.Exchange(ref _kline, null);
                _isDrawNow = true;
            }

            _browserBus?.UpdateView();
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ChartBrowserError, exception);
        }
    }

    internal void UpdatePercentSubscription()
    {
        // Does nothing while tab price changes are off; Chart_PropertyChanged handles switching
        // them on or off.
        if (!ProgramCore.ConfigManager.Chart.ShowPriceChangesInTab)
            return;

        var oldValue = _bufferSymbol;

        // _bufferSymbol still names the previous symbol here, because UpdateSymbol replaces it
        // only afterwards; clearing the chart drops that symbol's watchlist subscription.
        if (_symbol == null && oldValue != null && _subscribeOnTabs)
        {
            oldValue.Owner?.UnsubscribeWatchlist([oldValue], true, false);
            _subscribeOnTabs = false;
            this.RaisePropertyChanged(nameof(ShowPriceChangesInTab));
            return;
        }

        // On a symbol change, or when nothing is subscribed yet, the old watchlist subscription is
        // dropped and the new symbol subscribed.
        if (!Equals(_symbol, oldValue) || !_subscribeOnTabs)
        {
            if (oldValue != null && _subscribeOnTabs)
                oldValue.Owner?.UnsubscribeWatchlist([oldValue], true, false);
            _symbol?.Owner?.SubscribeWatchlist([_symbol], true, false);
            _subscribeOnTabs = true;
            this.RaisePropertyChanged(nameof(ShowPriceChangesInTab));
        }
    }

    internal void SetupTab(ChartTab tab)
    {
        _tab = tab;

        // A tab attached after an alert fired gets the alerted state replayed.
        if (_alternateActiveConnection)
            _tab?.RestoreAlertedState();
    }

    internal void ShowDeveloperTools()
    {
        ChartBrowser?.ShowDeveloperTools();
    }

    internal void OpenInstrumentSelector()
    {
        // In full screen the selector opens in that window instead of the tab.
        if (FullScreenWindowWindow is not null)
        {
            FullScreenWindowWindow.OpenSymbolsSelector();
            return;
        }

        _tab?.OpenSymbolsSelector(null);
    }

    internal void IncreaseTimeFrame()
    {
        if (SupportedIntervalTypes.Count == 0)
            return;

        var newValue = TimeFrame;

        // Steps upward through the interval enum until it reaches a supported value or the last
        // supported one. For example, with 1m, 5m and 15m supported, 1m becomes 5m and 15m stays
        // 15m.
        while (SupportedIntervalTypes[^1] != newValue)
        {
            newValue = newValue.GetNext();
            if (SupportedIntervalTypes.Contains(newValue))
                break;
        }

        TimeFrame = newValue;
    }

    internal void DecreaseTimeFrame()
    {
        if (SupportedIntervalTypes.Count == 0)
            return;

        var newValue = TimeFrame;

        // Mirror of IncreaseTimeFrame stepping downward; with 1m, 5m and 15m supported, 15m
        // becomes 5m and 1m stays 1m.
        while (SupportedIntervalTypes[0] != newValue)
        {
            newValue = newValue.GetPrevious();
            if (SupportedIntervalTypes.Contains(newValue))
                break;
        }

        TimeFrame = newValue;
    }

    internal void StartDragging()
    {
        // Grouped charts do not take part in drag feedback; others call the page's startDraging
        // only if the page defines it, passing the lower-cased theme description.
        if (this is ChartViewModel { IsGroup: true })
            return;

        var theme = ProgramCore.ConfigManager.General.Theme.GetDescription().ToLowerInvariant();
        ChartBrowser?.ExecuteJavaScript($"if(window.startDraging != undefined) window.startDraging('{theme}');");
    }

    internal void EndDragging()
    {
        ChartBrowser?.ExecuteJavaScript("if(window.endDraging != undefined) window.endDraging();");
    }

    internal void MoveOnDragging(PixelPoint pixelPoint)
    {
        if (OwnerWindow is null || ChartBrowser is null || !ChartBrowser.IsLoaded)
            return;

        if (this is ChartViewModel { IsGroup: true })
            return;

        // The screen point is converted to window coordinates and written with no decimals, so for
        // example 120.6 is sent as 121.
        var point = OwnerWindow.PointToClient(pixelPoint);
        ChartBrowser.ExecuteJavaScript($"if(window.dragPoint != undefined) window.dragPoint({point.X:0}, {point.Y:0})");
    }

    internal void ToggleVisibilityMainPanel(bool newValue)
    {
        MainPanelVisibility = newValue;
    }

    internal void RefreshBrowser(bool copySettings = false)
    {
        // Copying keeps the current layout in _restoredSettings so the reloaded page can restore
        // it; a banned or unloaded page has no layout to copy.
        if (copySettings && IsLoaded && !IsBanned)
            _restoredSettings = ChartSaveSettings.CreateFrom(this);

        // IsLoaded stays false until the page writes DOCUMENT LOADED to the console.
        IsLoaded = false;

        if (ChartBrowser != null)
        {
            var currentTheme = ProgramCore.ConfigManager.General.ChartTheme.GetValueOrDefault() == ChartThemeType.Dark ? "dark" : "light";
            var backgroundColor = ColorsUtility.GetColor("main_bg");

            ChartBrowser.Settings.BackgroundColor = new CefColor(255, backgroundColor.R, backgroundColor.G, backgroundColor.B);
            GlobalChartsTracker.MarkActivationTransition();
            // Setting Address reloads the page; the dark or light page follows the chart theme,
            // and the background colour set just before keeps the reload from flashing another
            // colour.
            ChartBrowser.Address = $"chrome://vatagaterminal/{currentTheme}.html";
            _browserBus.UpdateAppTheme();
        }
    }

    internal void TakeScreenshotToClipboard()
    {
        // Needs both a browser and data loaded in the page.
        if (ChartBrowser == null || !_browserBus.LoadedData)
            return;
        _browserBus.TakeScreenshotToClipboard();
    }

    internal void ChangeVisibleDeveloperTools()
    {
        if (ChartBrowser == null)
            return;

        if (_dev)
        {
            ChartBrowser.CloseDeveloperTools();
            _dev = false;
        }
        else
        {
            ChartBrowser.ShowDeveloperTools();
            _dev = true;
        }
    }

    internal void TakeScreenshotToFile()
    {
        if (ChartBrowser == null || !_browserBus.LoadedData)
            return;

        _browserBus.TakeScreenshotToFile();
    }

    internal async void PasteTickerFromClipboard()
    {
        // Returns when there is no tab, or when a grouped chart is in full screen.
        if (_tab is null || FullScreenWindowWindow is not null && IsGroup)
            return;

        var clipboard = TopLevel.GetTopLevel(OwnerWindow)?.Clipboard;
        if (clipboard is null)
            return;

        try
        {
            // ConfigureAwait(false) may resume off the UI thread, so opening the selector is sent
            // back through the dispatcher.
            var text = await clipboard.TryGetTextAsync().ConfigureAwait(false);
            // Invisible characters are trimmed first, so clipboard text that only looks blank is
            // ignored.
            text = StringUtility.TrimInvisible(text);
            if (string.IsNullOrWhiteSpace(text))
                return;

            await Dispatcher.UIThread.InvokeAsync(() => _tab.OpenSymbolsSelector(text));
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, e);
        }
    }

    internal void SwitchInstrumentType()
    {
        // Switches to the related symbol of the other type only when the exchange connects that
        // type; the current connection is passed along.
        var symbol = Symbol?.RelatedSymbol;
        if (symbol is null) return;

        if (!TradingCore.ExchangeStorage[symbol.Exchange].IsConnectFutures && symbol.Type == SymbolType.Future)
            return;

        if (!TradingCore.ExchangeStorage[symbol.Exchange].IsConnectSpot && symbol.Type == SymbolType.Spot)
            return;

        UpdateSymbol(new SelectedSymbolArgs(ActiveConnection, symbol));
    }

    internal void ClearAllDrawings()
    {
        if (!_browserBus.LoadedData)
            return;

        _browserBus.ClearAllDrawings();
    }

    internal void DrawLineTool(string lineToolName)
    {
        if (!_browserBus.LoadedData)
            return;

        _browserBus.DrawLineTool(lineToolName);
    }

    internal void ClearInstrument()
    {
        if (IsGroup is false)
        {
            // The flag is raised only for this call, so the Symbol setter's snapshot is taken with
            // it; grouped charts are not cleared here.
            _dontSaveLayout = true;
            UpdateSymbol(new SelectedSymbolArgs(null, null));
            _dontSaveLayout = false;
        }
    }

    #endregion

    #region Private methods

    private void AddLinkSenderIDTask(string linkedSenderIDValue)
    {
        LinkedSenderID = linkedSenderIDValue;

        // Empty and active-window ids need no sender. A specific sender is asked to send its link
        // message, which reaches MessageTypeCheck so the chart picks up that sender's symbol at
        // once.
        if (string.IsNullOrWhiteSpace(linkedSenderIDValue) || string.Equals(linkedSenderIDValue, LinkUtility.ActiveWindowID, StringComparison.Ordinal))
            return;

        var linkSenders = ProgramCore.DockingManager.GetLinkSenders();
        var linkSender = linkSenders.Find(item => string.Equals(item.SenderID, linkedSenderIDValue, StringComparison.Ordinal));
        linkSender?.SendLinkMessage(false);
    }

    private void LaunchMessages()
    {
        ReadMessages();
        ReadTickers();
    }

    private async void ReadMessages()
    {
        try
        {
            using (Messages.Writer.WakeReaderOnCancel(_toMessagesCancellationTokenSource?.Token ?? CancellationToken.None))
            {
                // Waits for messages, then drains all that are available before waiting again;
                // cancellation is checked before each wait and after it.
                while (_toMessagesCancellationTokenSource is { IsCancellationRequested: false } &&
                       await Messages.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    if (_toMessagesCancellationTokenSource is null ||
                        _toMessagesCancellationTokenSource.IsCancellationRequested)
                        break;

                    while (Messages.Reader.TryRead(out var message))
                    {
                        if (message is not null)
                            MessageTypeCheck(message);
                    }
                }

                // Ending through cancellation throws here so the catch below disposes the token
                // source.
                _toMessagesCancellationTokenSource?.Token.ThrowIfCancellationRequested();
            }
        }
        catch (OperationCanceledException)
        {
            _toMessagesCancellationTokenSource?.Dispose();
            _toMessagesCancellationTokenSource = null;
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ChartBrowserError, exception);
        }
    }

    private async void ReadTickers()
    {
        try
        {
            using (TickMessages.Writer.WakeReaderOnCancel(_toTicksCancellationTokenSource?.Token ?? CancellationToken.None))
            {
                while (_toTicksCancellationTokenSource is { IsCancellationRequested: false } &&
                       await TickMessages.Reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    // The lock is held for a whole batch, including the sleep at its end.
                    using (_screenshotLock.EnterScope())
                    {
                        var drawBar = false;
                        var draw = false;
                        while (TickMessages.Reader.TryRead(out var tick) &&
                               _toTicksCancellationTokenSource is not null &&
                               !_toTicksCancellationTokenSource.IsCancellationRequested)
                        {
                            if (!tick.Symbol.Equals(_symbol))
                                continue;

                            draw = true;
                            // span is the interval length in milliseconds; start and end are the
                            // bucket bounds in seconds, scaled to milliseconds below. For example,
                            // with an interval value of 60 and a trade at second 125, start is 120
                            // and end 180, later 120000 and 180000. Week and day buckets use
                            // starts supplied by the symbol's owner, month buckets the first of
                            // the month.
                            var span = (int)TimeFrame * 1000L;
                            var start = TimeFrame == KlineIntervalType.OneMonth
                                ? DateTimeUtility.ConvertToSeconds(new DateTime(tick.TradeTime.Year, tick.TradeTime.Month, 1)).Value
                                : DateTimeUtility.ConvertToSeconds(tick.TradeTime).Value;

                            if (TimeFrame == KlineIntervalType.OneWeek)
                                start = DateTimeUtility.GetStartOfWeekSeconds(start, _symbol.Owner.StartWeekTimeframe(_symbol));
                            else if (TimeFrame == KlineIntervalType.OneDay)
                                start = DateTimeUtility.GetStartOfDaySeconds(start, _symbol.Owner.StartDayTimeframe(_symbol));
                            else if (TimeFrame != KlineIntervalType.OneMonth)
                            {
                                start /= (int)TimeFrame;
                                start *= (int)TimeFrame;
                            }

                            var end = TimeFrame == KlineIntervalType.OneMonth
                                ? DateTimeUtility.ConvertToSeconds(new DateTime(tick.TradeTime.Year, tick.TradeTime.Month, 1).AddMonths(1)).Value
                                : start + (int)TimeFrame;

                            start *= 1000L;
                            end *= 1000L;

                            // Проверяем изменилась ли таймфрейм
                            if (_kline is not null && _kline.IntervalType != TimeFrame)
                                _kline = null;

                            //Проверяем обновлялось ли состояние сокета
                            if (SocketStateChanged)
                                _kline = null;

                            // проверяем символ по которому пришел тик и который выбран на чарте, если нет то сбрасываем Kline
                            if (_kline is not null && !Equals(_connectionSymbol, tick.Symbol))
                                _kline = null;

                            // Stored after the checks, so the next tick compares against this one.
                            _connectionSymbol = tick.Symbol;

                            // A missing bar is loaded from history for the previous and current
                            // interval; the last one becomes the bar being built, and an exception
                            // leaves it null.
                            if (_kline is null)
                            {
                                try
                                {
                                    //берем последнюю свечу
                                    var klines = tick.Symbol.Klines.GetKlines(TimeFrame, start - span, end)
                                        .Result.ToArray();

                                    if ((int)TimeFrame > 1 && tick.TradeTime.Millisecond - start <= 4500)
                                    {
                                        foreach (var kline in klines)
                                        {
                                            if (kline.StartTime == start - span)
                                                _browserBus.SendRealTimeBar(tick.Symbol, kline, false);
                                        }
                                    }

                                    _kline = klines.LastOrDefault();
                                }
                                catch
                                {
                                } // это сделано, когда TimeFrame меняется
                            }

                            // With no history, a flat bar at the tick's price opens the interval.
                            if (_kline == null)
                            {
                                var currentPrice = tick.Symbol.GetRealPrice(tick.Price);
                                _kline = new Kline
                                {
                                    OpenPrice = currentPrice,
                                    LowPrice = currentPrice,
                                    HighPrice = currentPrice,
                                    ClosePrice = currentPrice,
                                    StartTime = start,
                                    IntervalType = TimeFrame,
                                    IsClosed = false
                                };
                            }

                            // The tick falls into a later interval than the bar being built.
                            if (_kline.StartTime != start)
                            {
                                // A gap of more than one interval, for interval values from 60 up
                                // to below 2419200, is filled from history. Otherwise the loop
                                // closes and sends the bar and opens the next one, giving skipped
                                // intervals flat bars at the previous close. For example, with
                                // interval 60 and a bar at 120000, a tick bucket of 180000 closes
                                // that bar and opens one at 180000 at the tick's price.
                                if ((int)TimeFrame >= 60 && (int)TimeFrame < 2419200 &&
                                    start - _kline.StartTime > (int)TimeFrame * 1000L)
                                {
                                    try
                                    {
                                        var klines = tick.Symbol.Klines.GetKlines(TimeFrame, _kline.StartTime, end)
                                            .Result.ToArray();
                                        foreach (var kline in klines)
                                        {
                                            if (kline.StartTime == start - span)
                                                _browserBus.SendRealTimeBar(tick.Symbol, kline, false);
                                        }

                                        _kline = klines.LastOrDefault();
                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    while (start > _kline.StartTime)
                                    {
                                        _kline.IsClosed = true;
                                        // While a socket state change is pending, closed bars are
                                        // still built but not sent.
                                        if (!SocketStateChanged)
                                            _browserBus.SendRealTimeBar(tick.Symbol, _kline, false);

                                        var newStart = _kline.StartTime + span;
                                        var currentPrice = tick.Symbol.GetRealPrice(tick.Price);
                                        _kline = new Kline
                                        {
                                            OpenPrice = newStart == start ? currentPrice : _kline.ClosePrice,
                                            LowPrice = newStart == start ? currentPrice : _kline.ClosePrice,
                                            HighPrice = newStart == start ? currentPrice : _kline.ClosePrice,
                                            ClosePrice = newStart == start ? currentPrice : _kline.ClosePrice,
                                            StartTime = newStart,
                                            IntervalType = TimeFrame,
                                            IsClosed = false
                                        };
                                    }
                                }
                            }

                            // The flag is consumed by this tick; a later status change raises it
                            // again.
                            SocketStateChanged = false;

                            _kline?.UpdateFromTick(tick);

                            // Проверка времени, с того момента когда последний раз была 1 свеча обновлена
                            var milliSec = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow).Value;
                            // Sends at most once per 25 ms; a tick inside that window marks the
                            // bar to be sent once the batch is drained. For example, several ticks
                            // drained within 25 ms send the bar for the first one and once more
                            // after the batch.
                            if (milliSec - _last > 25)
                            {
                                if (_kline != null)
                                {
                                    _last = milliSec;
                                    _browserBus.SendRealTimeBar(tick.Symbol, _kline, false);
                                }
                            }
                            else
                                drawBar = true;
                        }

                        if (drawBar && _kline != null && _connectionSymbol != null)
                        {
                            _last = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow).Value;
                            _browserBus.SendRealTimeBar(_connectionSymbol, _kline, false);
                        }

                        // Pauses only after a batch that contained a tick for this chart's symbol;
                        // the frame-rate limit comes from the DOM settings.
                        if (draw)
                            Thread.Sleep(ProgramCore.ConfigManager.DOM.UseFrameRateLimit ? 100 : 67); // ~15 Hz
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ChartBrowserError, exception);
        }
        finally
        {
            // Runs however the loop ends, so after it Dispose finds a null source and skips
            // Cancel.
            _toTicksCancellationTokenSource?.Dispose();
            _toTicksCancellationTokenSource = null;
        }
    }

    private void Browser_JavascriptUncaughException(object sender, JavascriptUncaughtExceptionEventArgs e)
    {
        // One known null-value error from bundled scripts is ignored; any other uncaught page
        // error is logged with its first stack frame, if any, and the page is reloaded without
        // copying settings.
        if (e.Message.Equals("Uncaught Error: Value is null", StringComparison.Ordinal) &&
            e.StackFrames.Length != 0 &&
            e.StackFrames[0].ScriptNameOrSourceUrl.Contains("bundles", StringComparison.Ordinal))
        {
            return;
        }

        ProgramCore.LogManager.Logging(AppNotification.ChartJSError,
            $"Error {e.Message} in {(e.StackFrames.Length != 0 ? e.StackFrames[0].ScriptNameOrSourceUrl + " Line: " + e.StackFrames[0].LineNumber.ToString(CultureInfo.InvariantCulture) + " Column: " + e.StackFrames[0].Column.ToString(CultureInfo.InvariantCulture) : string.Empty)}");

        RefreshBrowser();
    }

    private void OnConnection_OnStatusChanged(object sender, ConnectionStatus e)
    {
        if (UsedSymbol is null)
            return;

        // Only status changes from the combined socket wrapper whose owner hash matches the drawn
        // symbol flag the tick loop.
        if (sender is not CombinedWebSocketWrapper wrapper || UsedSymbol.GetHashCode() != wrapper.OwnerHash)
            return;

        SocketStateChanged = true;
    }

    private void Browser_OnUnhandledException(object sender, AsyncUnhandledExceptionEventArgs e)
    {
        ProgramCore.LogManager.Logging(AppNotification.ChartBrowserError, e.Exception);
        // Browser cleanup is posted to the UI thread instead of running in the exception handler.
        Dispatcher.UIThread.Post(DisposeBrowserIfNotUpdated);
    }

    private void DisposeBrowserIfNotUpdated()
    {
        if (ChartBrowser is null)
            return;

        // When there is no owner window or it cannot update its browser, the browser is disposed
        // and detached here.
        if (OwnerWindow is null || !OwnerWindow.UpdateBrowser())
        {
            ChartBrowser.Dispose();
            ChartBrowser = null;
        }
    }

    private void Browser_Initialized(object sender, EventArgs e)
    {
        // Registers the bus as soon as the browser is initialised; it is registered again when the
        // page reports that it has loaded.
        _browserBus.Register();
    }

    private void Browser_OnConsoleMessage(object sender, ConsoleMessageEventArgs e)
    {
        // The page signals the host through console text: DOCUMENT LOADED marks it ready, NEED
        // REFRESH and uncaught promise errors request a forced reload through the bus, and
        // point-handle errors are only logged; anything else is ignored.
        if (e.Message.Equals("DOCUMENT LOADED", StringComparison.Ordinal))
        {
            IsLoaded = true;
            _browserBus.Register();
            return;
        }

        if (e.Message.Equals("NEED REFRESH", StringComparison.Ordinal))
        {
            ProgramCore.BusService.SendMessage(this, this, new UpdateViewMessage(true));
            return;
        }

        if (e.Message.StartsWith("Uncaught (in promise) Error", StringComparison.Ordinal))
        {
            ProgramCore.BusService.SendMessage(this, this, new UpdateViewMessage(true));
            return;
        }

        if (e.Message.StartsWith("error on point handle", StringComparison.InvariantCultureIgnoreCase))
        {
            ProgramCore.LogManager.Logging(AppNotification.ChartJSConsole, e.Message);
        }
    }

    private void UpdateSymbol(bool subscribeDOMPart)
    {
        // Only a symbol change clears the tab percentage; a timeframe change keeps it.
        if (subscribeDOMPart)
            ChangePercent = null;

        // Runs before _bufferSymbol is replaced, since it treats that field as the previously
        // subscribed symbol.
        UpdatePercentSubscription();

        // The trade subscription and socket handler move from the held symbol to the new one, and
        // the new one subscribes only while connected; the second argument passes whether the
        // chart has no owner window.
        if (!Equals(_bufferSymbol, _symbol))
        {
            if (_bufferSymbol is not null)
            {
                _bufferSymbol.Owner.OnSocketStatusChanged -= OnConnection_OnStatusChanged;
                _bufferSymbol.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.Trades));
            }

            if (_symbol is not null && IsConnected)
            {
                _symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.Trades), OwnerWindow is null);
                _symbol.Owner.OnSocketStatusChanged += OnConnection_OnStatusChanged;
            }
        }

        // A disconnect drops the trade subscription with the provider's sockets; the status
        // handler goes with it, so the next connect attaches it once.
        if (_bufferSymbol is not null && !IsConnected)
            _bufferSymbol.Owner.OnSocketStatusChanged -= OnConnection_OnStatusChanged;

        // Holds the symbol only while connected, so a later reconnect finds a difference and
        // subscribes again.
        _bufferSymbol = IsConnected ? _symbol : null;

        // View and title are updated after the subscriptions, so UpdateView sees the current
        // connection state.
        UpdateView();
        UpdateTabTitle();
    }

    private void OnApplicationThemeChanged(object sender, EventArgs e)
    {
        // App theme changes recolour the tab percentage and the browser background, then update
        // the page.
        InitBackground();

        if (ChartBrowser is not null)
        {
            var backgroundColor = ColorsUtility.GetColor("main_bg");
            ChartBrowser.Settings.BackgroundColor = new CefColor(255, backgroundColor.R, backgroundColor.G, backgroundColor.B);
        }

        _browserBus.UpdateAppTheme();
    }

    private void OnChartThemeChanged(object sender, ChartThemeChangedEventArgs args)
    {
        if (ChartBrowser is null)
            return;

        // Redraws, rebuilds shown trades by switching ShowTrades off and on, which calls
        // CreateTrades twice, then clears the chart overrides kept in config.
        UpdateView();

        if (ShowTrades)
        {
            ShowTrades = false;
            ShowTrades = true;
        }

        ProgramCore.ConfigManager.Chart.TradingViewOverrides.Clear();
    }

    private void OnLanguageChanged(object sender, string a)
    {
        // A forced reload through the bus rebuilds the page after a language change.
        ProgramCore.BusService.SendMessage(this, this, new UpdateViewMessage(true));
    }

    private void General_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only time zone changes affect the chart.
        if (!string.Equals(e.PropertyName, "TimeZone", StringComparison.Ordinal))
            return;

        UpdateView();
    }

    private void Chart_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Switching tab price changes subscribes or unsubscribes the current symbol's watchlist
        // directly.
        if (string.Equals(e.PropertyName, "ShowPriceChangesInTab", StringComparison.Ordinal))
        {
            this.RaisePropertyChanged(nameof(ShowPriceChangesInTab));
            if (_symbol != null)
            {
                if (ProgramCore.ConfigManager.Chart.ShowPriceChangesInTab)
                    _symbol.Owner.SubscribeWatchlist([_symbol], true, false);
                else
                    _symbol.Owner.UnsubscribeWatchlist([_symbol], true, false);
            }
        }
        else if (string.Equals(e.PropertyName, "ShowExchangeIconInTab", StringComparison.Ordinal))
        {
            this.RaisePropertyChanged(nameof(ShowExchangeIconInTab));
            UpdateTabTitle();
        }
        else if (string.Equals(e.PropertyName, "LevelTranslation", StringComparison.Ordinal))
        {
            // Turning level translation on restores the drawn symbol's translation before levels
            // are re-sent; turning it off only re-sends the levels.
            if (ProgramCore.ConfigManager.Chart.LevelTranslation)
                UsedSymbol?.RestoreTranslation();

            _browserBus.UpdateSignalLevels();
        }
    }

    private void MessageTypeCheck(BusMessage message)
    {
        try
        {
            // Every message first retries a pending restore: while the chart has no symbol but
            // saved settings still carry a hash, the symbol is looked up once its exchange's
            // market data is connected. This completes the restores that RestoredSettings leaves
            // pending.
            if (_restoredSettings is not null && _symbol is null && !string.IsNullOrWhiteSpace(_restoredSettings.SymbolHash))
            {
                var exchangeType = _restoredSettings.Exchange.FromDescription<ExchangeType>();
                var exchange = exchangeType.HasValue
                    ? TradingCore.ExchangeStorage[exchangeType.Value]
                    : null;

                if (exchange is { MarketDataProvider.Status: ConnectionStatus.Connected })
                {
                    var hash = !string.IsNullOrWhiteSpace(_restoredSettings.SymbolHash)
                        ? int.Parse(_restoredSettings.SymbolHash, CultureInfo.InvariantCulture)
                        : (int?)null;

                    if (hash.HasValue)
                    {
                        Symbol = exchange.SymbolStorage[hash.Value];

                        // Bitget Braroro symbols are redirected to the plain Bitget storage on
                        // restore.
                        if (Symbol is not null &&
                            Symbol.Exchange == ExchangeType.BitgetBraroro)
                            Symbol = TradingCore.ExchangeStorage[ExchangeType.Bitget].SymbolStorage[Symbol.Name, Symbol.Type];

                        // As in RestoredSettings, the saved connection wins over the default;
                        // clearing the hash ends the retries, and a live page is reloaded for the
                        // restored symbol.
                        _ = Guid.TryParse(_restoredSettings.ActiveConnection, out var id);
                        ActiveConnection = exchange.UserConnections.FirstOrDefault(x => x.ID == id) ??
                                           exchange.DefaultExchangeUserConnection;
                        _restoredSettings.SymbolHash = string.Empty;

                        if (ChartBrowser is not null)
                            RefreshBrowser();
                    }
                }
            }

            // Chart type and Oi style messages the chart sent itself are skipped, so a change made
            // here is not applied twice.
            if (message.Value is SetChartTypeMessage chartTypeMessage &&
                !ReferenceEquals(message.Sender, this))
            {
                ChartBrowser?.ExecuteJavaScript($"window.setChartType({chartTypeMessage.ChartType})");
                return;
            }

            if (message.Value is OverrideMessage overrideMessage)
            {
                _browserBus.ApplyOverride(overrideMessage.Key, overrideMessage.Value);
                return;
            }

            if (message.Value is SeriesSettings seriesSettings)
            {
                _browserBus.ApplyCandleStyle(seriesSettings);
                return;
            }

            if (message.Value is OiStyleMessage && !ReferenceEquals(message.Sender, this))
            {
                _browserBus.ApplyOiStyle();
                return;
            }

            // Account trades are drawn only for the symbol on the page; a message without a trade
            // rebuilds all trades.
            if (message.Sender is ExchangeAccount && message.Value is TradeMessage tradeMessage)
            {
                if (ActiveConnection is not null && UsedSymbol is not null)
                {
                    if (tradeMessage.Trade is not null)
                    {
                        if (!tradeMessage.Trade.Symbol.Equals(UsedSymbol))
                            return;
                        _browserBus.AddTrade(tradeMessage.Trade);
                    }
                    else
                        _browserBus.CreateTrades();
                }

                return;
            }

            // Market data status matters only for this chart's exchange and only when the symbol
            // exists in its storage. Connected or Disconnecting updates IsConnected and the
            // subscriptions, a connect also rebuilds trades, and other states are ignored.
            if (message.Sender is ITradingSystem && message.Value is ExchangeMarketDataConnectionStatusMessage statusMessage)
            {
                var provider = statusMessage.Provider;
                var connectionStatus = statusMessage.ConnectionStatus;
                var needUpdate = false;
                var exchange = TradingCore.ExchangeStorage[provider.Exchange.Type];
                if (_symbol is not null)
                {
                    needUpdate = provider.Exchange.Type == _symbol.Exchange && exchange.SymbolStorage[_symbol.Name, _symbol.Type] != null;
                }

                if (!needUpdate)
                    return;

                switch (connectionStatus)
                {
                    case ConnectionStatus.Connected or ConnectionStatus.Disconnecting:
                        IsConnected = connectionStatus == ConnectionStatus.Connected;
                        UpdateSymbol(subscribeDOMPart: true);

                        if (!IsConnected)
                            return;

                        _browserBus.CreateTrades();
                        break;
                    default:
                        return;
                }

                return;
            }

            if (message.Value is UpdateViewMessage updateViewMessage)
            {
                // A forced message copies the current layout into _restoredSettings before
                // reloading.
                if (_symbol is not null && ChartBrowser is not null)
                    RefreshBrowser(updateViewMessage.Force);
            }
            else if (message.Sender is ILinkSender linkSender &&
                     message.Value is SymbolLinkMessage symbolLinkMessage &&
                     LinkUtility.CheckLinkSenderID(LinkedSenderID, linkSender.SenderID, symbolLinkMessage.IsRaisedByActiveWindow))
            {
                // Reached when the sender passes LinkUtility's check against LinkedSenderID. A
                // null symbol saves the current layout into _leftLayout; the next real symbol puts
                // it back into RestoredSettings before switching.
                var symbol = symbolLinkMessage.Symbol;
                var connection = symbol != null
                    ? symbolLinkMessage.ActiveConnection ?? TradingCore.ExchangeStorage[symbol.Exchange].DefaultExchangeUserConnection
                    : null;

                if (symbol is null)
                    _leftLayout = ChartSaveSettings.GetLayout(this);
                else if (RestoredSettings != null && !string.IsNullOrWhiteSpace(_leftLayout))
                {
                    RestoredSettings.Layout = _leftLayout;
                    _leftLayout = string.Empty;
                }

                UpdateSymbol(new SelectedSymbolArgs(connection, symbol));
            }
            else if (message.Value is BannedStatusMessage bannedMessage)
            {
                // A ban snapshots the current layout into RestoredSettings before the page
                // reloads.
                if (bannedMessage.IsBanned)
                    CopyFrom(this);

                RefreshBrowser();
            }
            else if (message.Value is BatchTickersMessage batchTickersMessage)
            {
                // The percentage comes from the batch entry for this chart's symbol; batches
                // without one change nothing.
                if (_symbol is not null &&
                    batchTickersMessage.Updates.TryGetValue(Symbol, out var ticker))
                    ChangePercent = ticker.PriceChangePercent;
            }
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception);
        }
        finally
        {
            // Runs after every message, including those that return early.
            Thread.Sleep(_symbol is not null
                ? 1 //Искусственная задержка нужна для борьбы с OOM при загрузке большого количества вкладок
                : 10); //При переключении текеров надо замедлять отрисовку чтобы не было повтора строк со свечами
        }
    }

    private void Connection_OnStatusChanged(object sender, StatusChangedEventArgs e)
    {
        // Trades are rebuilt on every status change of the active connection.
        _browserBus.CreateTrades();
    }

    private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only colour edits matter; the brush is rebuilt on the UI thread as in the
        // ActiveConnection setter, here with Post.
        if (!string.Equals(e.PropertyName, "Color", StringComparison.Ordinal))
            return;

        var color = Colors.Transparent;

        if (_activeConnection?.Settings is IUserConnectionSettings connectionSettings)
            color = new Color(connectionSettings.Color.A, connectionSettings.Color.R, connectionSettings.Color.G, connectionSettings.Color.B);

        Dispatcher.UIThread.Post(() =>
        {
            _connectionColor = new SolidColorBrush(color);
            this.RaisePropertyChanged(nameof(ConnectionColor));
        });
    }

    private void OnLevelAdded(object sender, PriceLevelEventArgs e)
    {
        // Only levels that TradingViewSignalLevels.IsChartLevel accepts trigger a re-send of the
        // signal levels.
        if (e.Level is not PriceLevel priceLevel || !TradingViewSignalLevels.IsChartLevel(priceLevel))
            return;

        _browserBus.UpdateSignalLevels();
    }

    private void OnLevelChanged(object sender, PriceLevelsChangedEventArgs e)
    {
        if (!TradingViewSignalLevels.IsChartLevel(e.ChangedLevel))
            return;

        _browserBus.UpdateSignalLevels();
    }

    private void OnLevelsRemoved(object sender, PriceLevelsEventArgs e)
    {
        // A null list counts as nothing removed.
        if (e.Levels?.Exists(static level => level is PriceLevel priceLevel && TradingViewSignalLevels.IsChartLevel(priceLevel)) ?? false)
            _browserBus.UpdateSignalLevels();
    }

    private void DrawingsOnOnDrawingObjectAdded(object sender, DrawingObjectsAddedEventArgs e)
    {
        // Drawing events are forwarded only after the page has its data; earlier ones are dropped.
        if (!_browserBus.LoadedData)
            return;

        _browserBus.NewLevel(e.AddedDrawing, true);
    }

    private void DrawingsOnOnDrawingObjectRemoved(object sender, DrawingObjectsRemovedEventArgs e)
    {
        if (!_browserBus.LoadedData)
            return;

        _browserBus.RemoveLevel(e.RemovedDrawings);
    }

    private void DrawingsOnOnDrawingObjectChanged(object sender, DrawingObjectsChangedEventArgs e)
    {
        if (!_browserBus.LoadedData)
            return;

        _browserBus.UpdateLevel(e.NewValue);
    }

    private void UpdateTimeFrame()
    {
        // Picks the largest supported interval not above the current one, else the smallest
        // supported. For example, with 5m, 15m and 1h supported, 30m becomes 15m and 1m becomes
        // 5m; nothing changes when the list is empty or already contains the value.
        if (SupportedIntervalTypes.Count == 0 || SupportedIntervalTypes.Contains(TimeFrame))
            return;

        var oldInterval = TimeFrame;
        var newIntervalTypes = SupportedIntervalTypes.Where(t => t <= oldInterval).ToList();
        TimeFrame = newIntervalTypes.Count > 0 ? newIntervalTypes.Max() : SupportedIntervalTypes.Min();
    }

    private void InitBackground()
    {
        // A null percentage counts as zero and gets the neutral text brush; negative values get
        // red and positive values green.
        var sign = Math.Sign(ChangePercent.GetValueOrDefault());
        SolidColorBrush brush;

        switch (sign)
        {
            case -1:
                brush = ColorsUtility.GetBrush("text_red_brush");
                break;
            case 1:
                brush = ColorsUtility.GetBrush("text_green_brush");
                break;
            default:
                brush = ColorsUtility.GetBrush("text_01_brush");
                break;
        }

        ChangePercentBrush = brush;
    }

    #endregion

    #region ExchangeStorage handlers

    private void OnPriceLevelReset(object sender, PriceLevelEventArgs e)
    {
        // A reset for this chart's symbol acknowledges its alerts through Activate.
        if (!e.Symbol.Equals(Symbol))
            return;

        Activate();
    }

    private void OnPriceLevelAlerted(object sender, PriceLevelEventArgs e)
    {
        // Silent alerts and other symbols are ignored; both this chart's tab and the owning tab
        // document go into the alerted state.
        if (e.IsSilentForUser || !e.Symbol.Equals(Symbol))
            return;

        var drawingsStorage = Symbol?.Drawings;
        if (drawingsStorage is null)
            return;

        _alternateActiveConnection = true;
        _tab?.SetAlertedState(drawingsStorage);

        var alertTab = DockFactory.FindOwner<TabDocumentViewModel>(this);
        alertTab?.SetAlertedState();
    }

    #endregion

    #region SymbolStorage handlers

    private void SymbolsManager_OnListing(object sender, ListingEventArgs e)
    {
        if (!e.Symbol.Equals(Symbol))
            return;

        // A listing event for this chart's symbol refreshes its pre-trading flag.
        IsPreTradingMode = Symbol?.Status == TradeStatus.PreTrading;
    }

    #endregion

    #region Trades handlers

    private void MenuItem_OnDetachedFromVisualTree(object sender, VisualTreeAttachmentEventArgs e)
    {
        // Undoes the three subscriptions GetLinkMenuItem made for the item.
        if (sender is not ContextMenuItem menuItem)
            return;

        menuItem.PointerEntered -= psi_PointerEntered;
        menuItem.PointerExited -= psi_PointerExited;
        menuItem.DetachedFromVisualTree -= MenuItem_OnDetachedFromVisualTree;
    }

    private void psi_PointerEntered(object sender, PointerEventArgs e)
    {
        if ((sender as Control)?.Tag is not ILinkSender linkSender)
            return;

        // When the sender lives in another tab document, that tab is highlighted too; the sender
        // itself is highlighted either way.
        var current = DockFactory.FindOwner<TabDocumentViewModel>(this);
        var another = DockFactory.FindOwner<TabDocumentViewModel>(linkSender as IDockable);

        if (!ReferenceEquals(current, another))
        {
            another?.AlertTab?.HighlightTab(true);
            linkSender.Highlight(true);
            return;
        }

        linkSender.Highlight(true);
    }

    private void psi_PointerExited(object sender, PointerEventArgs e)
    {
        if ((sender as Control)?.Tag is not ILinkSender linkSender)
            return;


        // Mirror of psi_PointerEntered, removing the same highlights.
        var current = DockFactory.FindOwner<TabDocumentViewModel>(this);
        var another = DockFactory.FindOwner<TabDocumentViewModel>(linkSender as IDockable);

        if (!ReferenceEquals(current, another))
        {
            another?.AlertTab?.HighlightTab(false);
            linkSender.Highlight(false);
            return;
        }

        linkSender.Highlight(false);
    }

    #endregion

    #region SymbolManager handlers

    private void SymbolsManager_OnSymbolSizesChanged(object sender, SymbolSizesChangedEventArgs e)
    {
        var symbol = Symbol;
        if (symbol is null)
            return;

        if (e.Symbol.Equals(symbol))
        {
            // The resolver entry is keyed by exchange description, a space and the symbol title;
            // it is refreshed before the page reloads with its layout kept.
            if (TradingViewSymbol.ResolverMap.TryGetValue($"{symbol.Exchange.GetDescription()} {symbol.Title}", out var resolverSymbol))
                resolverSymbol.UpdateBySymbol(Symbol);

            RefreshBrowser(true);
        }
    }

    #endregion

    #region Symbol drawings handlers

    private void UnsubscribeSymbolDrawings()
    {
        // Mirrors the subscriptions made in the Symbol setter and must run while _symbol still
        // names the old symbol.
        if (_symbol == null)
            return;
        _symbol.Drawings.OnDrawingObjectAdded -= DrawingsOnOnDrawingObjectAdded;
        _symbol.Drawings.OnDrawingObjectsRemoved -= DrawingsOnOnDrawingObjectRemoved;
        _symbol.Drawings.OnDrawingObjectChanged -= DrawingsOnOnDrawingObjectChanged;
        _symbol.Drawings.OnAnimateResetRaised -= DrawingsOnOnAnimateResetRaised;

        _symbol.PriceLevels.OnLevelAdded -= OnLevelAdded;
        _symbol.PriceLevels.OnLevelChanged -= OnLevelChanged;
        _symbol.PriceLevels.OnLevelsRemoved -= OnLevelsRemoved;

        var exchange = TradingCore.ExchangeStorage[_symbol.Exchange];
        exchange.UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
        if (!exchange.IsBraroro)
            TradingCore.ExchangeStorage.GetBraroro(_symbol.Exchange).UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
    }

    private void DrawingsOnOnAnimateResetRaised(object sender, EventArgs e)
    {
        // Ends the alerted state that SetupTab would otherwise replay once the drawings' animation
        // is reset.
        _alternateActiveConnection = false;
        _tab?.ResetAlertedState();
    }

    #endregion

    #region ConnectionStorage collection handlers

    private void UserConnections_OnCollectionChanged(object sender, UserConnectionsUpdatedEventArgs e)
    {
        // Other change types are ignored.
        switch (e.ChangingType)
        {
            case CollectionChangesType.Added:
                OnConnectionStorageAdded(e);
                break;
            case CollectionChangesType.Removed:
                OnConnectionStorageRemoved(e);
                break;
        }
    }

    /// <summary>
    /// A newly added connection is adopted only while none is active. A new Braroro connection
    /// moves the chart to the Braroro copy of the symbol.
    /// </summary>
    private void OnConnectionStorageAdded(UserConnectionsUpdatedEventArgs e)
    {
        if (ActiveConnection != null)
            return;

        // Read once, so all checks below use the same symbol.
        var symbol = _symbol;

        if (symbol is null)
            return;

        if (e.Sender.Type == symbol.Exchange)
            ActiveConnection = e.Sender;
        else
        {
            var exchange = TradingCore.ExchangeStorage[e.Sender.Type];
            // The chart moves only when the Braroro exchange is rooted at the symbol's exchange
            // and that exchange already has connections.
            if (exchange.IsBraroro && exchange.RootType == symbol.Exchange &&
                TradingCore.ExchangeStorage[symbol.Exchange].UserConnections.HasConnections)
                Symbol = exchange.SymbolStorage[symbol.Name, symbol.Type];
        }
    }

    /// <summary>
    /// Removing the active connection, or any connection when none is active, falls back to the
    /// exchange default. When a Braroro exchange runs out of connections, the chart moves to the
    /// root exchange's symbol.
    /// </summary>
    private void OnConnectionStorageRemoved(UserConnectionsUpdatedEventArgs e)
    {
        var type = e.Sender.Type;
        Symbol symbol;
        IExchange exchange;

        // Removals from other exchanges are ignored, and so is any removal while the chart has no
        // symbol.
        if (type != Symbol?.Exchange)
            return;

        if (Symbol is not { } value)
            return;

        symbol = value;

        if (ActiveConnection is not null && e.Sender != ActiveConnection)
            return;

        exchange = TradingCore.ExchangeStorage[e.Sender.Type];
        // Moving back sets the root exchange's symbol first and then that exchange's default
        // connection.
        if (exchange.IsBraroro && !exchange.UserConnections.HasConnections)
        {
            exchange = TradingCore.ExchangeStorage[exchange.RootType];
            Symbol = exchange.SymbolStorage[symbol.Name, symbol.Type];
            ActiveConnection = exchange.DefaultExchangeUserConnection;
        }
        else
            ActiveConnection = exchange.DefaultExchangeUserConnection;
    }

    #endregion

    #region Supported interval type update

    private void UpdateSupportedIntervalTypes()
    {
        // The list object is cleared and refilled in place, so SupportedIntervalTypes always
        // returns the same instance.
        _supportedIntervalTypes.Clear();

        if (_symbol is not null)
            _supportedIntervalTypes.AddRange(TradingCore.ExchangeStorage[_symbol.Exchange].GetSupportedTimeframe(_symbol.Type));
    }
    #endregion
}
