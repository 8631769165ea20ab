/*
 * Exposes a prop-trading venue through the shared IExchange contract, with market data as the only
 * live part: connecting, disconnecting and status all go through PropMarketDataProvider, while
 * trading, user connections, authorization and persistence either do nothing or throw
 * NotSupportedException. The constructor builds the per-exchange config and storage objects, keyed
 * by Type, then subscribes to the provider's status event and re-raises it as this exchange's
 * OnStatusChanged. Status is read from the provider on every access rather than cached here.
 * DisposeAsync unsubscribes first and then tears down the owned objects.
 */
using Avalonia.Svg.Skia;
using System.Globalization;
using System.Net.Http;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Prop.Infrastructure;
using TradeApp.TradingSystem.Prop.MarketData;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop;

internal sealed class PropExchange : IExchange, IAsyncDisposable
{
    private readonly PropMarketDataProvider _marketDataProvider;

    /// <summary>
    /// Backing delegate for the explicit event accessors. It is raised only from
    /// OnExchangeConnectionStatusChanged with EventArgs.Empty, so subscribers receive no status
    /// value and must read Status themselves.
    /// </summary>
    private EventHandler<EventArgs>? onStatusChanged;
    private string _baseKnowledgeBaseURL = string.Empty;
    private readonly BaseExchangeLifecycle _lifecycle;
    private readonly IExchangeUserConnectionStorage _userConnectionsStorage;
    private readonly ExchangeSymbolStorage _symbolStorage;
    private readonly IExchangeExceptionConverter _errorsConverter;
    private readonly SvgImage _iconImage;
    private IExchangeUserConnection? _defaultExchangeConnection;
    private readonly DOMExchangeConfig _globalDomConfig;
    private readonly NotificationExchangeConfig _globalNotificationConfig;
    private readonly TradingExchangeConfig _globalTradingConfig;
    private readonly GlobalVolumes _globalVolumes;
    private readonly GlobalAutoTakeStop _globalAutoTakeStop;
    private bool _isDisabled;
    private ServerType _type;
    private readonly List<RelatedSymbolsException> _relatedSymbolsExceptions = [];
    /// <summary>
    /// Ordinal comparer, so keys match case-sensitively and independently of the current culture.
    /// </summary>
    private readonly Dictionary<string, string> _groupSymbolsExceptions = new(StringComparer.Ordinal);
    private ExchangeProxy? _proxy;
    private ProxyType _proxyType;
    private bool _isConnectSpot = true;
    private bool _isConnectFutures = true;
    private readonly HashSet<NetworkType> _availableNetworks = [];

    internal PropExchange(IPropBraroroServerConnectionState marketDataConnectionState)
    {
        ArgumentNullException.ThrowIfNull(marketDataConnectionState);

        // Type returns a constant, so it can be read here before the remaining fields are
        // assigned.
        _symbolStorage = new ExchangeSymbolStorage(Type);
        _userConnectionsStorage = new ExchangeConnectionStorage();

        _globalDomConfig = new DOMExchangeConfig(Type);
        _globalNotificationConfig = new NotificationExchangeConfig(Type);
        _globalTradingConfig = new TradingExchangeConfig(Type);
        _globalVolumes = new GlobalVolumes(Type);
        _globalAutoTakeStop = new GlobalAutoTakeStop(Type);

        // The lifecycle receives this while _marketDataProvider is still unassigned, so its
        // construction must not reach Status or MarketDataProvider.
        _lifecycle = new PropExchangeLifecycle(this);
        _errorsConverter = new PropExchangeErrorsConvert();

        _iconImage = new SvgImage
        {
            Source = SvgSource.Load("avares://TradeApp/Assets/PropTrader.svg")
        };

        // Created last, after every other field is set. The subscription that follows is the only
        // link between provider status changes and OnStatusChanged.
        _marketDataProvider = new PropMarketDataProvider(this, marketDataConnectionState);
        _marketDataProvider.OnStatusChanged += OnExchangeConnectionStatusChanged;
    }

    public event EventHandler<EventArgs>? OnStatusChanged
    {
        add => onStatusChanged += value;
        remove => onStatusChanged -= value;
    }

    public string Title => "Braroro Prop";
    public string BaseKnowledgeBaseURL
    {
        get => _baseKnowledgeBaseURL;
        set => _baseKnowledgeBaseURL = value;
    }

