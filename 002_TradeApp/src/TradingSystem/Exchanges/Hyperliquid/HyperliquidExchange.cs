/*
 * Adapts one exchange to the app's exchange interface. It owns the user-connection storage, the
 * symbol storage, the global DOM, volume, notification, trading and auto take/stop settings, and a
 * market-data provider that is created on first use. Its own status is derived from its user
 * connections: handlers are attached as connections are added and detached as they are removed,
 * and each change recomputes the status. Changing the proxy, proxy type or spot/futures flags
 * starts a disconnect of every user connection, and a proxy change also restarts market data.
 * Settings are written to and read back from database contexts under string keys built by one
 * helper.
 */
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;
using Avalonia.Svg.Skia;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid;

internal sealed class HyperliquidExchange<T> : IExchange
    where T : class, IUserConnectionSettings
{
    #region Fields

    /// <summary>
    /// Starts as Disconnected and is replaced by the aggregate of the user connections' statuses
    /// whenever the collection or any connection's status changes.
    /// </summary>
    private ExchangeStatus _status = ExchangeStatus.Disconnected;

    /// <summary>
    /// Left null until MarketDataProvider is first read, which creates it.
    /// </summary>
    private HyperliquidMarketDataProvider _marketDataProvider;
    private IExchangeUserConnection _defaultExchangeUserConnection;
    private ExchangeProxy _proxy;
    private ProxyType _proxyType;
    private bool _isConnectSpot;
    private bool _isConnectFutures;
    private string _baseKnowledgeBaseURL = string.Empty;

    private readonly BaseExchangeLifecycle _lifecycle;
    private readonly IExchangeUserConnectionStorage _userConnections;
    private readonly ExchangeSymbolStorage _symbolsStorage;
    private readonly IExchangeExceptionConverter _errorsConverter;
    #endregion
    #region Propertyes

    public event EventHandler<EventArgs> OnStatusChanged;

    /// <summary>
    /// Resolved from the application's embedded assets by initIcon.
    /// </summary>
    internal static readonly string HyperliquidIconUri = $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/hyperliquid.svg";

    private SvgImage _icon;

    private BaseDOMExchangeConfig _globalDOMConfig;
    private readonly NotificationExchangeConfig _globalNotificationConfig;
    private TradingExchangeConfig _globalTradingConfig;
    private GlobalVolumes _globalVolumes;
    private GlobalAutoTakeStop _globalAutoTakeStop;
    private bool _isDisabled;
    /// <summary>
    /// The constructor replaces this initial empty list with the fixed entries it builds.
    /// </summary>
    private readonly List<RelatedSymbolsException> _relatedSymbolsExceptions = new();

    private ServerType _serverType;
    /// <summary>
    /// Both flags are fixed at true and only exposed through read-only properties.
    /// </summary>
    private readonly bool _canSeparateSFConnection = true;
    private readonly bool _isSupportLeverages = true;
    private readonly List<UserConnectionType> _supportedConnectionTypes;
    /// <summary>
    /// Set in the constructor with ordinal comparison, so lookups are case-sensitive and exact.
    /// </summary>
    private readonly Dictionary<string, string> _groupSymbolsExceptions;

    public string Title => Type.GetDescription();

    public string BaseKnowledgeBaseURL
    {
        get => _baseKnowledgeBaseURL;
        set => _baseKnowledgeBaseURL = value;
    }

    public string RegistrationURL => "https://app.hyperliquid.xyz/join/BRARORO";

    public ExchangeType Type => ExchangeType.Hyperliquid;

    public ExchangeType RootType => ExchangeType.Hyperliquid;

    public bool IsBraroro => false;

    public string Referer => "YOUR_REFERER_ADDRESS";

    public IExchangeAuthorizer Authorizer => throw new NotSupportedException("Hyperliquid exchange doesn't support IExchangeAuthorizer");

    public ExchangeStatus Status
    {
        get => _status;
        set
        {
            // The event fires on every assignment, even when the new value equals the old one, so
            // subscribers are notified each time the handlers below recompute the status.
            _status = value; OnStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public BaseExchangeLifecycle Lifecycle => _lifecycle;

    public IExchangeUserConnectionStorage UserConnections => _userConnections;

    /// <summary>
    /// Reading this property creates the provider when none exists yet. Every call below, including
    /// the one in disposal, therefore works on an instance.
    /// </summary>
    public IMarketDataRootProvider MarketDataProvider => _marketDataProvider ??= new HyperliquidMarketDataProvider(MarketDataProviderType.Hyperliquid, this);

    public ExchangeSymbolStorage SymbolStorage => _symbolsStorage;

    public IExchangeExceptionConverter ErrorsConverter => _errorsConverter;

    [MemberNotNull(nameof(Icon))]
    private void initIcon()
    {
        // MemberNotNull lets the constructor rely on Icon being set once this runs.
        Icon = new SvgImage()
        {
            Source = SvgSource.Load(HyperliquidIconUri, null)
        };
    }

    public SvgImage Icon
    {
        get => _icon;
        set => _icon = value;
    }

    /// <summary>
    /// Each read returns a new instance whose decimal separator is a dot, so callers may change
    /// their copy without affecting others.
    /// </summary>
    public NumberFormatInfo NumberFormatInfo => new()
    {
        NumberDecimalSeparator = "."
    };

    /// <summary>
    /// Если нет подключений пользователей - берём дефолтный до сохранения его в базе
    /// </summary>
    [IgnoreDataMember]
    public IExchangeUserConnection DefaultExchangeUserConnection
    {
        get
        {
            // When no default is held, the exchange storage is asked to update this exchange's
            // default before the field is read back and returned.
            if (_defaultExchangeUserConnection == null)
            {
                TradingCore.ExchangeStorage.UpdateDefaultConnection(this, _defaultExchangeUserConnection);
            }

            return _defaultExchangeUserConnection;
        }
        set => _defaultExchangeUserConnection = value;
    }

    public BaseDOMExchangeConfig GlobalDOMConfig
    {
        get => _globalDOMConfig;
        private set => _globalDOMConfig = value;
    }

    public NotificationExchangeConfig GlobalNotificationConfig => _globalNotificationConfig;

    public TradingExchangeConfig GlobalTradingConfig
    {
        get => _globalTradingConfig;
        private set => _globalTradingConfig = value;
    }

    public GlobalVolumes GlobalVolumes
    {
        get => _globalVolumes;
        private set => _globalVolumes = value;
    }

    public GlobalAutoTakeStop GlobalAutoTakeStop
    {
        get => _globalAutoTakeStop;
        private set => _globalAutoTakeStop = value;
    }

    public bool IsDisabled
    {
        get => _isDisabled;
        set => _isDisabled = value;
    }

    public List<RelatedSymbolsException> RelatedSymbolsExceptions => _relatedSymbolsExceptions;
    public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

    public ExchangeProxy Proxy
    {
        get => _proxy;
        set
        {
            // An equal proxy, or null over null, returns before the reconnect branch.
            if (Equals(_proxy, value)) return;
            // The new value is stored before the reconnect work begins. The connections and market
            // data started below therefore see it.
            _proxy = value;
            // While the program is still initializing, only the value is stored and nothing is
            // reconnected.
            if (!ProgramCore.IsInitiallizing)
            {
                //переподключаемся юзер-подключения
                foreach (var connection in UserConnections)
                {
                    // Each disconnect is started and not awaited. The setter returns before the
                    // connections have finished closing.
                    connection.DisconnectAsync().ConfigureAwait(false);
                }

                //переподключаем маркет-дату
                //лучше тут выполнять переподключение для лучшей синхронизации с проксями на юзер-подключениях
                ReconnectMarketDataAsync().ConfigureAwait(false);
            }
        }
    }

    public ProxyType ProxyType
    {
        get => _proxyType;
        set
        {
            // An unchanged value returns early, so connections are only dropped on a real change.
            // Unlike the proxy setter, the new value is stored after the disconnects have been
            // started.
            if (_proxyType.Equals(value)) return;

            //переподключаемся юзер-подключения
            foreach (var connection in UserConnections)
            {
                connection.DisconnectAsync().ConfigureAwait(false);
            }

            _proxyType = value;
        }
    }

    /// <summary>
    /// Mainnet/testnet. Для MarketData отдельно
    /// </summary>
    public ServerType ServerType
    {
        get => _serverType;
        set { _serverType = value; }
    }

    public bool IsConnectSpot
    {
        get => _isConnectSpot;
        set
        {
            // The same rule holds for the futures flag below: an unchanged value does nothing. A
            // changed value starts a disconnect of every user connection before the value is
            // stored.
            if (_isConnectSpot.Equals(value)) return;

            //переподключаемся юзер-подключения
            foreach (var connection in UserConnections)
            {
                connection.DisconnectAsync().ConfigureAwait(false);
            }

            _isConnectSpot = value;
        }
    }

    public bool IsConnectFutures
    {
        get => _isConnectFutures;
        set
        {
            if (_isConnectFutures.Equals(value)) return;

            //переподключаемся юзер-подключения
            foreach (var connection in UserConnections)
            {
                connection.DisconnectAsync().ConfigureAwait(false);
            }

            _isConnectFutures = value;
        }
    }

    public bool CanSeparateSFConnection => _canSeparateSFConnection;

    public bool IsSupportLeverages => _isSupportLeverages;
    public bool IsSupportDepthUpdate => true;
    public bool IsSupportScaleSync => true;
    public bool IsSupportTrading => true;

    public int DefaultDepthType => (int)HyperliquidOrderBookDepthType.StandartDepth;
    public bool IsSupportedConnectionTypes => true;
    public List<UserConnectionType> SupportedConnectionTypes => _supportedConnectionTypes;
    public bool IsOnlyForReferral => true;

    /// <summary>
    /// Each read builds a new set that holds only ARB.
    /// </summary>
    public HashSet<NetworkType> AvailableNetworks => new() { NetworkType.ARB };

    public Dictionary<string, string> GroupSymbolsExceptions => _groupSymbolsExceptions;

    #endregion

    public HyperliquidExchange()
    {
        // The lifecycle receives this instance before the other members are assigned.
        _lifecycle = new HyperliquidLifecycle(this);

        _symbolsStorage = new ExchangeSymbolStorage(Type);
        _userConnections = new ExchangeConnectionStorage();
        // The handler is attached before any connection is added. Every connection later added
        // through AddUserConnection or LoadFromDB therefore gets its status handler.
        UserConnections!.OnCollectionChanged += OnConnectionCollectionChanged;

        _errorsConverter = new HyperliquidExceptionConverter();

        GlobalDOMConfig = new HyperliquidDOMExchangeConfig(Type);
        _globalNotificationConfig = new(Type);
        GlobalVolumes = new(Type);
        GlobalAutoTakeStop = new(Type);
        GlobalTradingConfig = new(Type);

        initIcon();

        // These three entries replace the list from the field initializer.
        _relatedSymbolsExceptions = new List<RelatedSymbolsException>()
        {
            new("@11", "kPEPE"),
            new("@76", string.Empty),
            new(string.Empty, "0G"),
        };
        // Maps each listed symbol name to the name used in its place, keyed exactly as written.
        // For example, "kPEPEUSDC" maps to "PEPE", but "KPEPEUSDC" has no entry.
        _groupSymbolsExceptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            //Spot
            { "AVAX0/USDC", "AVAX" },
            { "HPENGU/USDC", "PENGU" },
            { "HREKT/USDC", "REKTCOIN" },
            { "LINK0/USDC", "LINK" },
            { "XAUT0/USDC", "XAUT" },
            { "kBONKUSDC", "BONK" },
            { "kFLOKIUSDC", "FLOKI" },
            { "kLUNCUSDC", "LUNC" },
            { "kNEIROUSDC", "NEIRO" },
            { "kPEPEUSDC", "PEPE" },
            { "kSHIBUSDC", "SHIB" },
            { "0GUSDC", "0G" },
            { "FUN/USDC", "SPORTFUN" },
            { "FXRP/USDC", "XRP" },
            { "HSEI/USDC", "SEI" },
            { "HTAO/USDC", "TAO" },
            { "MMOVE/USDC", "MOVE" },
            { "WMNT/USDC", "MNT" },
            { "BNB0/USDC", "BNB" },
            { "CFX0/USDC", "CFX" },
            { "SPCXD/USDC", "SPCX" },
            { "USDT0/USDC", "USDT" },
            //xyz Futures
            //Precious Metals
            { "xyz:GOLDUSDC", "XAU" },
            { "xyz:SILVERUSDC", "XAG" },
            { "xyz:PLATINUMUSDC", "XPT" },
            { "xyz:PALLADIUMUSDC", "XPD" },
            { "xyz:COPPERUSDC", "XCU" },
            //Energy
            { "xyz:CLUSDC", "CL" },
            { "xyz:BRENTOILUSDC", "BZ" },
            { "xyz:NATGASUSDC", "NG" },
        };
        // Wallet is the only connection type offered for this exchange.
        _supportedConnectionTypes = [UserConnectionType.Wallet];
    }

    /// <inheritdoc />
    public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler handler = null)
    {
        // The new connection is registered in this exchange's storage, which raises the
        // collection-changed handler and the status recompute. It is also registered in the
        // application-wide connection storage.
        var connection = new HyperliquidUserConnection(settings, handler);
        UserConnections.Add(connection);
        TradingCore.ExchangeUserConnectionStorage.Add(connection);
        return connection;
    }

    /// <inheritdoc />
    public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource cancellationTokenSource = null)
    {
        // When the provider is not enabled, nothing is connected and the method still reports
        // true.
        if (MarketDataProvider.IsEnabled)
        {
            // Waits while the provider is mid-operation before its short status is read, so an
            // in-progress connect is not started a second time.
            await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);
            switch (MarketDataProvider.ShortStatus)
            {
                // Only a disconnected provider takes the credential and is connected, and the
                // result of that connect is returned. Every other status counts as success without
                // any new call.
                case ExchangeStatus.Disconnected:
                    MarketDataProvider.Credential = credential;
                    return await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);

                case ExchangeStatus.Connected:
                case ExchangeStatus.InProgress:
                default:
                    return true;
            }
        }

        return true;
    }

    /// <inheritdoc />
    public IExchangeUserConnection CreateUserConnection()
    {
        return HyperliquidUserConnection.CreateEmpty();
    }

    /// <inheritdoc />
    public async Task DisconnectMarketDataAsync()
    {
        await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The handler is detached first, so removing connections during disposal does not
        // recompute the status or raise OnStatusChanged.
        UserConnections.OnCollectionChanged -= OnConnectionCollectionChanged;

        _lifecycle.Dispose();
        _symbolsStorage.Dispose();

        // The market-data provider is disposed before the user connections.
        await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
        await UserConnections.DisposeAsync().ConfigureAwait(false);
    }

    public TimeframeMultipliers GetChartTimeframeMultipliers()
    {
        return TradingViewSymbol.GetDefaultMultipliers();
    }

    public string GetDefaultName()
    {
        return UserConnections.GetDefaultName(Type.GetDescription());
    }

    public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
    {
        return TradingViewSymbol.GetDefaultTimeframes();
    }

    public bool IsValidAPIKeyByLength(string apiKey)
    {
        // Every key length is accepted.
        return true;
    }

    public void LoadFromDB(ExchangeDBContext dbContext)
    {
        // Each setting below is read under the key GetIdByProperty builds for it. That key must
        // match the one SaveToDB writes.
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);

        {
            var item = dbContext.Find<DBSettingItem>(GetIdByProperty(nameof(IsConnectSpot)));
            // A missing record or unparsable text gives true, so both markets default to
            // connected. Only a stored "False" turns the flag off. The flags are set before
            // connections are loaded further down, so the setters' disconnect loops do not reach
            // those connections.
            IsConnectSpot = item == null || !bool.TryParse(item.Data, out var value) || value;
        }

        {
            var item = dbContext.Find<DBSettingItem>(GetIdByProperty(nameof(IsConnectFutures)));
            IsConnectFutures = item == null || !bool.TryParse(item.Data, out var value) || value;
        }

        {
            MarketDataProvider.LoadFromDB(dbContext);
        }

        {
            GlobalDOMConfig.LoadFromDB(dbContext);
        }

        //user connections
        foreach (var connSettings in dbContext.HyperliquidUserConnections)
        {
            // The table can hold settings for more than this exchange type, so only matching rows
            // become connections.
            if (connSettings.Type == Type) AddUserConnection(connSettings);
        }

        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
    }

    /// <summary>
    /// Writes volumes, notification and trading settings. GlobalAutoTakeStop and the DOM config are
    /// not written here.
    /// </summary>
    public void SaveGlobalSettings(AppConfigDBContext dbContext)
    {
        GlobalVolumes.SaveToDB(dbContext);
        _globalNotificationConfig.SaveToDB(dbContext);
        GlobalTradingConfig.SaveToDB(dbContext);
    }

    public void LoadGlobalSettings(AppConfigDBContext dbContext)
    {
        GlobalVolumes.LoadFromDB(dbContext);
        _globalNotificationConfig.LoadFromDB(dbContext);
        // The trading config is read from its own record only when OldLoadFromDB on the auto
        // take/stop settings returns false.
        if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
            GlobalTradingConfig.LoadFromDB(dbContext);
    }

    /// <inheritdoc />
    public async Task ReconnectMarketDataAsync()
    {
        // Disconnects first so that ConnectMarketDataAsync sees Disconnected and actually
        // connects.
        await DisconnectMarketDataAsync().ConfigureAwait(false);
        // Clears the restricted-location flag so the provider can connect again after an earlier
        // location block.
        MarketDataProvider.IsDisabledByRestrictedLocation = false;
        // Passes no credential, so the provider's credential is set to null when it reconnects.
        await ConnectMarketDataAsync(null).ConfigureAwait(false);
    }

    public void SaveToDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);

        // The keys match those LoadFromDB reads, and the values are written with bool.ToString,
        // which bool.TryParse reads back.
        dbContext.AddRange(
        [
            new DBSettingItem(GetIdByProperty(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
            new DBSettingItem(GetIdByProperty(nameof(IsConnectFutures)), IsConnectFutures.ToString()),
        ]);

        GlobalDOMConfig.SaveToDB(dbContext);
        MarketDataProvider.SaveToDB(dbContext);

        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
    }

    /// <inheritdoc />
    public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
    {
        foreach (var conn in UserConnections)
        {
            // Settings are stored in the exchange-specific table through a cast to that exchange's
            // settings type.
            var connSettings = conn.Settings as HyperliquidUserConnectionSettings;
            dbContext.HyperliquidUserConnections.Add(connSettings);
        }
    }

    public IWalletAuthService GetWalletAuthService(NetworkType network)
    {
        // A new service is created on each call, whatever network is requested.
        return new HyperliquidWalletAuthService();
    }

    internal static string GetDexQuotesAssetFromSymbol(Symbol symbol)
    { // извлекаем строку из BaseAsset с начала строки до ':' включительно
        // Takes BaseAsset up to and including the first colon. For "xyz:GOLD" the colon is at
        // index 3, so the prefix is "xyz:" and the result for quote "USDC" is "xyz:USDC". For a
        // base with no colon, IndexOf gives -1, the length becomes 0, the prefix is empty, and the
        // bare QuoteAsset is returned.
        var baseAssetPrefix = symbol.BaseAsset.Substring(0, symbol.BaseAsset.IndexOf(':', StringComparison.Ordinal) + 1);

        return string.IsNullOrEmpty(baseAssetPrefix)
            ? symbol.QuoteAsset
            : $"{baseAssetPrefix}{symbol.QuoteAsset}";
    }

    public string GetDexQuotesAsset(Symbol symbol)
    {
        return GetDexQuotesAssetFromSymbol(symbol);
    }

    public bool DepthValidation(int depthType)
    {
        // Standard depth is always valid, and any value other than the two named depth types is
        // rejected.
        if (depthType == (int)HyperliquidOrderBookDepthType.StandartDepth)
            return true;

        if (depthType == (int)HyperliquidOrderBookDepthType.GoldRushDepth)
        {
            // Gold-rush depth needs both a configured API key and at least one user connection
            // that passes its own gold-rush check. The first connection that passes returns true.
            if (string.IsNullOrEmpty(HyperliquidConsts.GoldRushApiKey))
                return false;

            foreach (var connection in UserConnections.Cast<HyperliquidUserConnection>())
            {
                if (connection.CheckIsValidForGoldRush())
                    return true;
            }
        }

        return false;
    }

    private string GetIdByProperty(params object[] properties)
    {
        // Only the first argument is used. nameof drops the generic argument, so IsConnectSpot
        // gives "HyperliquidExchange.IsConnectSpot" for every T.
        return $"{nameof(HyperliquidExchange<T>)}.{properties[0]}";
    }

    private void OnConnectionCollectionChanged(object sender, UserConnectionsUpdatedEventArgs a)
    {
        switch (a.ChangingType)
        {
            case CollectionChangesType.Added:
                // Each added connection's status changes now recompute this exchange's status
                // through the handler below.
                a.Sender.OnStatusChanged += OnUserConnectionStatusChanged;
                break;

            case CollectionChangesType.Removed:
                a.Sender.OnStatusChanged -= OnUserConnectionStatusChanged;
                // Removing the current default clears it. The next read of
                // DefaultExchangeUserConnection then asks the exchange storage to choose one
                // again.
                if (a.Sender == DefaultExchangeUserConnection)
                {
                    DefaultExchangeUserConnection = null;
                }
                break;
        }
        // Runs for every change type, including ones not matched above, and raises OnStatusChanged
        // through the setter.
        Status = UserConnections.GetStatus();
    }

    private void OnUserConnectionStatusChanged(object sender, StatusChangedEventArgs a)
    {
        // Any single connection's status change recomputes the aggregate over all connections, not
        // just that one.
        Status = UserConnections.GetStatus();
    }
}
