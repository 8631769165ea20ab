using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using System.Threading.Channels;
using Avalonia.Controls;
using ReactiveUI;
using Braroro.Enums;
using TradeApp.Core.Bus;
using SkiaSharp;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Controls.Render;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Settings;
using Braroro.Utils;
using System.Threading;
using TradeApp.TradingSystem.Braroro.OpenInterest;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// State the pieces of the chart view model read and write that none of them declares: the backing
/// fields of their properties and the fields their methods share.
/// </summary>
internal sealed partial class ChartViewModelNew
{
    private Symbol? _symbol;
    private List<Trade>? _trades;
    private SymbolFilterType _symbolFilterType;
    private string? _symbolTypeTitle;
    private Braroro.Enums.KlineIntervalType _timeFrame = Braroro.Enums.KlineIntervalType.OneMinute;
    private SolidColorBrush? _connectionColor;
    private TradeApp.TradingSystem.Interfaces.IExchangeUserConnection? _activeConnection;
    private SymbolsSelectorViewModel? _symbolsSelectorViewModel;
    private bool _isHotkeysBlocked;
    private bool _isLoaded;
    private bool _isConnected;
    private string? _linkedSenderId = string.Empty;
    private string? _tabGroupSlot;
    private readonly List<Braroro.Enums.KlineIntervalType> _supportedIntervalTypes = new();
    /// <summary>
    /// Paints are cached by their settings, so equal settings share one SKPaint.
    /// ConcurrentDictionary lets several threads look up and add entries at once.
    /// </summary>
    private readonly ConcurrentDictionary<long, SKPaint> _blendPaints = new();
    /// <summary>
    /// The whole tuple is the key, so paints that differ in any one of its five values are separate
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<(SkiaSharp.SKColor, float, float,
        bool, int), SKPaint> _drawPaints = new();
    private readonly ConcurrentDictionary<(SkiaSharp.SKColor, float, string,
        int, SkiaSharp.SKFontStyleSlant), SKPaint> _textPaints = new();
    private readonly ConcurrentDictionary<(SkiaSharp.SKColor, float, bool),
        SKPaint> _fillPaints = new();
    /// <summary>
    /// These statics are shared by every open chart. A value set through one chart is seen by all
    /// of them.
    /// </summary>
    private static UpdateAllVolumesMessage? _updateAllVolumesMessage;
    private static UpdateAllOpenInterestMessage? _updateAllOpenInterestMessage;
    /// <summary>
    /// Filled once by LoadSpacing; null means not loaded yet.
    /// </summary>
    private static Dictionary<int, List<int[]>>? _spacingDict;
    private static List<int>? _spacingIndexes;
    /// <summary>
    /// Starts as an empty list rather than null, so it can be enumerated before any user theme is
    /// added.
    /// </summary>
    private static AvaloniaList<ThemeSettings>? _userThemes = [];
    private bool _socketStateChanged;
    private int _visibleCount;
    private bool _useMagnet;
    private EditPanelSettings _editPanelSettings;
    private decimal _visibleMinPrice;
    private decimal _visibleMaxPrice;
    private bool _hasData;
    private decimal _visibleMinVolume;
    private decimal _visibleMaxVolume;
    private long _lastVisibleTime = -10;
    private long _actualLastVisibleTime;
    // A new chart starts at the width that a double click on the time bar resets to (TimeBarArea).
    private int _currentIndexWidth = 7;
    private int _spacingIndex;
    private bool _isPreTradingMode;
    private decimal? _changePercent;
    private SolidColorBrush? _changePercentBrush;
    private bool _showPriceChangesInTab = true;
    private bool _needResetScale;
    private VChartFullScreenWindow? _fullScreenWindowOwner;
    private bool _symbolsSelectorIsOpen;
    private bool _isBraroroConnection;
    private SvgImage? _exchangeIcon;
    private KlinesPages _klines;
    private SkiaSharp.SKTypeface? _normalTypeFace;
    private SkiaSharp.SKTypeface? _semiBoldTypeFace;
    private string _normalTypeFaceFamilyName = string.Empty;
    private string _semiBoldTypeFaceFamilyName = string.Empty;
    private bool _needUpdateData;
    private ChartViewModelNew? _syncCross;
    private long _currentTime;
    /// <summary>
    /// One entry per value axis, keyed by its Guid. It is concurrent for the same reason as the
    /// paint caches.
    /// </summary>
    private ConcurrentDictionary<Guid, Windows.ChartNew.Elements.ValueAxisSettings> _axisSettings = new();
    private decimal _currentPrice;
    private decimal _currentVolume;
    private ChartLayout _layout = ChartLayout.GetDefaultChartLayout();
    private Deal? _deal;
    private string? _timeToNext;
    private bool _isAlerted;
    private ChartTabNew? _tab;
    private int _symbolHash = -1;
    private ExchangeType _symbolExchange;
    private string _connectionId = string.Empty;
    private bool _hotKeysSuspended;
    private bool _isSubscribed;
    private long _lastRequestedFirstDate;
    private int _connectionGeneration;
    private int _subscriptionGeneration;
    private int disposeState;
    private bool _forceSubscriptionUpdate;
    private long _rangeLoadStamp;
    private CancellationTokenSource? chartTokenSource;
    private readonly Lock _subscribedKlinesLock = new();
    private Symbol? _tradesSubscribedSymbol;
    private EventHandler<Symbol?>? _symbolChanged;
    private Dictionary<Symbol, Dictionary<KlineIntervalType, int>> _additionalSubscribers = new();
    private readonly Dictionary<Symbol, Dictionary<KlineIntervalType, List<Kline>>> _subscribedKlines = new();
    /// <summary>
    /// Unbounded channels never make a write wait for room, so producers are not held up. Requests
    /// pile up while the reader lags.
    /// </summary>
    private readonly Channel<ViewportDataRangeRequest> _viewportDataRangeChannel = Channel.CreateUnbounded<ViewportDataRangeRequest>();
    private readonly Channel<ViewportCachePrefetchRequest> _viewportCachePrefetchChannel = Channel.CreateUnbounded<ViewportCachePrefetchRequest>();
    /// <summary>
    /// Twelve entries in calendar order: the month number minus one is the index, so March is index
    /// 2.
    /// </summary>
    private static readonly string[] RussianMonthAbbreviations = ["янв", "фев", "мар", "апр", "май", "июн", "июл", "авг", "сен", "окт", "ноя", "дек"];
    private static readonly string[] UkrainianMonthAbbreviations = ["січ", "лют", "бер", "кві", "тра", "чер", "лип", "сер", "вер", "жов", "лис", "гру"];
    private static readonly string[] SpanishMonthAbbreviations = ["ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic"];

