/*
 * Adapts the KuCoin exchange to the app's IExchange contract by tying together a lazily created
 * market-data provider, a storage of user connections, symbol storage and the per-exchange DOM,
 * notification, trading, volume and auto take/stop settings. Connections enter through
 * AddUserConnection, both directly and while loading from the database, and the storage's change
 * event hooks each one's status changes so the exchange Status is recomputed from all of them.
 * Changing the proxy, proxy type or spot/futures flags starts disconnects of every connection, and
 * a proxy change outside initialization also reconnects market data. LoadFromDB reads the
 * spot/futures flags before it loads the connections.
 */
using Avalonia.Svg.Skia;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.TradingSystem.Exchanges.Kucoin.MarketData;
using TradeApp.TradingSystem.Exchanges.Kucoin.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart.Settings;
using Task = System.Threading.Tasks.Task;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using MessagePack;
using System.Collections.Frozen;
using SpanJson;

namespace TradeApp.TradingSystem.Exchanges.Kucoin;

internal class KucoinExchange<T> : IExchange, IAsyncDisposable where T : class, IUserConnectionSettings
{
    internal static readonly string KucoinIconUri = "avares://" + Program.DefaultAppName + "/Assets/Icons/SVG/Exchanges/kucoin.svg";

    private KucoinMarketDataProvider? _marketDataProvider;
    private ExchangeProxy? _proxy;
    private ProxyType _proxyType;
    private IExchangeUserConnection? _defaultExchangeUserConnection;
    private IExchangeAuthorizer? _authorizer;
    private bool _isConnectSpot;
    private bool _isConnectFutures;
    private readonly BaseExchangeLifecycle _lifecycle;
    private readonly IExchangeUserConnectionStorage _userConnectionStorage;
    private readonly ExchangeSymbolStorage _symbolStorage;
    private readonly IExchangeExceptionConverter _errorConverter;
    private readonly bool _isBraroro;
    private readonly NotificationExchangeConfig _globalNotificationConfig;
    private ServerType _serverType;

    public event EventHandler<EventArgs>? OnStatusChanged;

    public ExchangeType Type => ExchangeType.Kucoin;
    public ExchangeType RootType => ExchangeType.Kucoin;
    public string Title => Type.GetDescription();
    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public IExchangeAuthorizer Authorizer => _authorizer ??= new KucoinAuthorizer(ExchangeType.Kucoin);
    public BaseExchangeLifecycle Lifecycle => _lifecycle;
    public IExchangeUserConnectionStorage UserConnections => _userConnectionStorage;
    /// <summary>
    /// Created on first access, so DisposeAsync and the save/load methods create the provider if
    /// nothing used it before.
    /// </summary>
    public IMarketDataRootProvider MarketDataProvider => _marketDataProvider ??= new KucoinMarketDataProvider(MarketDataProviderType.Kucoin, this, null, null);
    public ExchangeSymbolStorage SymbolStorage => _symbolStorage;
    public IExchangeExceptionConverter ErrorsConverter => _errorConverter;
    /// <summary>
    /// The setter raises OnStatusChanged on every assignment, even when the value is unchanged, so
    /// each recomputation in the event handlers notifies listeners.
    /// </summary>
    public ExchangeStatus Status { get; set { field = value; OnStatusChanged?.Invoke(this, EventArgs.Empty); } } = ExchangeStatus.Disconnected;
    public SvgImage Icon { get; set; }
    /// <summary>
    /// Builds a new instance on every access, with "." as the decimal separator regardless of the
    /// current culture.
    /// </summary>
    public NumberFormatInfo NumberFormatInfo => new() { NumberDecimalSeparator = "." };
    public string? Referer => null;

    [IgnoreDataMember]
    public IExchangeUserConnection? DefaultExchangeUserConnection
    {
        get
        {
            // When no default is set, the exchange storage is asked to update it first, and the
            // getter then returns whatever the field holds after that call.
            if (_defaultExchangeUserConnection is null)
                TradingCore.ExchangeStorage.UpdateDefaultConnection(this, _defaultExchangeUserConnection);

            return _defaultExchangeUserConnection;
        }

        set => _defaultExchangeUserConnection = value;
    }
    
    public bool IsBraroro => _isBraroro;
    public BaseDOMExchangeConfig GlobalDOMConfig { get; private set; }
    public NotificationExchangeConfig GlobalNotificationConfig => _globalNotificationConfig;
    public TradingExchangeConfig GlobalTradingConfig { get; private set; }
    public GlobalVolumes GlobalVolumes { get; private set; }
    public GlobalAutoTakeStop GlobalAutoTakeStop { get; private set; }

