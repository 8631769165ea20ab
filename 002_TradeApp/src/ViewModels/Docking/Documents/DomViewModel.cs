/*
 * Declares the state of a partial view model class that implements many listener, sender and
 * provider interfaces, along with static members shared by the whole process. Per-instance fields
 * hold locks, a ring buffer of order book updates, channels of bus messages, tickers and ticks,
 * SkiaSharp paints, fonts and typefaces, Avalonia brushes, cancellation sources and many flags and
 * counters. Static fields hold two deferred executors, cached settings and the one
 * IndicatorWindow. The static constructor runs once for the type, after the static field
 * initializers. It loads the Obsidian theme resources, passes them to ApplyThemeSpecificDefaults
 * and builds that shared window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using ReactiveUI;
using SkiaSharp;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Configuration;
using TradeApp.Core.Data;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Elements;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Quotes;
using TradeApp.Windows.DOM.Indicators;
using ThemeType = TradeApp.Models.Configuration.App.Enums.ThemeType;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel :
    RenderContextBase,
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
    ITickListener,
    IOrderBookListener,
    IOrderListener,
    IPositionListener,
    IBannedStatusListener,
    IBatchTickersListener,
    IFundingInfoListener,
    IMarkPriceListener,
    IAuctionInfoListener,
    IPropBraroroPortfolioListener
{
    /// <summary>
    /// This field is static readonly and is assigned only in the static constructor, so every
    /// instance of this class reads the same window object, and that object exists before the first
    /// instance is built.
    /// </summary>
    internal static readonly IndicatorWindow IndicatorWindow;

    /// <summary>
    /// This executor is static, so one instance is shared by every view model of this type. It is
    /// built with the argument 2000, and the scale executor below is built with 500.
    /// </summary>
    internal static readonly DeferredExecutor SaveGlobalExecutor
        = new(2000);

    internal static readonly DeferredExecutor ScaleSyncExecutor
        = new(500);

    /// <summary>
    /// A single static VisibleQuotes instance is created during type initialization and shared by
    /// every instance, unlike the per-instance _visibleQuotes and _previousVisibleQuotes fields.
    /// </summary>
    private static readonly VisibleQuotes EmptyVisibleQuotes = new();

    private readonly Dictionary<AppNotification, int> _notificationCounters = new();

    /// <summary>
    /// This field and the other readonly fields without initializers (_scaleStep, _newLock,
    /// _ordersLock, _points, _largePrintScheduler) can be assigned only by a constructor of this
    /// class. They keep their default value (null or 0) until a constructor assigns them.
    /// </summary>
    private readonly RingBuffer<OrderBookUpdate> _orderBookUpdates;

    private readonly double _scaleStep;

    private readonly Lock _newLock;

    private readonly Lock _ordersLock;

    private readonly List<SKPoint> _points;

    /// <summary>
    /// These two locks get their value from a field initializer, unlike _newLock and _ordersLock,
    /// so they are non-null as soon as an instance exists.
    /// </summary>
    private readonly Lock _priceWidthOffsetLock = new();

    private readonly Lock _timestampLock = new();

    private readonly LargePrintNotificationScheduler _largePrintScheduler;

    private SKPoint[] _pathPointsBuffer;

    private CancellationTokenSource _processRecentHighlightsCts;

    private CancellationTokenSource _processDismissedHighlightsCts;

    /// <summary>
    /// Volatile means that a write to this flag from one thread is seen by a later read on another
    /// thread without caching. _newVisualsDisposed below has the same modifier.
    /// </summary>
    private volatile bool _newVisualsCreated;

    private Symbol _symbol;

    private bool _isSymbolChanging;

    private Symbol _previousSymbol;

    private long _minimumVisibleTimestamp;

    /// <summary>
    /// This field starts at long.MaxValue instead of the default 0, and _cachedMarkPriceTimestamp
    /// starts at long.MinValue. A check against either sentinel can therefore tell an unset cache
    /// apart from a stored timestamp of zero.
    /// </summary>
    private long _cachedMinimumVisibleTimestamp = long.MaxValue;

    private decimal? _currentFixedPriceWidth;

    private bool _isFixedPriceWidthOffsetFull;

    private bool _fixedPriceWidthImmediateRefresh;

    private bool _cachedIsCandle;

    private bool _isLoaded;

    private string _lastSettingsName;

    private Guid _lastSettingsOpenedId;

    private SymbolLayout _lastSymbolLayout;

    private long _updatedPriceTimestamp;

    private volatile bool _newVisualsDisposed;

    /// <summary>
    /// This flag defaults to true, so a new instance starts in the state where global settings are
    /// saved.
    /// </summary>
    private bool _isSaveGlobalSettings = true;

    private Guid _currentSettingsId;

    private bool _windowIsActive;

    private int _slowLoadingCounter;

    private bool _isDomWindowOpened;

    private bool _restorePrice;

    private bool _isMiddleClick;

    private bool _collectionChanged;

    private OrdersSumType _ordersSumType;

    private bool _isWhiteTheme;

    private DOMGridPriceMode _gridPriceMode;

    private byte _catchingCorrectionCounter;

    private string _priceFormat;

    private CalculateAveragePriceType _calculateAveragePriceType;

    private ProfitDisplayType _profitDisplayType;

    private VolumeDisplayType _volumeDisplayType;

    private bool _isPositionOpened;

    private decimal _positionVolume;

    private decimal _positionAveragePrice;

    private bool _sortAsc;

    private long _timestamp;

    private string _lastPriceText;

    private string _lastVolumeText;

    private string _positionText;

    private string _profitText;

    private VisibleQuotes _visibleQuotes;

    private long _cachedMarkPriceTimestamp = long.MinValue;

    private long _lastUpdateTimestamp;

    private int _visibleRowsCount;

    private VisibleQuotes _previousVisibleQuotes;

    private Symbol _pendingSymbol;

    private long _pendingSymbolTimestamp;

    private VisibleQuotes[] _visibleQuotesPool;

    private int _visibleQuotesBufferIndex;

    private bool _isScrolling;

    private int _scrollOffset;

    private int _centerRow;

    private int _firstVisibleRow;

    private int _lastVisibleRow;

    private int _rowHeight;

    private bool _autoCenter;

    private bool _isDragging;

    private bool _isResizing;

    private bool _isFocused;

    private DOMTab _owner;

    private bool _isClosed;

    private CancellationTokenSource _autoCenterCts;

    private CancellationTokenSource _scrollCts;

    private long _lastScrollTimestamp;

    private bool _isPriceSelected;

    private bool _isPriceHovered;

    private decimal? _selectedPrice;

    private CancellationTokenSource _selectedPriceCts;

    private bool _isHoverPriceLocked;

    private decimal? _hoverPrice;

    private HashSet<long> _highlightedIds;

    private long _lastHighlightTimestamp;

    private long _lastDismissTimestamp;

    private EventHandler<Symbol> _symbolChanged;

    /// <summary>
    /// This field and the two flags below are static, so a value set through one instance is seen
    /// by every other instance of the class.
    /// </summary>
    private static IndicatorState _indicatorSettingsCache;

    private static bool _isNeedToRebuildResourcesCache;

    private static bool _isNeedToRebuildPerSymbolResourcesCache;

    private bool _isDOMScalesDisplayed;

    private ReactiveCommand<string, Unit> _switchScaleTypeCommand;

    private List<Order> _tempOrdersWithoutPriceUpdateList = [];

    private AllClusters _allClusters;

    private DealsFeed _dealsFeed;

    private int _msTimerCounterPriceWidthOffset;

    private long _lastDrawnTimestamp;

    private Control _domMainCanvas;

    private int _initialRows;

    private int _requestedBidw2;

    private VisualSettings _visualSettings;

    private int _smoothnessCurrentRows;

    private int _prevValue;

    /// <summary>
    /// This field starts at -1 rather than 0, so a value of 0 is a real assigned value and not just
    /// the default.
    /// </summary>
    private int _useDefault = -1;

    private int _hasBlank;

    private int _rowsDelta;

    private SKPaint _basePriceParamsPaint;

    private SKPaint _buttonsCirclePaint;

    private SKPaint _buttonsLoCircleTextPaint;

    private SKFont _buttonsCircleFont;

    private SKPaint _buttonsCirclePositionLineSegmentPaint;

    /// <summary>
    /// These three channels are not readonly and have no initializer. They stay null until assigned
    /// and can be replaced with new channels later.
    /// </summary>
    private Channel<BusMessage> _messages;

    private Channel<Ticker> _tickerBuffer;

    private Channel<Tick> _tickBuffer;

    private long _currentValueV2;

    private Symbol _copyData;

    private SymbolFilterType _typeDisplayed;

    private long _windowFrameRate;

    private long _currentValueC;

    private long _requestedBidv2;

    private long _currentValueBw;

    private IExchangeUserConnection _currentUser;

    private SolidColorBrush _borderColor;

    private TimeFrame _volumesBarTimeframe;

    private string _newVolumesBarTimeframeText;

    private int _groupIndex;

    private int _currentPath;

    private bool _showVictoriaAtLimitZoom;

    private bool _fontsCreated;

    private bool _showUnformedCandle;

    private DealsSettings _dealsSettings;

    private bool _updateTabsListColors;

    private SymbolsSelectorViewModel _symbolsSelectorEx;

    private bool _isWrong;

    private bool _isOrdersTabSortList;

    private DOMUserConfig _currentConfig;

    /// <summary>
    /// These strings start as empty strings rather than null, so reading their Length or
    /// concatenating them works before the first assignment.
    /// </summary>
    private string _stopLastTriggerName = "";

    private string _currentSpread = "";

    private string _currentOrderAsset = "";

    private string _quoteMainCurrency = "";

    private string _quoteAlternativeCurrency = "";

    /// <summary>
    /// The cache key is a five-part value tuple, so two requests share one SKPaint only when all
    /// five parts are equal. For example, stroke widths 1.0f and 1.5f with the same color produce
    /// two separate entries. ConcurrentDictionary permits lookups and inserts from several threads
    /// at once.
    /// </summary>
    private readonly ConcurrentDictionary<(SKColor color, float strokeWidth, float pathEffect1, bool antialias, int typeInt), SKPaint> _strokePaintsCache = [];

    private readonly ConcurrentDictionary<(SKColor color, float fontSize, string fontFamily, int fontStyle, SKFontStyleSlant slant), SKPaint> _textFontsCache = [];

    private readonly ConcurrentDictionary<(SKColor color, float fontSize, bool antialias), SKPaint> _textPaintsCache = [];

    private readonly ConcurrentDictionary<long, SKPaint> _selectedSelectionBorderPaintsCache = [];

    /// <summary>
    /// These statics, including the _savedSettings list created empty at type initialization, hold
    /// one value for the whole process, shared by every instance.
    /// </summary>
    private static VisualSettings _currentVisualSettings;

    private static int _currentRows;

    private static bool _areTabsColored;

    private static bool _addNullRanges;

    private static bool _displayOrderBtns;

    private static AvaloniaList<VisualSettings> _savedSettings = [];

    private int _scaleRequested;

    /// <summary>
    /// These display flags default to true, so the related elements are shown until a setting turns
    /// them off. _showBarsVolumesLabels starts false.
    /// </summary>
    private bool _volumesDisplayed = true;

    private bool _showBarsVolumes = true;

    private bool _showVolumesColoredBars = true;

    private bool _showMaximumLineInDegree = true;

    private bool _showBarsVolumesLabels;

    private SKTypeface _domFontTypeface;

    private SKTypeface _hotKeysFontTypeface;

    private SKTypeface _defaultFontTypeface;

    private SKTypeface _cdFontTypeface;

    /// <summary>
    /// The previous font file paths start as string.Empty instead of null, so they can be compared
    /// with a new path without a null check.
    /// </summary>
    private string _previousDomFontFilePath = string.Empty;

    private string _previousHotkeysFontFontFilePath = string.Empty;

    private string _previousDefaultFontFontFilePath = string.Empty;

    private string _previousCdFontFontFilePath = string.Empty;

    private bool _previousDomFontHasWorking;

    private bool _previousHotkeysFontHasWorking;

    private bool _previousDefaultFontHasWorking;

    private bool _previousCdFontHasWorking;

    /// <summary>
    ///     Active <see cref="VisualOrder" /> orders.
    /// </summary>
    private Dictionary<int, VisualOrder> _visualOrders = new(100);

    private bool _alertChecked;

    private string _lastCustomAlertSoundPath;

    /// <summary>
    /// This flag starts true, so the first pass that checks it treats order visuals as needing to
    /// be recreated.
    /// </summary>
    private bool _forceRecreateOrderVisuals = true;

    private bool _hotkeysBindedTo;

    private bool _updateTimeframeListClusters = true;

    private bool _ordersChanged;

    private bool _positionsChanged;

    private bool _tradesChanged;

    private List<int> _forceRecreateTaskIds = [];

    private List<int> _forceRecreateTaskIdsRemove = [];

    private decimal _pendingNewVisualId;

    private long _pendingNewVisualIdNid;

    private decimal _sourceItemVolume;

    private decimal _targetItemVolume;

    private int _anchorOrderId;

    private bool _qcRequested;

    private bool _isOrderBookReady;

    private bool _isOrderBookReset;

    private int _orderBookResetCounter;

    private Dictionary<long, BidRange> _bidRanges = [];

    private Dictionary<long, AskRange> _askRanges = [];

    /// <summary>
    /// This is a plain object used as a monitor lock, separate from the System.Threading.Lock
    /// fields above. Code must lock the same object that other writers of the guarded fields lock.
    /// </summary>
    private readonly object _orderInfoLock = new();

    private long _mergedBidsCount;

    private long _totalBidsCount;

    private long _mergedAsksCount;

    private long _totalAsksCount;

    private byte _qc;

    private List<long> _foundBidIds = [];

    private List<long> _foundAskIds = [];

    private bool _isMaxFixedPriceWidthReached;

    private decimal? _maxFixedPriceWidth;

    private decimal? _minFixedPriceWidth;

    private bool _isScaleChanged;

    private SolidColorBrush _apiIconBrush;

    private SolidColorBrush _apiIconBackgroundBrush;

    private bool _isApiIconVisible;

    private SvgImage _apiIcon;

    private object _apiIconTooltip;

    private DOMScalesViewMode _scalesViewMode;

    private uint _buyColorValue;

    private bool _isColorsInverted;

    private uint _sellColorValue;

    private SolidColorBrush _buyBrush;

    private SolidColorBrush _sellBrush;

    private SolidColorBrush _neutralBrush;

    private SolidColorBrush _headerBrush;

    private SolidColorBrush _backgroundBrush;

    private bool _isFullScreen;

    private string _fullScreenTitle;

    private string _fullScreenSubtitle;

    private DOMFullScreenWindow _fullScreenWindow;

    private bool _isFullScreenWindowOpened;

    private DomRenderOptions _renderOptions;

    /// <summary>
    /// This initializer runs once for each instance, so it records the local time at which that
    /// view model was constructed.
    /// </summary>
    private DateTime _lastProcessingTime = DateTime.Now;

    /// <summary>
    /// The runtime runs this constructor once, before the first instance is created or a static
    /// member is accessed. The static field initializers above have already run by then. If this
    /// constructor throws, the type cannot be used and later accesses raise
    /// TypeInitializationException.
    /// </summary>
    static DomViewModel()
    {
        // The theme resources are fetched for Obsidian and passed to ApplyThemeSpecificDefaults
        // together with both Obsidian enum values. Because this is in the static constructor, the
        // call runs once per process, before any instance exists.
        var resources = ThemesManager.GetResources(ThemeType.Obsidian);
        ApplyThemeSpecificDefaults(DOMThemeType.Obsidian, ThemeVariants.Obsidian, resources);

        // With a Manual startup location the window is placed at its Position value rather than
        // centered. With ShowActivated set to false, showing the window does not give it
        // activation.
        IndicatorWindow = new IndicatorWindow
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowActivated = false
        };
    }
}
