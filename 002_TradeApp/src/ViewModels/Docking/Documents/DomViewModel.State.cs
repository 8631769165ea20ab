using System.Collections.Concurrent;
using System.Threading.Channels;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using ReactiveUI;
using SkiaSharp;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Core.Data;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.Quotes;
using TradeApp.Windows.DOM.Indicators;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// State the pieces of the DOM view model read and write that none of them declares: the backing
/// fields of their properties and the fields their methods share. The obfuscated pieces keep their
/// names; where a readable field already holds the same value, the obfuscated name refers to it.
/// </summary>
internal sealed partial class DomViewModel
{
    // Readable pieces' state.
    private long _bestAsk;
    private ReactiveCommand<string, Unit> _addLinkSenderIDCommand;
    private long _additionalConditionHash;
    private static bool _adjustVolumesByMouseWheelMode;
    private List<long> _askRangeKeys;
    private bool _autoPopulateRecalculated;
    private List<long> _bidRangeKeys;
    private AllClusters _clustersElements;
    private ConcurrentDictionary<long, SKPaint> _colorPaintCache;
    private long _conditionHash;
    private SKPaint _controlElementFontMeasure;
    private long _currentPrice;
    private long _currentPriceAlert;
    private long _currentVolumeAlert;
    private DealsFeed _dealElements;
    private int _domScalePrice;
    private bool _dontContinueProcessing;
    private Lock _drawLock;
    private bool _firstTickProcessed;
    private bool _hasInitialOrderBook;
    private bool _hasInitialTicker;
    private HashSet<long> _highlightedPrices;
    private bool _initializationIsInProcess;
    private bool _isConnected;
    private bool _isPingVisible;
    private bool _isProcessingTick;
    private bool _isSetMarker;
    private bool _isTabAlerted;
    private int _maxClusterElementWidth;
    private CancellationTokenSource? _messagesCancellation;
    private int _middleY;
    private int _minClusterElementWidth;
    private bool _needsRedraw;
    private VisibleQuotes _nextVisibleQuotes;
    private Control _ownerControl;
    private Lock _ownerLock;
    private Lock _pointsLock;
    private SKPaint _quoteBoldPriceFontMeasure;
    private int _quoteElementHalfHeight;
    private int _quoteElementHeight;
    private SKPaint _quotePriceFontMeasure;
    private SKFont _quotePriceFontMeasureFont;
    private SKPaint _quoteVolumeFontMeasure;
    private object _rangesLock;
    private CancellationTokenSource _renderCancellation;
    private bool _renderFrameInProgress;
    private VisualSettings _renderSettings;
    private static bool _scaleByMouseWheelMode;
    private bool _showTicker;
    private List<Order> _orders;
    private long _startRangeRulerPrice;
    private CancellationTokenSource _symbolCancellation;
    private CancellationTokenSource _symbolDataCancellation;
    private SymbolFilterType _symbolFilterType;
    private bool _symbolReset;
    private int _symbolScalePrice;
    private Channel<Tick> _tickMessages;
    private Channel<Ticker> _tickerMessages;
    private static IndicatorState _tradingIndicator;
    private Lock _updateLock;
    private List<int> _visibleAskRows;
    private List<int> _visibleBidRows;