    public bool IsDisabled { get; set; }
    public string BaseKnowledgeBaseURL { get; set; } = "";
    public string RegistrationURL => "https://www.kucoin.com/r/broker/BROKER_CODE";
    public List<RelatedSymbolsException> RelatedSymbolsExceptions { get; } = [];
    public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;
    public ExchangeProxy? Proxy
    {
        get
        {
            return _proxy;
        }
        
        set
        {
            // Assigning an equal proxy is a no-op, including null over null.
            if (Equals(_proxy, value))
                return;
            
            // The disconnect and reconnect calls below start tasks that are not awaited, so the
            // setter returns before they complete; nothing is restarted while the program is still
            // initializing.
            _proxy = value;
            
            if (!ProgramCore.IsInitiallizing)
            {
                foreach (var connection in UserConnections)
                    connection.DisconnectAsync().ConfigureAwait(false);

                ReconnectMarketDataAsync().ConfigureAwait(false);
            }
        }
    }
    public ProxyType ProxyType
    {
        get
        {
            return _proxyType;
        }

        set
        {
            // Unlike Proxy, a change here disconnects connections even during initialization and
            // does not reconnect market data.
            if (_proxyType.Equals(value))
                return;
            
            foreach (var connection in UserConnections)
                connection.DisconnectAsync().ConfigureAwait(false);
            
            _proxyType = value;
        }
    }

    public ServerType ServerType
    {
        get => _serverType;
        set => _serverType = value;
    }

    public bool IsConnectSpot
    {
        get => _isConnectSpot;
        set
        {
            if (_isConnectSpot.Equals(value))
                return;
            
            // Any change in spot/futures mode starts a disconnect of every user connection before
            // the flag is stored; the tasks are not awaited.
            foreach (var connection in UserConnections)
                connection.DisconnectAsync().ConfigureAwait(false);
            
            _isConnectSpot = value;
        }
    }
    
    public bool IsConnectFutures
    {
        get => _isConnectFutures;
        set
        {
            if (_isConnectFutures.Equals(value))
                return;
            
            foreach (var connection in UserConnections)
                connection.DisconnectAsync().ConfigureAwait(false);
            
            _isConnectFutures = value;
        }
    }
    
    public bool CanSeparateSFConnection { get; } = false;
    public bool IsSupportLeverages { get; } = true;
    public bool IsSupportDepthUpdate { get; } = false;
    public bool IsSupportScaleSync { get; } = false;
    public bool IsSupportTrading { get; } = true;
    public int DefaultDepthType { get; } = 0;
    public bool IsSupportedConnectionTypes { get; } = false;
    public List<UserConnectionType>? SupportedConnectionTypes { get; } = null;
    public bool IsOnlyForReferral { get;} = false;
    public HashSet<NetworkType> AvailableNetworks => [];
    public Dictionary<string, string> GroupSymbolsExceptions { get; } = new(StringComparer.Ordinal);
    
