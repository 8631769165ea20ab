/*
 * Represents one exchange and owns its lifecycle, symbol table, error converter, lazily created
 * market-data provider, user connections, and the global DOM, notification, volume, SL/TP and
 * trading settings. The constructor builds all of these and subscribes OnUserConnectionChanged to
 * the connection collection. That handler attaches to the status of each connection the collection
 * reports as added, and folds every connection status into the exchange Status, which raises
 * OnStatusChanged on each assignment. Changing the proxy, the proxy type or the spot/futures flags
 * disconnects every user connection without waiting, and a proxy change also restarts market data.
 * LoadFromDB restores the spot/futures flags first, then the market-data provider and DOM config,
 * and the user connections last.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.Serialization;
using Avalonia.Svg.Skia;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Exchanges.OKX.MarketData;
using TradeApp.TradingSystem.Exchanges.OKX.Trading;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.OKX;

/// <summary>
/// Реализует функционал биржи OKX
/// </summary>
internal class OKXExchange<T> : IExchange where T : class, IUserConnectionSettings
{
    public event EventHandler<EventArgs> OnStatusChanged;

    #region Properties

    /// <summary>
    /// Тип биржи
    /// </summary>
    public ExchangeType Type => ExchangeType.OKX;

    /// <summary>
    /// Returns the same value as Type for this exchange.
    /// </summary>
    public ExchangeType RootType => ExchangeType.OKX;

    /// <summary>
    /// Название биржи
    /// </summary>
    public string Title => ExchangeTypeUtility.GetDisplayName(Type);

    /// <summary>
    /// Авторизатор
    /// </summary>
    public IExchangeAuthorizer Authorizer => throw new NotSupportedException("OKX exchange doesn't support IExchangeAuthorizer");

    /// <summary>
    /// Жизненный цикл биржи: установка, обновление, запуск
    /// </summary>
    public BaseExchangeLifecycle Lifecycle { get { return exchangeLifecycle; } }

    private readonly BaseExchangeLifecycle exchangeLifecycle;

    /// <summary>
    /// Подключения к бирже
    /// </summary>
    public IExchangeUserConnectionStorage UserConnections { get { return exchangeUserConnectionStorage; } }

    private readonly IExchangeUserConnectionStorage exchangeUserConnectionStorage;

    /// <summary>
    /// Поставщик рыночных данных
    /// </summary>
    public virtual IMarketDataRootProvider MarketDataProvider
    {
        get
        {
            // The provider is created on first read and cached. DisposeAsync reads this property
            // too, so disposing an exchange whose provider was never used creates one just to
            // dispose it.
            if (marketDataProvider == null)
            {
                marketDataProvider = new OKXMarketDataProvider(MarketDataProviderType.OKX, this);
            }
            return marketDataProvider;
        }
    }

    private OKXMarketDataProvider marketDataProvider;

    /// <summary>
    /// Реализует функционал для работы с таблицей торговых пар
    /// </summary>
    public ExchangeSymbolStorage SymbolStorage { get { return symbolStorage; } }

    private readonly ExchangeSymbolStorage symbolStorage;

    public IExchangeExceptionConverter ErrorsConverter { get { return errorsConverter; } }

    private readonly IExchangeExceptionConverter errorsConverter;

    /// <summary>
    /// Статус биржи
    /// </summary>
    public ExchangeStatus Status
    {
        get { return status; }
        // Raises OnStatusChanged on every assignment, even when the new value equals the old one.
        // Both connection handlers near the end of the class assign here after each change.
        set
        {
            status = value;
            OnStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Stays Disconnected until a connection change recomputes the aggregate status.
    /// </summary>
    private ExchangeStatus status = ExchangeStatus.Disconnected;

    /// <summary>
    /// Иконка
    /// </summary>
    public SvgImage Icon { get; set; }

    /// <summary>
    /// Нумерация для разделителей
    /// </summary>
    public System.Globalization.NumberFormatInfo NumberFormatInfo
        => new() { NumberDecimalSeparator = "."};

    /// <summary>
    /// Ссылка с определенным айди, чтобы отслеживать и транслировать наших клиентов
    /// </summary>
    public string Referer => "<OKX_REFERRAL_ID>";

    /// <summary>
    /// Подключение по умолчанию
    /// </summary>
    [IgnoreDataMember]
    public IExchangeUserConnection DefaultExchangeUserConnection
    {
        get
        {
            // When no default is set, this asks the global exchange storage to update the default
            // for this exchange. It then returns the field as it stands after that call, which may
            // still be null.
            if (exchangeUserConnection == null)
            {
                TradingCore.ExchangeStorage.UpdateDefaultConnection(this, exchangeUserConnection);
            }
            return exchangeUserConnection;
        }
        set { exchangeUserConnection = value; }
    }

    /// <summary>
    /// Written by the setter, and reset to null when the current default connection is removed from
    /// UserConnections.
    /// </summary>
    private IExchangeUserConnection? exchangeUserConnection;

    /// <summary>
    /// Является ли биржа проводящей наших рефералов
    /// </summary>
    public virtual bool IsBraroro => isBraroro;

    /// <summary>
    /// Never assigned in this class, so the field keeps false unless a subclass overrides
    /// IsBraroro.
    /// </summary>
    private readonly bool isBraroro;

    /// <summary>
    /// Глобальные настройки детализации
    /// </summary>
    public BaseDOMExchangeConfig GlobalDOMConfig { get; private set; }

    /// <summary>
    /// Глобальные настройки нотификаций
    /// </summary>
    public NotificationExchangeConfig GlobalNotificationConfig { get { return globalNotificationConfig; } }

    private readonly NotificationExchangeConfig globalNotificationConfig;

    /// <summary>
    /// Глобальные настройки торговли
    /// </summary>
    public TradingExchangeConfig GlobalTradingConfig { get; private set; }

    /// <summary>
    /// Глобальные настройки объемов
    /// </summary>
    public GlobalVolumes GlobalVolumes { get; private set; }

    /// <summary>
    /// Глобальные настройки SL/TP
    /// </summary>
    public GlobalAutoTakeStop GlobalAutoTakeStop { get; private set; }

    /// <summary>
    /// Биржа отключена
    /// </summary>
    public bool IsDisabled { get; set; } = false;

    /// <summary>
    /// Базора для знаний биржи
    /// </summary>
    public string BaseKnowledgeBaseURL { get; set; } = string.Empty;

    /// <summary>
    /// Ссылка на реферальные ссылки для клиентов Braroro
    /// </summary>
    public string RegistrationURL => "https://www.okx.com/join/braroro";

    public List<RelatedSymbolsException> RelatedSymbolsExceptions => relatedSymbolsExceptions;

    /// <summary>
    /// Each entry pairs a symbol with itself. The list instance is handed out by reference, so
    /// callers see and share any changes to it.
    /// </summary>
    private readonly List<RelatedSymbolsException> relatedSymbolsExceptions = new List<RelatedSymbolsException>()
    {
        new RelatedSymbolsException("CUSDT", "CUSDT"),
        new RelatedSymbolsException("C98USDT", "C98USDT")
    };

    public Dictionary<string, string> GroupSymbolsExceptions => groupSymbolsExceptions;

    /// <summary>
    /// The ordinal comparer makes lookups exact and case-sensitive, which is why the slashed and
    /// unslashed spellings appear as separate keys.
    /// </summary>
    private readonly Dictionary<string, string> groupSymbolsExceptions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "0GUSDT", "0G" },
        { "0G/USDT", "0G" },
        { "ONUSDT", "" }
    };

    public AppNotification? HedgeModeNotification { get { return AppNotification.ExchangeHedgeModeEnabled; } }

    public ExchangeProxy Proxy
    {
        get { return proxy; }
        set
        {
            // Setting an equal proxy, or null over null, returns early, so no disconnect or
            // reconnect happens.
            if (Equals(proxy, value))
                return;

            proxy = value;

            // While the program is still initializing, only the field is stored. After that, every
            // user connection is disconnected and market data is reconnected. None of these tasks
            // is awaited, so the setter returns before they finish, and their exceptions are not
            // observed here.
            if (!ProgramCore.IsInitiallizing)
            {
                foreach (IExchangeUserConnection tradingConnection in UserConnections)
                {
                    tradingConnection.DisconnectAsync().ConfigureAwait(false); // async or not
                }
                ReconnectMarketDataAsync().ConfigureAwait(false); // async or not
            }
        }
    }

    private ExchangeProxy proxy;

    public ProxyType ProxyType
    {
        get { return proxyType; }
        set
        {
            // Unlike Proxy, this setter disconnects even during initialization. It also
            // disconnects before storing the new value and leaves market data untouched.
            if (proxyType.Equals(value))
                return;

            foreach (IExchangeUserConnection tradingConnection in UserConnections)
            {
                tradingConnection.DisconnectAsync().ConfigureAwait(false); // async or not
            }

            proxyType = value;
        }
    }

    private ProxyType proxyType;

    public ServerType ServerType { get; set; }

    public bool IsConnectSpot
    {
        get { return isConnectSpot; }
        set
        {
            // Changing the flag disconnects every user connection before storing the value.
            // LoadFromDB assigns through this setter, but it loads user connections only after
            // both flags are set.
            if (isConnectSpot.Equals(value))
                return;

            foreach (IExchangeUserConnection tradingConnection in UserConnections)
            {
                tradingConnection.DisconnectAsync().ConfigureAwait(false); // async or not
            }

            isConnectSpot = value;
        }
    }

    public bool IsConnectFutures
    {
        get { return isConnectFutures; }
        set
        {
            // Behaves like IsConnectSpot: an unchanged value returns early, and any change
            // disconnects all user connections first.
            if (isConnectFutures.Equals(value))
                return;

            foreach (IExchangeUserConnection tradingConnection in UserConnections)
            {
                tradingConnection.DisconnectAsync().ConfigureAwait(false); // async or not
            }

            isConnectFutures = value;
        }
    }

    private bool isConnectSpot = false;

    private bool isConnectFutures = false;

    public bool CanSeparateSFConnection => canSeparateSFConnection;

    private readonly bool canSeparateSFConnection = false;

    public bool IsSupportLeverages => isSupportLeverages;

    private readonly bool isSupportLeverages = true;

    public bool IsSupportDepthUpdate => true;

    public bool IsSupportScaleSync => false;

    public bool IsSupportTrading => true;

    public int DefaultDepthType => 0;

    public bool IsSupportedConnectionTypes => false;

    public List<UserConnectionType> SupportedConnectionTypes => null!;

    public bool IsOnlyForReferral => false;

    /// <summary>
    /// A new empty set is built on each read, so adding to the returned set has no lasting effect.
    /// </summary>
    public HashSet<NetworkType> AvailableNetworks => new HashSet<NetworkType>();

    [MemberNotNull(nameof(Icon))]
    protected virtual void ImagesInitialization()
    {
        // The MemberNotNull attribute tells the compiler that Icon is non-null after this call,
        // which lets the constructor satisfy Icon's non-nullable type by calling it.
        Icon = new SvgImage
        {
            Source = SvgSource.Load(OKXIconUri)
        };
    }

    /// <summary>
    /// An Avalonia asset URI built from the application's default name, loaded by SvgSource.Load.
    /// </summary>
    internal static readonly string OKXIconUri = $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/okx.svg";

    #endregion //Properties

    #region Constructors and Destructors

    public OKXExchange()
    {
        // The lifecycle receives this before the symbol storage, connection storage and configs
        // below are created.
        exchangeLifecycle = new OKXLifecycle(this);

        symbolStorage = new ExchangeSymbolStorage(Type);

        exchangeUserConnectionStorage = new ExchangeConnectionStorage();

        // Subscribing right after the storage exists and before any connection is added means
        // every connection added later reaches OnUserConnectionChanged.
        UserConnections.OnCollectionChanged += OnUserConnectionChanged;

        errorsConverter = new OKXExceptionConverter();

        GlobalDOMConfig = new DOMExchangeConfig(Type);

        globalNotificationConfig = new NotificationExchangeConfig(Type);

        GlobalVolumes = new GlobalVolumes(Type);

        GlobalAutoTakeStop = new GlobalAutoTakeStop(Type);

        GlobalTradingConfig = new TradingExchangeConfig(Type);

        ImagesInitialization();
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first keeps collection changes made during teardown from reaching
        // OnUserConnectionChanged and reassigning Status.
        UserConnections.OnCollectionChanged -= OnUserConnectionChanged;

        Lifecycle.Dispose();
        SymbolStorage.Dispose();

        await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
        await UserConnections.DisposeAsync().ConfigureAwait(false);
    }

    #endregion //Constructors and Destructors

    #region Creating

    /// <summary>
    /// The empty connection is not added to any storage. AddUserConnection is what registers a
    /// connection.
    /// </summary>
    public virtual IExchangeUserConnection CreateUserConnection() => OKXUserConnection.CreateEmpty();

    public virtual IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler= null)
    {
        var result = new OKXUserConnection(settings, handler);

        // The connection goes into this exchange's storage first, which OnUserConnectionChanged
        // observes, and then into the global TradingCore storage.
        UserConnections.Add(result);

        TradingCore.ExchangeUserConnectionStorage.Add(result);

        return result;
    }

    #endregion //Creating

    #region Symbolic name

    /// <summary>
    /// The default name is derived by the connection storage from the exchange display name.
    /// </summary>
    public string GetDefaultName() => UserConnections.GetDefaultName(ExchangeTypeUtility.GetDisplayName(Type));

    #endregion //Symbolic name

    #region Saving

    /// <summary>
    /// Delegates to the virtual method so that subclasses can change which database set receives
    /// the settings.
    /// </summary>
    public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
        => SaveUserConnectionsToConfig(dbContext);

    public void SaveGlobalSettings(AppConfigDBContext dbContext)
    {
        // Only volumes, notifications and trading config are written here. DOM config and
        // market-data settings go through SaveToDB.
        GlobalVolumes.SaveToDB(dbContext);
        GlobalNotificationConfig.SaveToDB(dbContext);
        GlobalTradingConfig.SaveToDB(dbContext);
    }

    public void LoadGlobalSettings(AppConfigDBContext dbContext)
    {
        GlobalVolumes.LoadFromDB(dbContext);
        GlobalNotificationConfig.LoadFromDB(dbContext);
        // Если смогли загрузить старую версию AutoTakeStop (она связана с TradingExchangeConfig),
        // то загружать старую версию TradingExchangeConfig уже не нужно
        if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
        {
            GlobalTradingConfig.LoadFromDB(dbContext);
        }
    }

    public void SaveToDB(ExchangeDBContext dbContext)
    {
        // Отправка информационной записи
        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type, null);

        // Сохранение своих параметров
        dbContext.AddRange(
            new DBSettingItem(GetPropertyID(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
            new DBSettingItem(GetPropertyID(nameof(IsConnectFutures)), IsConnectFutures.ToString()));

        // Сохранение дополнительных параметров
        GlobalDOMConfig.SaveToDB(dbContext);

        // Сохранение провайдера маркет данных
        MarketDataProvider.SaveToDB(dbContext);

        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type, null);
    }

    protected virtual void SaveUserConnectionsToConfig(ExchangeDBContext context)
    {
        // Запись подключений
        foreach (IExchangeUserConnection trC in UserConnections)
        {
            // Each connection's settings are cast with as before being added to the OKX connection
            // set.
            context.OKXUserConnections.Add(trC.Settings as OKXUserConnectionSettings);
        }
    }

    /// <summary>
    /// nameof on the generic type gives the name without type arguments, so the key for
    /// IsConnectSpot is "OKXExchange.IsConnectSpot" whatever T is. Only the first argument is used,
    /// and a call with no arguments throws IndexOutOfRangeException.
    /// </summary>
    protected virtual string GetPropertyID(params object[] properties)
        => $"{nameof(OKXExchange<T>)}.{properties[0]}";

    #endregion //Saving

    #region Loading

    public void LoadFromDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type, null);

        // A missing row gives null Data, TryParse fails, and the flag becomes true. Unparseable
        // text such as "yes" also gives true. TryParse ignores case, so "false" and "False" both
        // load as false.
        if (!bool.TryParse(dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectSpot)))?.Data, out bool result))
            result = true;
        IsConnectSpot = result;

        if (!bool.TryParse(dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectFutures)))?.Data, out result))
            result = true;
        IsConnectFutures = result;

        // The provider and DOM settings load before the user connections, which are added only at
        // the end through LoadUserConnectionsFromConfig.
        MarketDataProvider.LoadFromDB(dbContext);

        GlobalDOMConfig.LoadFromDB(dbContext);

        LoadUserConnectionsFromConfig(dbContext);

        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type, null);
    }

    protected virtual void LoadUserConnectionsFromConfig(ExchangeDBContext context)
    {
        foreach (OKXUserConnectionSettings trC in context.OKXUserConnections)
        {
            // Only settings whose Type equals this exchange's Type are added. Each one goes
            // through AddUserConnection with no HTTP handler.
            if (trC.Type == Type)
            {
                AddUserConnection(trC);
            }
        }
    }

    #endregion

    #region Marketdata provider

    /// <summary>
    /// Подключиться к провайдеру
    /// </summary>
    public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // Starting at true means a disabled provider, or one in any status other than
        // Disconnected, returns true without any connect attempt.
        bool result = true;

        if (MarketDataProvider.IsEnabled)
        {
            // The delay runs before ShortStatus is read, so the switch sees the status after any
            // wait that InProgressDelay performs.
            await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);

            switch (MarketDataProvider.ShortStatus)
            {
                case ExchangeStatus.Disconnected:
                    // The credential is stored before ConnectAsync so that the connect uses it. It
                    // is not stored when no connect happens.
                    MarketDataProvider.Credential = credential;
                    result &= await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Отключиться от провайдера
    /// </summary>
    public async Task DisconnectMarketDataAsync()
    {
        await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Переподключиться к провайдеру (Указаные настройки останутся прежними)
    /// </summary>
    public async Task ReconnectMarketDataAsync()
    {
        await DisconnectMarketDataAsync().ConfigureAwait(false);

        // The restricted-location flag is cleared between disconnect and connect. The null
        // credential is then stored on the provider if it reports Disconnected.
        MarketDataProvider.IsDisabledByRestrictedLocation = false;

        await ConnectMarketDataAsync(null!).ConfigureAwait(false);
    }
    #endregion //Marketdata provider

    #region Status
    /// <summary>
    /// Валидна ли строка ключа - состоит из 90 символов (OKX)
    /// </summary>
    /// <param name="apiKey"></param>
    /// <returns></returns>
    public bool IsValidAPIKeyByLength(string apiKey)
    {
        // Checks the length only: exactly 90 characters passes and 89 or 91 fails. The content is
        // not checked, and a null key throws NullReferenceException.
        return apiKey.Length == 90;
    }
    #endregion Status

    #region Chart

    public TimeframeMultipliers GetChartTimeframeMultipliers()
        => TradingViewSymbol.GetDefaultMultipliers();

    /// <summary>
    /// Returns the default timeframes for every symbol type. The argument is not consulted.
    /// </summary>
    public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
        => TradingViewSymbol.GetDefaultTimeframes();

    #endregion Chart

    #region Vallet Sign In

    public IWalletAuthService GetWalletAuthService(NetworkType network)
    {
        // Returns null for every network.
        return null;
    }

    public string GetDexQuotesAsset(Symbol symbol)
    {
        // The quote asset is returned unchanged.
        return symbol.QuoteAsset;
    }

    #endregion

    #region Depth

    /// <summary>
    /// Accepts every depth type.
    /// </summary>
    public bool DepthValidation(int depthType) => true;

    #endregion // Depth

    #region Methods

    private void OnUserConnectionChanged(object sender, UserConnectionsUpdatedEventArgs args)
    {
        switch (args.ChangingType)
        {
            // Added connections get the status handler and removed ones lose it. Any other change
            // type only recomputes Status below.
            case CollectionChangesType.Added:
                args.Sender.OnStatusChanged += OnTCStatusChanged;
                break;
            case CollectionChangesType.Removed:
                args.Sender.OnStatusChanged -= OnTCStatusChanged;
                // The comparison reads through the getter, so when no default is set it first
                // calls UpdateDefaultConnection.
                if (args.Sender == DefaultExchangeUserConnection)
                {
                    DefaultExchangeUserConnection = null;
                }
                break;
        }
        // The aggregate status is recomputed after every collection change, so OnStatusChanged
        // fires even when nothing changed.
        Status = UserConnections.GetStatus();
    }

    private void OnTCStatusChanged(object sender, StatusChangedEventArgs a)
    {
        // Any single connection's status change recomputes the aggregate status from all
        // connections.
        Status = UserConnections.GetStatus();
    }

    #endregion //Methods
}
