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
/// fields of their properties and the fields their methods share. The obfuscated pieces keep their
/// names; where a readable piece names the same value otherwise, that name refers to the one field.
/// </summary>
internal sealed partial class ChartViewModelNew
{
    private Symbol? JQbG8QFVii;
    private List<Trade>? H67FG54SwJ;
    private SymbolFilterType IGfFFMOjpa;
    private string? rNpGbbulmF;
    private Braroro.Enums.KlineIntervalType LvBF9CVLdI = Braroro.Enums.KlineIntervalType.OneMinute;
    private SolidColorBrush? mlqGFllncV;
    private TradeApp.TradingSystem.Interfaces.IExchangeUserConnection? VChGGL8nTn;
    private SymbolsSelectorViewModel? v75FkOqjID;
    private bool JKiFje21wK;
    private bool jfxFUVxyGX;
    private bool PiJGhiRq4N;
    private string? QudFbO4V5d = string.Empty;
    private string? gK5FdkgXw4;
    private readonly List<Braroro.Enums.KlineIntervalType> b2dF8OkxGF = new();
    private readonly ConcurrentDictionary<long, SKPaint> SEPFMP6bQx = new();
    private readonly ConcurrentDictionary<(SkiaSharp.SKColor, float, float,
        bool, int), SKPaint> kjOFvcOAMv = new();
    private readonly ConcurrentDictionary<(SkiaSharp.SKColor, float, string,
        int, SkiaSharp.SKFontStyleSlant), SKPaint> pUBFhEstjo = new();
    private readonly ConcurrentDictionary<(SkiaSharp.SKColor, float, bool),
        SKPaint> nCLFYDPxEI = new();
    private static UpdateAllVolumesMessage? zKnFxfLEoW;
    private static UpdateAllOpenInterestMessage? FfcFPKPv1b;
    private static Dictionary<int, List<int[]>>? HguGtyaDxE;
    private static List<int>? YhDFJtuOeh;
    private static AvaloniaList<ThemeSettings>? VvmF2Z5pej = [];
    private bool jMPFn3ZJ0Z;
    private int aJFFDpaCXD;
    private bool V30FtdUgXB;
    private EditPanelSettings nMIFWHTeOO;
    private decimal Y4MFgwUI9n;
    private decimal Q3uFu0GaVD;
    private bool q9BFzEwWaM;
    private decimal CHGk6AeUX3;
    private decimal M9jk91hS2W;
    private long zrFFOpJVBo = -10;
    private long sP3klfdk5B;
    // A new chart starts at the width that a double click on the time bar resets to (TimeBarArea).
    private int Nk1kRTvEpy = 7;
    private int EsfksO0Lcd;
    private bool dZjFi7AoJo;
    private decimal? fPUFsbiDCQ;
    private SolidColorBrush? eXKF7slR08;
    private bool dZOFRdS6Y9 = true;
    private bool dT4kKwqmQs;
    private VChartFullScreenWindow? i4mkZIpQVd;
    private bool vQMFIFugYF;
    private bool tAWF1OCwCR;
    private SvgImage? s7GF0mJiMw;
    private KlinesPages DU9k7CHCdx;
    private SkiaSharp.SKTypeface? OswGgP12qB;
    private SkiaSharp.SKTypeface? KUHGu3FFgj;
    private string SHgkI0QwOJ = string.Empty;
    private string mIxkiHOES4 = string.Empty;
    private bool uB4GVb3wWD;
    private ChartViewModelNew? bVUF3Hfuby;
    private long PVRk1Ffb0t;
    private ConcurrentDictionary<Guid, Windows.ChartNew.Elements.ValueAxisSettings> ahjk0btUTa = new();
    private decimal hJokHnwjNg;
    private decimal aASk3fljaA;
    private ChartLayout a9LkA0YrgJ = ChartLayout.GetDefaultChartLayout();
    private Deal? TLiFNXtjb8;
    private string? xV4kEX2h32;
    private bool KJIGxDBnAX;
    private ChartTabNew? qXjGYGGhHM;
    private int vIkFAPofcM = -1;
    private ExchangeType iLHFEpFJXu;
    private string JKyFT9V4kS = string.Empty;
    private bool OZyF5XJjah;
    private bool lnZFlxTJLK;
    private long BwYFoe3328;
    private int DSBF4HERkr;
    private int eyqFahg3Xo;
    private int puvGM7xIKQ;
    private bool sUoFQvuY65;
    private long xcVFftsTOn;
    private CancellationTokenSource? n40GdrySYq;
    private readonly Lock XI9GCqwyVo = new();
    private Symbol? aSNGv3cMqm;
    private EventHandler<Symbol?>? vBWFC7qAdi;
    private Dictionary<Symbol, Dictionary<KlineIntervalType, int>> P7KFKceXbt = new();
    private readonly Dictionary<Symbol, Dictionary<KlineIntervalType, List<Kline>>> RFkG5kIdSG = new();
    private readonly Channel<ViewportDataRangeRequest> acmGoXOcx6 = Channel.CreateUnbounded<ViewportDataRangeRequest>();
    private readonly Channel<ViewportCachePrefetchRequest> asGGaFKPQk = Channel.CreateUnbounded<ViewportCachePrefetchRequest>();
    private static readonly string[] aw7GqEDXs3 = ["янв", "фев", "мар", "апр", "май", "июн", "июл", "авг", "сен", "окт", "ноя", "дек"];
    private static readonly string[] tttGXvLUXM = ["січ", "лют", "бер", "кві", "тра", "чер", "лип", "сер", "вер", "жов", "лис", "гру"];
    private static readonly string[] rtMGOQZITc = ["ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic"];

    // Readable names of the pieces that use them, over the one stored value.
    private ref Dictionary<Symbol, Dictionary<KlineIntervalType, int>> _additionalSubscribers => ref P7KFKceXbt;
    private Dictionary<Symbol, Dictionary<KlineIntervalType, List<Kline>>> _subscribedKlines => RFkG5kIdSG;
    private Lock _subscribedKlinesLock => XI9GCqwyVo;
    private ref int _subscriptionGeneration => ref eyqFahg3Xo;
    private ref bool _forceSubscriptionUpdate => ref sUoFQvuY65;
    private Channel<ViewportCachePrefetchRequest> _klineUpdatesChannel => asGGaFKPQk;
    private ref ChartTabNew? _tab => ref qXjGYGGhHM;
    private ref int _symbolHash => ref vIkFAPofcM;
    private ref ExchangeType _symbolExchange => ref iLHFEpFJXu;
    private ref string _connectionId => ref JKyFT9V4kS;
    private ref bool _isAlerted => ref KJIGxDBnAX;
    private ref bool _hotKeysSuspended => ref OZyF5XJjah;
    private ref int disposeState => ref puvGM7xIKQ;
    private CancellationTokenSource? chartTokenSource => n40GdrySYq;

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
    public ChannelWriter<OiDataReadyNotification> OiWriter => _oiLoadQueue.Writer;
    public Type WindowType => typeof(ChartWindowNew);
    public Control? OwnerControl { get; set; }

    /// <summary>
    /// The candle widths and the spacing patterns of each (the gaps after successive candles), read
    /// once from Assets/Settings/chartspacing.json; the spacing editor replaces them.
    /// </summary>
    private static void LoadSpacing()
    {
        if (HguGtyaDxE != null)
            return;
        using var reader = new System.IO.StreamReader(Avalonia.Platform.AssetLoader.Open(new Uri("avares://" + Program.DefaultAppName + "/Assets/Settings/chartspacing.json")));
        SpacingDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<int, List<int[]>>>(reader.ReadToEnd())!;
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
}