    public KucoinExchange()
    {
        _lifecycle = new KucoinLifecycle(this);
        _symbolStorage = new ExchangeSymbolStorage(Type);
        _userConnectionStorage = new ExchangeConnectionStorage();
        _userConnectionStorage.OnCollectionChanged += UserConnectionStorageOnCollectionChanged;
        _errorConverter = new KucoinExceptionConverter();
        GlobalDOMConfig = new DOMExchangeConfig(Type);
        _globalNotificationConfig = new NotificationExchangeConfig(Type);
        GlobalVolumes = new GlobalVolumes(Type);
        GlobalAutoTakeStop = new GlobalAutoTakeStop(Type);
        GlobalTradingConfig = new TradingExchangeConfig(Type);
        
        InitializeIcon();
        
        // Replaces the empty list from the property initializer.
        RelatedSymbolsExceptions =
        [
            new RelatedSymbolsException("BTC-USDT", "XBTUSDTM"),
        ];
        
        // Ordinal comparison makes the lookup case-sensitive, so a key matches only with exactly
        // the same characters.
        GroupSymbolsExceptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "XBTUSDT", "BTC" },
            { "0GUSDT", "0G" },
            { "0G/USDT", "0G" },
            { "FUN/USDT", "SPORTFUN" },
            { "LONGXIAUSDT", "龙虾" },
            { "LONGXIA/USDT", "龙虾" },
            { "BINANCELIFEUSDT", "币安人生" },
            { "BNRENSHENG/USDT", "币安人生" },
            { "SOLAYERUSDT", "LAYER" }, 
            { "COPPERUSDT", "XCU" },
            { "NATGASUSDT", "NG" }, 
            { "BNC/USDT", "" }
        };
    }
    
    public IExchangeUserConnection CreateUserConnection()
    {
        // The empty connection is not added to UserConnections or the global storage;
        // AddUserConnection does that.
        var userConnection = KucoinUserConnection.CreateEmpty();

        return userConnection;
    }
    
    public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
    {
        var userConnection = new KucoinUserConnection(settings, handler);
        
        // Adding to this storage raises OnCollectionChanged, which subscribes to the connection's
        // status changes and recomputes Status, before it is also registered in the app-wide
        // connection storage.
        UserConnections.Add(userConnection);
        
        TradingCore.ExchangeUserConnectionStorage.Add(userConnection);
        
        return userConnection;
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first keeps removals made while the connections are disposed from running
        // the status handler on a half-disposed exchange.
        UserConnections.OnCollectionChanged -= UserConnectionStorageOnCollectionChanged;
        _lifecycle.Dispose();
        _symbolStorage.Dispose();
        await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
        await UserConnections.DisposeAsync().ConfigureAwait(false);
    }

    public string GetDefaultName()
    {
        return UserConnections.GetDefaultName(Type.GetDescription());
    }

    public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
    {
        SaveUserConnectionsToConfig(dbContext);
    }

    public void SaveGlobalSettings(AppConfigDBContext dbContext)
    {
        GlobalVolumes.SaveToDB(dbContext);
        GlobalNotificationConfig.SaveToDB(dbContext);
        GlobalTradingConfig.SaveToDB(dbContext);
    }
    
    public void LoadGlobalSettings(AppConfigDBContext dbContext)
    {
        GlobalVolumes.LoadFromDB(dbContext);
        GlobalNotificationConfig.LoadFromDB(dbContext);
        
        // When OldLoadFromDB returns true, GlobalTradingConfig.LoadFromDB is skipped; it runs only
        // when that call returns false.
        if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
            GlobalTradingConfig.LoadFromDB(dbContext);
    }
    
    public void SaveToDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type, null);

        dbContext.AddRange(
            new DBSettingItem(GetSettingKey(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
            new DBSettingItem(GetSettingKey(nameof(IsConnectFutures)), IsConnectFutures.ToString())
        );
        
        GlobalDOMConfig.SaveToDB(dbContext);
        MarketDataProvider.SaveToDB(dbContext);
        
        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type, null);
    }

    public void LoadFromDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type, null);

        var isConnectSpot = dbContext.Find<DBSettingItem>(GetSettingKey(nameof(IsConnectSpot)));
        // A missing row or a value bool.TryParse rejects gives true; otherwise the parsed value is
        // used, so "False" gives false and an absent key gives true. Because this goes through the
        // setter, a change starts disconnects of the connections already present.
        IsConnectSpot = (isConnectSpot is null || !bool.TryParse(isConnectSpot.Data, out var isConnectSpotData)) || isConnectSpotData;
        
        var isConnectFutures = dbContext.Find<DBSettingItem>(GetSettingKey(nameof(IsConnectFutures)));
        IsConnectFutures = (isConnectFutures is null || !bool.TryParse(isConnectFutures.Data, out var isConnectFuturesData)) || isConnectFuturesData;
        
        MarketDataProvider.LoadFromDB(dbContext);
        GlobalDOMConfig.LoadFromDB(dbContext);
        // Runs after the flags are set, so connections added here are not disconnected by the
        // setters above.
        LoadUserConnectionsFromDB(dbContext);
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type, null);
    }

    public async Task<bool> ConnectMarketDataAsync(ExchangeCredential? credential, CancellationTokenSource? cancellationTokenSource = null)
    {
        // Stays true when the provider is disabled, already connected or in progress; only a
        // failed connect from the Disconnected state makes it false.
        bool isResult = true;

        if (MarketDataProvider.IsEnabled)
        {
            // Awaited before the status is read, so the switch below sees the status the provider
            // has after that call.
            await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);

            switch (MarketDataProvider.ShortStatus)
            {
                case ExchangeStatus.Disconnected:
                    // The credential is replaced only when a new connect is started; a provider
                    // that is already connected keeps its earlier credential.
                    MarketDataProvider.Credential = credential;
                    isResult &= await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                    break;
                case ExchangeStatus.Connected:
                    break;
                case ExchangeStatus.InProgress:
                    break;
            }
        }

        return isResult;
    }
    
    public async Task DisconnectMarketDataAsync()
    {
        await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
    }
    
    public async Task ReconnectMarketDataAsync()
    {
        await DisconnectMarketDataAsync().ConfigureAwait(false);
        // The restricted-location flag is cleared, and a null credential is passed, so the
        // reconnect is not refused because of an earlier restriction.
        MarketDataProvider.IsDisabledByRestrictedLocation = false;
        await ConnectMarketDataAsync(null).ConfigureAwait(false);
    }

    public bool IsValidAPIKeyByLength(string apiKey)
    {
        // Only the length is checked, with no test of the characters; a null key throws.
        return apiKey.Length == 90;
    }

    public TimeframeMultipliers GetChartTimeframeMultipliers()
    {
        return Windows.Chart.TradingViewSymbol.GetDefaultMultipliers();
    }

    public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
    {
        // The same list is returned for every SymbolType, and a new array is created on each call.
        return
        [
            KlineIntervalType.OneSecond,
            KlineIntervalType.FiveSeconds,
            KlineIntervalType.TenSeconds,
            KlineIntervalType.FifteenSeconds,
            KlineIntervalType.ThirtySeconds,
            KlineIntervalType.OneMinute,
            KlineIntervalType.FiveMinutes,
            KlineIntervalType.FifteenMinutes,
            KlineIntervalType.ThirtyMinutes,
            KlineIntervalType.OneHour,
            KlineIntervalType.FourHours,
            KlineIntervalType.OneDay,
            KlineIntervalType.OneWeek,
        ];
    }
    
    public IWalletAuthService? GetWalletAuthService(NetworkType network) => null;

    public string GetDexQuotesAsset(Symbol symbol) => symbol.QuoteAsset;

    public bool DepthValidation(int depthType)
    {
        return true;
    }

    protected virtual void SaveUserConnectionsToConfig(ExchangeDBContext context)
    {
        foreach (var userConnection in UserConnections)
        {
            // Settings are added as the connection holds them, one row per connection in
            // UserConnections.
            var settings = userConnection.Settings as KucoinUserConnectionSettings;
            context.KucoinUserConnections.Add(settings);
        }
    }
    
    protected virtual void LoadUserConnectionsFromDB(ExchangeDBContext context)
    {
        foreach (var settings in context.KucoinUserConnections)
        {
            // Rows of another exchange type in the shared table are skipped; each kept row goes
            // through AddUserConnection, so it is also hooked up and registered globally.
            if (settings.Type != Type) continue;
            AddUserConnection(settings);
        }
    }
    
    [MemberNotNull(nameof(Icon))]
    private void InitializeIcon()
    {
        Icon = new SvgImage()
        {
            Source = SvgSource.Load(KucoinIconUri),
        };
    }
    
    /// <summary>
    /// Only the first argument is used, giving keys such as "KucoinExchange.IsConnectSpot" because
    /// nameof drops the generic parameter; calling it with no arguments throws
    /// IndexOutOfRangeException.
    /// </summary>
    private string GetSettingKey(params object[] properties) => $"{nameof(KucoinExchange<T>)}.{properties[0]}";

    #region Events

    private void UserConnectionStorageOnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs args)
    {
        switch (args.ChangingType)
        {
            case CollectionChangesType.Added:
                args.Sender.OnStatusChanged += UserConnectionSenderOnStatusChanged;
                break;
            case CollectionChangesType.Removed:
                args.Sender.OnStatusChanged -= UserConnectionSenderOnStatusChanged;
                // Clearing the default avoids holding on to a removed connection; the comparison
                // goes through the getter, which may ask the exchange storage to update the
                // default when none is set.
                if (args.Sender == DefaultExchangeUserConnection)
                    DefaultExchangeUserConnection = null;
                
                break;
        }
            
        // Recomputed after every add or remove so Status reflects the current set of connections.
        Status = UserConnections.GetStatus();
    }

    private void UserConnectionSenderOnStatusChanged(object? sender, StatusChangedEventArgs args)
    {
        // Any single connection's status change recomputes the combined status from all
        // connections rather than copying that connection's status.
        Status = UserConnections.GetStatus();
    }

    #endregion
}