    // The obfuscated pieces' state, under the names they use.
    private string? Ak0vpRkYVB;
    private string AkgvExBknh;
    private List<long> AwPh3xep1A = [];
    private SKTypeface CK5vLlbRla;
    private decimal? Cm1hTEasbZ;
    private long DHdhIYDwlP;
    private string DyQvAI6YDH;
    private bool E3qv0rT4rT;
    private bool E4HvMaacwa;
    private bool EayhEpCPpo;
    private bool FasvdQdak7;
    private bool FffvC0RDdX;
    private DOMUserConfig FotvHtYb57;
    private bool GTSvjoOUB8;
    private List<int>? GhJvntJvbw = [];
    private bool IFfvwm2iaT;
    private decimal IZ0vzDvInQ;
    private IExchangeUserConnection? JccMugottg;
    private string? JlOvk1Y3Ld;
    private SKTypeface KI6vVLp7Qv;
    private string KUsv3LyGIM;
    private bool MPBvIC4syJ;
    private static int N57vXYSZOs;
    private int NeOvlhXePj;
    private string? OAivFtkwD5;
    private SymbolsSelectorViewModel? PNyvih1EyD;
    private string PaavvB6bC2;
    private bool Pq6hllbMmI;
    private byte PwrhHKMfXD;
    private bool Q8RvxSa9tv;
    private int RZtvaVTCAu;
    private string SK1v9aMCKO;
    private string? SKQvNNUGqr = string.Empty;
    private static VisualSettings SRjvqHxYr8;
    private bool SW8v1ZuH8T;
    private long SwXh1haayK;
    private bool UJCvJbynZl;
    private TimeFrame UOlv6Vh5DG;
    private bool VCfvss5Jnk;
    // The clusters panel's width in percent; -1 until its first split (ClusterDealsArea).
    private decimal VvSvW2ukWQ = -1;
    private bool Vvsvbb3BRb;
    private bool W4svQLCyaO;
    private bool WhtvKnh25M;
    private static bool Wvovt8w8TT;
    private bool XPdv2HkybJ;
    private long XpZvgMKXLC;
    private SKTypeface Y6JvyLmBCw;
    private bool ajvvYvGPqO;
    private bool b65heqDH1C;
    private static bool bZ8v52Eb1W;
    private SKTypeface cw4vrK2UIy;
    private bool e2GvUBel8Q;
    private static AvaloniaList<VisualSettings> ftHv4VXHkC = [];
    private decimal gwvvuUIw1T;
    private int jedvRFOtLc;
    private bool jjYvf2EaHo;
    private List<long> mS0hAFnL9W = [];
    private SolidColorBrush? pYVhS6qW7F;
    private bool puZvZU2GFx;
    private bool qMXvPN9KFJ;
    private string r8lvT14sQ3;
    private List<int>? rjPvDfuiQW = [];
    private long ryth0SWSBV;
    private decimal? sjuhNPAR3d;
    private int srGh6FfxhJ;
    private bool t2hh92j8OK;
    private bool tV4vmbvuew;
    private static bool wT4vOscfpE;
    private int wvlvoIdMeE;
    private int y0VhsRbKlQ;
    private string? ypQvGZHFYO;


    // State whose type its uses give.
    private string _accountBalanceText;
    private string _fundingText;
    private string _markPriceText;
    private string _marketPingText;
    private string _orderPingText;
    private string _positionPnlText;
    private string _positionPriceText;
    private string _positionSizeText;
    private string _statusText;
    private string _tickerChangeText;
    private string _tickerText;
    private string _tickerTradesText;
    private string _tickerVolumeText;
    private string _currentFont;
    private Guid _blockedPositionClosingGuid;
    private Guid _lastMessageId;
    private CancellationTokenSource? _clustersLoadCancellation;
    private CancellationTokenSource? _tickProcessingCts;
    private CancellationTokenSource _tickProcessingStoppedCts;
    private long _clustersLoadGeneration;
    private readonly Lock _clustersLoadLock = new();
    private readonly Lock _objectModelLock = new();
    private decimal _densityThreshold;
    private ConcurrentDictionary<(SKColor, float, bool), SKPaint> _fillPaintCache;
    private ConcurrentDictionary<(SKColor, float, float, bool, int), SKPaint> _strokePaintCache;
    private ConcurrentDictionary<(SKColor, float, string, int, SKFontStyleSlant), SKPaint> _textPaintCache;
    private bool _isSubscribed => jd98SVNvwP;
    private bool _oldConnectionStatus;
    private bool _symbolVolumesSetUp;
    private bool _ticksSuspended;
    private decimal _lastFundingRate;
    private decimal _lastMarkPrice;
    private long _nextFundingTime;
    private long _middlePrice;
    private long _scalePrice;
    private uint _pingUpdateInterval;
    private double _renderScaling;
    private SolidColorBrush _pnlBrush;
    private bool _showGrid;
    private Symbol? _symbolChangeInProgress;


