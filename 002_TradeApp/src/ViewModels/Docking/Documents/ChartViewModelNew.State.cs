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

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// State the pieces of the chart view model read and write that none of them declares: the backing
/// fields of their properties and the fields their methods share. The obfuscated pieces keep their
/// names; where a readable field already holds the same value, the obfuscated name refers to it.
/// </summary>
internal sealed partial class ChartViewModelNew
{
    // Readable pieces' state.
    private Symbol? _symbol;
    private bool _forceKeyFrame;
    private bool _forceSubscriptionUpdate;
    private bool _hotKeysSuspended;
    private bool _isAlerted;
    private bool _isPercentSubscribed;

    // The obfuscated pieces' state, under the names they use.
    private decimal CHGk6AeUX3;
    private KlinesPages DU9k7CHCdx;
    private int EsfksO0Lcd;
    private static UpdateAllOpenInterestMessage? FfcFPKPv1b;
    private List<Trade>? H67FG54SwJ;
    private static Dictionary<int, List<int[]>> HguGtyaDxE;
    private SymbolFilterType IGfFFMOjpa;
    private bool JKiFje21wK;
    private bool KJIGxDBnAX;
    private SkiaSharp.SKTypeface KUHGu3FFgj;
    private Braroro.Enums.KlineIntervalType LvBF9CVLdI;
    private decimal M9jk91hS2W;
    private int Nk1kRTvEpy;
    private bool OIReconnectPending;
    private bool OZyF5XJjah;
    private SkiaSharp.SKTypeface OswGgP12qB;
    private long PVRk1Ffb0t;
    private bool PiJGhiRq4N;
    private decimal Q3uFu0GaVD;
    private string? QudFbO4V5d;
    private ConcurrentDictionary<long, SKPaint> SEPFMP6bQx;
    private string SHgkI0QwOJ;
    private Deal? TLiFNXtjb8;
    private TradeApp.TradingSystem.Interfaces.IExchangeUserConnection? VChGGL8nTn;
    private static AvaloniaList<ThemeSettings>? VvmF2Z5pej;
    private decimal Y4MFgwUI9n;
    private static List<int>? YhDFJtuOeh;
    private ChartLayout a9LkA0YrgJ;
    private decimal aASk3fljaA;
    private int aJFFDpaCXD;
    private ConcurrentDictionary<Guid, Windows.ChartNew.Elements.ValueAxisSettings> ahjk0btUTa;
    private List<Braroro.Enums.KlineIntervalType> b2dF8OkxGF;
    private bool dT4kKwqmQs;
    private bool dZjFi7AoJo;
    private SolidColorBrush? eXKF7slR08;
    private decimal? fPUFsbiDCQ;
    private string? gK5FdkgXw4;
    private decimal hJokHnwjNg;
    private VChartFullScreenWindow? i4mkZIpQVd;
    private bool jMPFn3ZJ0Z;
    private bool jfxFUVxyGX;
    private string mIxkiHOES4;
    private SolidColorBrush mlqGFllncV;
    private CancellationTokenSource n40GdrySYq;
    private EditPanelSettings nMIFWHTeOO;
    private bool q9BFzEwWaM;
    private string? rNpGbbulmF;
    private SvgImage? s7GF0mJiMw;
    private long sP3klfdk5B;
    private bool sUoFQvuY65;
    private bool tAWF1OCwCR;
    private bool uB4GVb3wWD;
    private SymbolsSelectorViewModel? v75FkOqjID;
    private bool vQMFIFugYF;
    private string? xV4kEX2h32;
    private static UpdateAllVolumesMessage? zKnFxfLEoW;
    private long zrFFOpJVBo;


    // State whose type its uses give.
    private bool _hadPosition;
    private bool _lastShowButtons;
    private bool lnZFlxTJLK;
    private CancellationTokenSource? _browserCts;
    private CancellationTokenSource? _candlesDebouncer;
    private CancellationTokenSource _klinesLoadCts;
    private CancellationTokenSource _lifetimeCts;
    private CancellationTokenSource? _oiLoadCts;
    private CancellationTokenSource _ordersCts;
    private CancellationTokenSource _tradesCts;
    private CancellationTokenSource? _updateCurrentDataWorker;
    private CancellationTokenSource? _updateSettingsWorker;
    private CancellationTokenSource? _widgetDataDebouncer;
    private CancellationTokenSource? chartTokenSource;
    private CancellationTokenSource requestsCts;
    private CancellationTokenSource? ticksProcessTokenSource;
    private int _cachedRender;
    private int disposeState;
    private int disposedFlag;
    private int puvGM7xIKQ;
    private int _lastKlinesLength;
    private int _lastSpacingIndex;
    private int _lastTimeBarWidth;
    private int _symbolHash;
    private int vIkFAPofcM = -1;
    private int true_symbol_id = -1;
    private long _lastTimeScaleRevision;
    private long _lastKlinesLoadStartTicks;
    private long _lastKlineTime;
    private long _lastActualVisibleTime;
    private long xcVFftsTOn;
    private decimal _lastPositionAveragePrice;
    private decimal _lastPositionPnl;
    private decimal _lastPositionQuantity;
    private bool _lastPositionLong;
    private SKRect _lastFullBounds;
    private ExchangeType _symbolExchange;
    private ExchangeType iLHFEpFJXu;
    private string _connectionId = string.Empty;
    private string _savedConnectionId = string.Empty;
    private string JKyFT9V4kS = string.Empty;
    private string window_title = string.Empty;
    private Symbol? _percentSymbol;
    private Symbol? currentSymbol;
    private Symbol? aSNGv3cMqm;
    private KlineIntervalType currentInterval;
    private readonly object XI9GCqwyVo = new();
    private readonly object klinesLock = new();
    private readonly object _subscribedKlinesLock = new();
    private readonly Lock alertPagesLock = new();

    // Obfuscated names of state a readable field already holds.
    private ref Symbol? JQbG8QFVii => ref _symbol;

    private string _tabTitle = string.Empty;
    private string _tabBaseAssetTitle = string.Empty;
    private string _tabQuoteAssetTitle = string.Empty;

    // The tab's titles, as the tab strip and the document selector show them.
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

    public Control? OwnerControl { get; set; }

    // The bus listener's channels and conditions.
    public Channel<BusMessage>? Messages { get; set; }

    public Channel<Ticker>? TickerMessages { get; set; }

    public Channel<Tick>? TickMessages { get; set; }

    public long ConditionHash { get; set; }

    public long AdditionalConditionHash { get; set; } = long.MaxValue;
}