    private readonly AdditionalKlinesCache<Symbol> _subscribedKlinesSnapshot = new();
    /// <summary>
    /// The symbols whose data this chart holds; Dispose empties it on the UI thread.
    /// </summary>
    private ChartData? Data = new();

    private sealed class ChartData
    {
        internal List<Symbol> Symbols { get; } = [];
    }

    private Symbol? _percentSymbol;
    private bool _isPercentSubscribed;
    private bool _forceKeyFrame;
    private int _lastKlinesLength;
    private long _lastActualVisibleTime;
    private long _lastTimeScaleRevision;
    private int _lastTimeBarWidth;
    private long _lastKlineTime;
    private int _lastSpacingIndex;
    private bool _lastShowButtons;
    private SKRect _lastFullBounds;
    private bool _hadPosition;
    private decimal _lastPositionQuantity;
    private decimal _lastPositionAveragePrice;
    private decimal _lastPositionPnl;
    private bool _lastPositionLong;
    private List<Order> _lastOrders = [];
    private ChartLayout? _pendingSyncedLayout;
    private int _cachedRender;
    private CancellationTokenSource? _browserCts;
    private CancellationTokenSource _lifetimeCts = new();
    private CancellationTokenSource? _klinesLoadCts = new();
    private readonly Channel<HistoryLoadRequest> _klinesLoadRequests = Channel.CreateUnbounded<HistoryLoadRequest>();
    private long _lastKlinesLoadStartTicks;
    private CancellationTokenSource? _oiLoadCts = new();
    private readonly Channel<OiDataReadyNotification> _oiLoadQueue = Channel.CreateUnbounded<OiDataReadyNotification>();
    private Dictionary<Symbol, List<KlineIntervalType>> _openInterestSnapshot = new();
    private CancellationTokenSource? _candlesDebouncer;
    private CancellationTokenSource? _updateCurrentDataWorker;
    private CancellationTokenSource? _updateSettingsWorker;
    private CancellationTokenSource? _widgetDataDebouncer;
    private readonly Channel<Trade> _tradesChannel = Channel.CreateUnbounded<Trade>();
    private readonly CancellationTokenSource _tradesCts = new();
    private readonly Channel<Order> _ordersChannel = Channel.CreateUnbounded<Order>();
    private readonly CancellationTokenSource _ordersCts = new();
    private readonly object klinesLock = new();
    private readonly Channel<AdditionalHistoryLoadRequest> requestsChannel = Channel.CreateUnbounded<AdditionalHistoryLoadRequest>();
    private readonly CancellationTokenSource requestsCts = new();
    private CancellationTokenSource? ticksProcessTokenSource;
    private long LastRequestedHistoryDate;
    private string _tabTitle = string.Empty;
    private string _tabBaseAssetTitle = string.Empty;
    private string _tabQuoteAssetTitle = string.Empty;


    public long ConditionHash { get; set; }
    public long AdditionalConditionHash { get; set; } = long.MaxValue;
    public Channel<BusMessage>? Messages { get; set; }
    public Channel<Ticker>? TickerMessages { get; set; }
    public Channel<Tick>? TickMessages { get; set; }
    public ReactiveCommand<string, Unit> AddLinkSenderIDCommand { get; set; } = null!;
    /// <summary>
    /// Only the writing end is exposed, so open-interest notifications can be queued from outside
    /// while reading stays in this class.
    /// </summary>
    public ChannelWriter<OiDataReadyNotification> OiWriter => _oiLoadQueue.Writer;
    public Type WindowType => typeof(ChartWindowNew);
    public Control? OwnerControl { get; set; }

    /// <summary>
    /// The candle widths and the spacing patterns of each (the gaps after successive candles), read
    /// once from Assets/Settings/chartspacing.json; the spacing editor replaces them.
    /// </summary>
    private static void LoadSpacing()
    {
        // Loaded once per process; every later chart reuses the static table.
        if (_spacingDict != null)
            return;
        // The avares URI names an asset built into the assembly called Program.DefaultAppName.
        using var reader = new System.IO.StreamReader(Avalonia.Platform.AssetLoader.Open(new Uri("avares://" + Program.DefaultAppName + "/Assets/Settings/chartspacing.json")));
        // This goes through the SpacingDict property, not the field, so whatever its setter does
        // with a new table runs here too.
        SpacingDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<int, List<int[]>>>(reader.ReadToEnd())!;
    }

    public string TabTitle
    {
        get => _tabTitle;
        // RaiseAndSetIfChanged keeps the field and raises nothing when the new title equals the
        // old one, so the tab header hears only real changes.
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
}