    public string RegistrationURL => string.Empty;
    public ExchangeType Type => ExchangeType.Prop;
    public ExchangeType RootType => ExchangeType.Prop;
    public bool IsBraroro => true;
    public string? Referer => null;
    /// <summary>
    /// Recomputed on every read from the provider's ShortStatus, so it changes without any setter
    /// here.
    /// </summary>
    public ExchangeStatus Status => _marketDataProvider.ShortStatus;

    /// <summary>
    /// Shared singleton; the authorizer holds no per-exchange state.
    /// </summary>
    public IExchangeAuthorizer Authorizer => PropExchangeAuthorizer.Instance;
    public BaseExchangeLifecycle Lifecycle => _lifecycle;
    public IExchangeUserConnectionStorage UserConnections => _userConnectionsStorage;
    public IMarketDataRootProvider MarketDataProvider => _marketDataProvider;
    public ExchangeSymbolStorage SymbolStorage => _symbolStorage;
    public IExchangeExceptionConverter ErrorsConverter => _errorsConverter;
    public SvgImage Icon => _iconImage;
    public NumberFormatInfo NumberFormatInfo => CultureInfo.InvariantCulture.NumberFormat;

    public IExchangeUserConnection? DefaultExchangeUserConnection
    {
        get => _defaultExchangeConnection;
        set => _defaultExchangeConnection = value;
    }

    public BaseDOMExchangeConfig GlobalDOMConfig => _globalDomConfig;
    public NotificationExchangeConfig GlobalNotificationConfig => _globalNotificationConfig;
    public TradingExchangeConfig GlobalTradingConfig => _globalTradingConfig;
    public GlobalVolumes GlobalVolumes => _globalVolumes;
    public GlobalAutoTakeStop GlobalAutoTakeStop => _globalAutoTakeStop;

    public bool IsDisabled
    {
        get => _isDisabled;
        set => _isDisabled = value;
    }

    public ServerType ServerType
    {
        get => _type;
        set => _type = value;
    }

    public List<RelatedSymbolsException> RelatedSymbolsExceptions => _relatedSymbolsExceptions;
    public Dictionary<string, string> GroupSymbolsExceptions => _groupSymbolsExceptions;
    public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

    public ExchangeProxy? Proxy
    {
        get => _proxy;
        set => _proxy = value;
    }

    public ProxyType ProxyType
    {
        get => _proxyType;
        set => _proxyType = value;
    }

    public bool IsConnectSpot
    {
        get => _isConnectSpot;
        set => _isConnectSpot = value;
    }

    public bool IsConnectFutures
    {
        get => _isConnectFutures;
        set => _isConnectFutures = value;
    }

    public bool CanSeparateSFConnection => false;
    public bool IsSupportLeverages => false;
    public int Priority => int.MaxValue;
    public bool IsSupportDepthUpdate => false;
    public bool IsSupportScaleSync => false;
    public bool IsSupportTrading => false;
    public int DefaultDepthType => 0;
    public bool IsSupportedConnectionTypes => false;
    /// <summary>
    /// null! only silences the nullable warning; the value really is null, matching
    /// IsSupportedConnectionTypes returning false.
    /// </summary>
    public List<UserConnectionType> SupportedConnectionTypes => null!;
    public bool IsOnlyForReferral => false;
    public HashSet<NetworkType> AvailableNetworks => _availableNetworks;

    /// <summary>
    /// Always throws, as does AddUserConnection below, so this exchange can never hold user
    /// connections created through these methods.
    /// </summary>
    public IExchangeUserConnection CreateUserConnection()
    {
        throw new NotSupportedException("Prop trading connections are not exposed through the shared exchange model yet.");
    }

    public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
    {
        throw new NotSupportedException("Prop trading connections are not exposed through the shared exchange model yet.");
    }