    // The obfuscated pieces' state whose type its uses give.
    private bool A3hM7cGLhh;
    private bool H2Q8clkDOv;
    private bool HAt8aiMxju;
    private bool Irj8AQQIlJ;
    private bool LClM0KSJHa;
    private bool MFn8oJknsW;
    private bool NSd848v4mC;
    private bool S7ZM6gRgxa;
    private bool RYIvhgxSqP;
    private long IFuMOBbYdL;
    private Guid eMe8fbcDaX;
    private Symbol? Vtt8ERmKD0;
    private CancellationTokenSource? f6kMHGvcWM;
    private readonly HashSet<long> QYLMq4npwV = new();
    private bool dLBMIT2O3p;
    private bool g708UwwfdF;
    private bool jPq8HC1MEZ;
    private bool jd98SVNvwP;
    private bool jp78qQnxW4;
    private bool uo08B9PC0L;
    private readonly object Bne87uQWAd = new();
    private readonly object S8M8RXLWG9 = new();
    private readonly object T2Sh71MjeY = new();
    private readonly Lock Ebu8sUZNuB = new();
    private readonly Lock f5N8ZEiBew = new();
    private CancellationTokenSource? FOn81EfuvH;
    private CancellationTokenSource? MN580rfBI6;
    private CancellationTokenSource? MfXMe4KvTx;
    private CancellationTokenSource? ROuM3AG2KZ;
    private SolidColorBrush? EJ3hcGbpBH;
    private SolidColorBrush wMOMz23ceO;
    private string? GYh8XdIqfc;
    private long I5H8TJGWeU;
    private long fvs82cqPAk;
    private long XCf8NmolIC;
    private long zkg8JcMEBv;
    private long yv585Xngfw;
    private long h5V8gn5QfB;
    private long K8HMXvMUa3;
    private int L2Y8QU0NlU;
    private int ObqM9hHPtb;
    private int kQHMsq75TC;
    private int mW6MRbDrFa;
    private int vE4MKN5aHQ;
    private int z3LMlcQky7;
    private int YQN8nv3LZT;
    private int RCF8zagTxV;
    private VisibleQuotes NTS8PwqAI3 = new();
    private VisibleQuotes? SEq8DpWQOw;
    private Symbol? TeO8Wv4OpF;
    private Symbol? w7483uAC8x;
    private decimal? VhP8ennv5X;
    private decimal? yu4MN5ovet;
    private Guid xrJ8O0s4N0;
    private long _lastUpdateTicks;
    private decimal? _purchasingPower;
    private decimal? sb4McQnRF6;

    private string WA1hmXyjSG = string.Empty;
    // VisibleLimitsOrders: limit orders show (and can be dragged) until VisibleOfLimitsCommand hides them.
    private bool NUshwAM7QH = true;
    private string GEQhrmbGKe = string.Empty;
    private bool zwJhBlcUES;
    private SvgImage? GfchqMej66;
    private double RAZ8lTSh5t = 1d;


    // The settings last applied to the view; a difference triggers a rebuild once.
    private byte PrevAccuracy;
    private bool PrevShowGrid;
    private DOMGridPriceMode PrevGridPriceMode;
    private bool PrevOrdersInDollars;
    private bool PrevVolumeInDollars;
    private OrdersSumType PrevOrdersSum;
    private bool PrevMinimizeVolume;

    private int _clusterElementWidth;
    private bool BigVolumeNeedToUpdate;
    private decimal? _lastPrice;
    private int _volumeStep;
    private object? _pasteTarget;
    private string BackgroundString { get; set; } = string.Empty;
    private Order? _blockedPositionClosingOrder;
    private bool OfsMiMDyUZ;
    private long HRRMAduOJl;
    private bool WasScalePercentScrolled;

    // The dispose flag under its readable name.
    private bool IsDisposed => HAt8aiMxju;

    // A connection that is up, for picking the active one.
    private static bool IsConnected(IExchangeUserConnection connection) => connection.Status == Braroro.Enums.ExchangeStatus.Connected;

    // Obfuscated names of state a readable field already holds.
    private ref CancellationTokenSource? cancellationTokenSource => ref _messagesCancellation;
    private ref Dictionary<int, VisualOrder> YMZv8vXYJ1 => ref _visualOrders;
    private ConcurrentDictionary<(SKColor, float, float, bool, int), SKPaint> KcgveGSMjr => _strokePaintCache;
    private ref bool PositionChanged => ref _positionsChanged;
    private List<Order> _ordersProcessed => _orders;
    private ref DealsSettings Ujav7bNkx9 => ref _dealsSettings;
    private ref bool gGNhRKWbCk => ref _isScaleChanged;
    private ref long cY7hihDw8n => ref _bestAsk;    private LargePrintNotificationScheduler LPN8IPUjm9 => _largePrintScheduler;
    private Dictionary<AppNotification, int> XqL86uTsqk => _notificationCounters;
    private ConcurrentDictionary<(SKColor, float, bool), SKPaint> kkLvcnv9GB => _fillPaintCache;
    private ConcurrentDictionary<(SKColor, float, string, int, SKFontStyleSlant), SKPaint> vrfvSNbNUk => _textPaintCache;
    private ConcurrentDictionary<long, SKPaint> f5yvBC5TVm => _colorPaintCache;
    private List<SKPoint> mYZ8KnhbGO => _points;
    private ref SKPoint[] q2g8ipstZc => ref _pathPointsBuffer;
    private ref SymbolLayout vBF8tgj1UD => ref _lastSymbolLayout;
    private ref DOMTab gIEM1djZ8Z => ref _owner;
}