    public string GetDefaultName() => Title;
    /// <summary>
    /// The persistence methods from here through LoadFromDB are intentional no-ops: nothing about
    /// this exchange is written to or read from either database context.
    /// </summary>
    public void SaveUserConnectionsToDB(ExchangeDBContext dbContext) { }
    public void SaveGlobalSettings(AppConfigDBContext dbContext) { }
    public void LoadGlobalSettings(AppConfigDBContext dbContext) { }
    public void SaveToDB(ExchangeDBContext dbContext) { }
    public void LoadFromDB(ExchangeDBContext dbContext) { }
    /// <summary>
    /// The credential is ignored; only the cancellation source is forwarded, and the provider's
    /// boolean result is returned unchanged.
    /// </summary>
    public Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource? cancellationTokenSource = null)
        => _marketDataProvider.ConnectAsync(cancellationTokenSource);

    /// <summary>
    /// ConfigureAwait(false) keeps the continuation off the caller's synchronization context.
    /// </summary>
    public async Task DisconnectMarketDataAsync()
        => await _marketDataProvider.DisconnectAsync().ConfigureAwait(false);

    /// <summary>
    /// Completes immediately without touching the provider, so a reconnect request leaves the
    /// current connection state as it is.
    /// </summary>
    public Task ReconnectMarketDataAsync() => Task.CompletedTask;
    /// <summary>
    /// Rejects every key regardless of length.
    /// </summary>
    public bool IsValidAPIKeyByLength(string apiKey) => false;
    public TimeframeMultipliers GetChartTimeframeMultipliers() => TradingViewSymbol.GetDefaultMultipliers();
    public global::Braroro.Enums.KlineIntervalType[] GetSupportedTimeframe(global::Braroro.Enums.SymbolType type) => TradingViewSymbol.GetDefaultTimeframes();
    /// <summary>
    /// No network has a wallet auth service here; AvailableNetworks is never filled in this class.
    /// </summary>
    public IWalletAuthService? GetWalletAuthService(NetworkType network) => null;

    /// <summary>
    /// Returns the symbol's quote asset unchanged; a null symbol throws ArgumentNullException
    /// instead of returning null.
    /// </summary>
    public string GetDexQuotesAsset(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return symbol.QuoteAsset;
    }

    /// <summary>
    /// Accepts any depth type, including values other than DefaultDepthType.
    /// </summary>
    public bool DepthValidation(int depthType) => true;

    /// <summary>
    /// The handler is removed first so that status changes raised while the provider shuts down do
    /// not reach subscribers. The synchronous disposals run before the provider and user connection
    /// storage are awaited.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _marketDataProvider.OnStatusChanged -= OnExchangeConnectionStatusChanged;
        _lifecycle.Dispose();
        _symbolStorage.Dispose();
        await _marketDataProvider.DisposeAsync().ConfigureAwait(false);
        await _userConnectionsStorage.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The status argument is discarded; only the fact that it changed is forwarded, with this
    /// exchange as the sender.
    /// </summary>
    private void OnExchangeConnectionStatusChanged(object? sender, global::Braroro.Enums.ConnectionStatus status)
        => onStatusChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Adds nothing to BaseExchangeLifecycle; it exists only to supply a concrete type bound to
    /// this exchange.
    /// </summary>
    private sealed class PropExchangeLifecycle(IExchange exchange) : BaseExchangeLifecycle(exchange);

    private sealed class PropExchangeAuthorizer : IExchangeAuthorizer
    {
        internal static readonly PropExchangeAuthorizer Instance = new();

        /// <summary>
        /// Returns a faulted task instead of throwing, so awaiting callers see the
        /// NotSupportedException at the await. GetListenKey below throws synchronously.
        /// </summary>
        public Task<IListenKey> AuthorizeAsync(IAuthorizable authorizable)
            => Task.FromException<IListenKey>(CreateUnsupportedException());

        public IListenKey GetListenKey(IAuthorizable authorizable)
            => throw CreateUnsupportedException();

        public Task<IListenKey> RefreshExpiredAsync(IListenKey listenKey)
            => Task.FromException<IListenKey>(CreateUnsupportedException());

        /// <summary>
        /// Deliberately empty, so cleanup paths that remove listen keys complete without an
        /// exception even though none were ever issued.
        /// </summary>
        public void RemoveListenKey(IAuthorizable authorizable)
        {
        }

        private static NotSupportedException CreateUnsupportedException()
            => new("Prop authorization is managed by the product login service.");
    }

    private sealed class PropExchangeErrorsConvert : IExchangeExceptionConverter
    {
        /// <summary>
        /// Every conversion yields the same generic error shown globally, whatever the symbol type
        /// or exception content.
        /// </summary>
        public AppRestExceptionInfo Convert(global::Braroro.Enums.SymbolType symbol, IExchangeException exception)
            => CreateSupportError();

        public AppRestExceptionInfo GetTooManyRequestsException()
            => CreateSupportError();

        /// <summary>
        /// Returning null signals that no exchange-specific message exists; the ref date is left
        /// untouched.
        /// </summary>
        public string? FillSpecificNotification(IExchangeException exception, string? restMessage, Order? order, ref DateTime? date)
            => null;

        private static AppRestExceptionInfo CreateSupportError()
            => new(AppNotification.ExchangeUnspecifiedError, null, global::Braroro.Enums.NotificationOutputType.Global);
    }
}
