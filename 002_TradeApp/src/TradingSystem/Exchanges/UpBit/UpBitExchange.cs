/*
 * Presents UpBit to the trading core as an IExchange that serves market data only: trading,
 * futures, depth updates, scale sync and the authorizer are reported as unsupported or throw. The
 * constructor builds the lifecycle, symbol storage, connection storage, error converter, global
 * configs and icon, then subscribes to the connection collection. Adding or removing a user
 * connection hooks or unhooks its status handler, and every such change recomputes Status, which
 * raises OnStatusChanged. Exchange settings persist through ExchangeDBContext and global settings
 * through AppConfigDBContext. Changing the proxy, proxy type or spot flag disconnects the user
 * connections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;
using TradeApp.TradingSystem.Exchanges.UpBit.MarketData;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Exchanges.UpBit.Trading;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Windows.Chart.Settings;


namespace TradeApp.TradingSystem.Exchanges.UpBit;

internal sealed class UpBitExchange<T> : IExchange where T : class, IUserConnectionSettings
{
    #region Icon
    /// <summary>
    /// Resolved through Avalonia's avares scheme, so the SVG is read from the resources of the
    /// assembly named by Program.DefaultAppName.
    /// </summary>
    internal static readonly string UpBitIconUri = $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/upbit.svg";

    #endregion

    public const string DefaultKRWAsset = "KRW";

    /// <summary>
    /// Stays null until the MarketDataProvider getter first creates it.
    /// </summary>
    private UpBitMarketDataProvider? _marketDataProvider;

    private ExchangeStatus _status = ExchangeStatus.Disconnected;

    //Proxy
    private ExchangeProxy? _exchangeProxy;

    //Proxy Type
    private ProxyType _proxyType;

    private IExchangeUserConnection? _defaultConnection;

    #region Settings

    private bool _isConnectSpot;

    /// <summary>
    /// Backing delegate for OnStatusChanged; the accessors below update it with Interlocked instead
    /// of a lock.
    /// </summary>
    private EventHandler<EventArgs>? OnStatusChangedEvent;

    private readonly BaseExchangeLifecycle _lifecycle;
    private readonly IExchangeUserConnectionStorage _exchangeUserConnectionStorage;
    private readonly ExchangeSymbolStorage _symbolStorage;
    private readonly IExchangeExceptionConverter _errorsConverter;
    #endregion

    public event EventHandler<EventArgs>? OnStatusChanged
    {
        add
        {
            EventHandler<EventArgs>? handler;

            EventHandler<EventArgs>? current = OnStatusChangedEvent;

            // Delegates are immutable, so Combine builds a new list; CompareExchange stores it
            // only if the field still holds the list read, otherwise it returns the newer list and
            // the loop retries with it.
            do
            {
                handler = current;

                EventHandler<EventArgs> combined = (EventHandler<EventArgs>)Delegate.Combine(handler, value);

                current = System.Threading.Interlocked.CompareExchange(ref OnStatusChangedEvent, combined, handler);
            }
            while (current != handler);
        }
        // Same retry pattern as add; removing a handler that was never added leaves the list as it
        // was, and removing the last one leaves the field null.
        remove
        {
            EventHandler<EventArgs>? handler;

            EventHandler<EventArgs>? current = OnStatusChangedEvent;

            do
            {
                handler = current;

                EventHandler<EventArgs> removed = (EventHandler<EventArgs>)Delegate.Remove(handler, value);

                current = System.Threading.Interlocked.CompareExchange(ref OnStatusChangedEvent, removed, handler);
            }
            while (current != handler);
        }
    }

    /// <summary>
    /// Assigned by InitializeIcon, which the MemberNotNull attribute lets the constructor count as
    /// initialisation.
    /// </summary>
    private Avalonia.Svg.Skia.SvgImage _icon;

    private readonly bool _isBraroro;

    private BaseDOMExchangeConfig _globalDOMSettings;
    private readonly NotificationExchangeConfig _notificationConfig;
    private TradingExchangeConfig _globalTradingSettings;
    private GlobalVolumes _globalVolumes;
    private GlobalAutoTakeStop _chartSettings;

    private bool _isDisabled;
    private string _knowledgeBaseUrl;
    private readonly List<RelatedSymbolsException> _relatedSymbolsExceptions;
    private ServerType _serverType;

    #region MarketData Props

    private readonly bool _canSeparateSFConnection;
    private readonly bool _isSupportLeverages;

    #endregion

    #region Trading Props

    /// <summary>
    /// Ordinal comparer, so lookups match case and characters exactly: "0G/KRW" maps to "0G", but
    /// "0g/krw" finds nothing.
    /// </summary>
    private readonly Dictionary<string, string> _groupSymbolExceptions = new(StringComparer.Ordinal)
    {
        { "0G/KRW" , "0G" }
    };

    #endregion

    /// <summary>
    /// UpBitSymbolStorage and the configs take Type, which returns a constant, so it can be read
    /// before other fields are set.
    /// </summary>
    public UpBitExchange()
    {
        _knowledgeBaseUrl = string.Empty;

        _relatedSymbolsExceptions = [];

        _lifecycle = new UpBitLifecycle(this);

        _symbolStorage = new UpBitSymbolStorage(Type);

        _exchangeUserConnectionStorage = new ExchangeConnectionStorage();

        // UserConnections reads _exchangeUserConnectionStorage, so the storage must be created on
        // the line above before this subscription; DisposeAsync removes it.
        UserConnections.OnCollectionChanged += UserConnectionsChangedHandler;

        _errorsConverter = new UpBitExceptionConverter();

        GlobalDOMConfig = new DOMExchangeConfig(Type);
        GlobalVolumes = new GlobalVolumes(Type);

        _notificationConfig = new NotificationExchangeConfig(Type);

        GlobalAutoTakeStop = new GlobalAutoTakeStop(Type);

        GlobalTradingConfig = new TradingExchangeConfig(Type);

        InitializeIcon();
    }

    [MemberNotNull(nameof(Icon))]
    private void InitializeIcon()
    {
        Icon = new SvgImage
        {
            Source = SvgSource.Load(UpBitIconUri, null)
        };
    }

    public ExchangeType Type => ExchangeType.UpBit;

    public ExchangeType RootType => ExchangeType.UpBit;

    public string Title => Type.GetDescription();

    public IExchangeAuthorizer Authorizer
    {
        // Any read throws NotSupportedException, so callers must not read Authorizer for this
        // exchange.
        get => throw new NotSupportedException("UpBit exchange doesn't support IExchangeAuthorizer");
    }

    public BaseExchangeLifecycle Lifecycle => _lifecycle;

    public IExchangeUserConnectionStorage UserConnections => _exchangeUserConnectionStorage;

    public IMarketDataRootProvider MarketDataProvider => _marketDataProvider ??= new UpBitMarketDataProvider(MarketDataProviderType.UpBit, this);

    public ExchangeSymbolStorage SymbolStorage => _symbolStorage;

    public IExchangeExceptionConverter ErrorsConverter => _errorsConverter;

    public ExchangeStatus Status
    {
        get => _status;
        set
        {
            // The field is set before the event fires so handlers read the new value; the event is
            // raised on every assignment, even when the value is unchanged.
            _status = value;

            OnStatusChangedEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public SvgImage Icon
    {
        get => _icon;
        set => _icon = value;
    }

    /// <summary>
    /// A new instance per read, so a caller changing it affects no one else; with "." as separator,
    /// 1.5 formats as "1.5".
    /// </summary>
    public NumberFormatInfo NumberFormatInfo => new NumberFormatInfo
    {
        NumberDecimalSeparator = "."
    };

    public string? Referer => null;

    [IgnoreDataMember]
    public IExchangeUserConnection? DefaultExchangeUserConnection
    {
        get
        {
            // When no default is set, the core storage is asked to update it, and the getter then
            // returns the field as it stands after that call.
            if (_defaultConnection == null)
            {
                TradingCore.ExchangeStorage.UpdateDefaultConnection(this, _defaultConnection);
            }

            return _defaultConnection;
        }
        set => _defaultConnection = value;
    }

    public bool IsBraroro => _isBraroro;

    // Config:
    public BaseDOMExchangeConfig GlobalDOMConfig
    {
        get => _globalDOMSettings;
        private set => _globalDOMSettings = value;
    }

    public NotificationExchangeConfig GlobalNotificationConfig => _notificationConfig;

    public TradingExchangeConfig GlobalTradingConfig
    {
        get => _globalTradingSettings;
        private set => _globalTradingSettings = value;
    }

    public GlobalVolumes GlobalVolumes
    {
        get => _globalVolumes;
        private set => _globalVolumes = value;
    }

    public GlobalAutoTakeStop GlobalAutoTakeStop
    {
        get => _chartSettings;
        private set => _chartSettings = value;
    }

    public bool IsDisabled
    {
        get => _isDisabled;
        set => _isDisabled = value;
    }

    public string BaseKnowledgeBaseURL
    {
        get => _knowledgeBaseUrl;
        set => _knowledgeBaseUrl = value;
    }

    public string RegistrationURL => string.Empty;

    public List<RelatedSymbolsException> RelatedSymbolsExceptions => _relatedSymbolsExceptions;

    public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

    public ExchangeProxy? Proxy
    {
        get => _exchangeProxy;
        set
        {
            // Equal proxies, or null over null, return early so reassigning the same settings does
            // not drop live connections.
            if (Equals(_exchangeProxy, value))
            {
                return;
            }

            _exchangeProxy = value;

            // While the program is still initialising, the proxy is only stored, with no
            // disconnects and no market data reconnect.
            if (!ProgramCore.IsInitiallizing)
            {
                // Each DisconnectAsync is started but not awaited, so the setter returns before
                // the disconnects finish.
                foreach (var connection in UserConnections)
                {
                    connection.DisconnectAsync().ConfigureAwait(false);
                }

                ReconnectMarketDataAsync().ConfigureAwait(false);
            }
        }
    }

    public ProxyType ProxyType
    {
        get => _proxyType;
        set
        {
            // Unlike Proxy, this setter disconnects even during initialisation, does so before
            // storing the new type, and does not touch market data.
            if (_proxyType.Equals(value))
            {
                return;
            }

            foreach (var connection in UserConnections)
            {
                connection.DisconnectAsync().ConfigureAwait(false);
            }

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
            // Assigning the current value is a no-op; a real change disconnects every user
            // connection, as LoadFromDB can do when the stored flag differs.
            if (_isConnectSpot.Equals(value))
            {
                return;
            }

            foreach (var connection in UserConnections)
            {
                connection.DisconnectAsync().ConfigureAwait(false);
            }

            _isConnectSpot = value;
        }
    }

    /// <summary>
    /// Always false, and assignments are ignored, so futures cannot be turned on for this exchange.
    /// </summary>
    public bool IsConnectFutures
    {
        get => false;
        set { }
    }

    public bool CanSeparateSFConnection => _canSeparateSFConnection;

    public bool IsSupportLeverages => _isSupportLeverages;

    public bool IsSupportDepthUpdate => false;

    public bool IsSupportScaleSync => false;

    public bool IsSupportTrading => false;

    public int DefaultDepthType => 0;

    public Dictionary<string, string> GroupSymbolsExceptions => _groupSymbolExceptions;

    public bool IsSupportedConnectionTypes => false;

    public List<UserConnectionType>? SupportedConnectionTypes => null;

    public bool IsOnlyForReferral => false;

    public HashSet<NetworkType> AvailableNetworks => [];

    /// <summary>
    /// The empty connection is returned without being added to either storage, unlike
    /// AddUserConnection.
    /// </summary>
    public IExchangeUserConnection CreateUserConnection()
    {
        return UpBitUserConnection.CreateEmpty();
    }

    /// <summary>
    /// The new connection is registered both in this exchange's UserConnections and in the
    /// core-wide TradingCore.ExchangeUserConnectionStorage.
    /// </summary>
    public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
    {
        var connection = new UpBitUserConnection(settings, handler);

        UserConnections.Add(connection);

        TradingCore.ExchangeUserConnectionStorage.Add(connection);

        return connection;
    }

    public async ValueTask DisposeAsync()
    {
        // Unhooked first, so collection changes raised while connections are disposed no longer
        // reach the handler that sets Status.
        UserConnections.OnCollectionChanged -= UserConnectionsChangedHandler;

        Lifecycle.Dispose();

        SymbolStorage.Dispose();

        await MarketDataProvider.DisposeAsync().ConfigureAwait(false);

        await UserConnections.DisposeAsync().ConfigureAwait(false);
    }

    public string GetDefaultName()
    {
        return UserConnections.GetDefaultName(Type.GetDescription());
    }

    public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
    {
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

        // When OldLoadFromDB returns true, the trading config comes from that path and the regular
        // load is skipped; on false the regular LoadFromDB runs.
        if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
        {
            GlobalTradingConfig.LoadFromDB(dbContext);
        }
    }

    public void SaveToDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, this.Type);

        // Stored under the key "UpBitExchange.IsConnectSpot" as bool.ToString text, "True" or
        // "False".
        dbContext.AddRange(new DBSettingItem(BuildPropName(nameof(IsConnectSpot)), IsConnectSpot.ToString()));

        GlobalDOMConfig.SaveToDB(dbContext);

        MarketDataProvider.SaveToDB(dbContext);

        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, this.Type);
    }

    public void LoadFromDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, this.Type);

        var settings = dbContext.Find<DBSettingItem>(BuildPropName(nameof(IsConnectSpot)));

        // Defaults to true: a missing row gives true, unparsable text gives true, and only
        // parsable "False" gives false.
        IsConnectSpot = settings is null || !bool.TryParse(settings.Data, out var spot) || spot;

        MarketDataProvider.LoadFromDB(dbContext);

        GlobalDOMConfig.LoadFromDB(dbContext);

        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, this.Type);
    }

    public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource? cancellationTokenSource = null)
    {
        var result = true;

        // When the provider is disabled, nothing connects and true is returned.
        if (MarketDataProvider.IsEnabled)
        {
            // Waits out any operation in progress so the status checked below is settled.
            await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);

            // Only a Disconnected provider is connected; any other status leaves result at true.
            switch (MarketDataProvider.ShortStatus)
            {
                case ExchangeStatus.Disconnected:

                    MarketDataProvider.Credential = credential;

                    result &= await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                    break;
            }
        }

        return result;
    }



    public async Task DisconnectMarketDataAsync()
    {
        await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
    }

    public async Task ReconnectMarketDataAsync()
    {
        await DisconnectMarketDataAsync().ConfigureAwait(false);

        // The restricted-location flag is cleared so the reconnect below is attempted.
        MarketDataProvider.IsDisabledByRestrictedLocation = false;

        // A null credential is passed, so a disconnected provider gets its Credential set to null
        // before connecting.
        await ConnectMarketDataAsync(null!).ConfigureAwait(false);
    }

    public bool IsValidAPIKeyByLength(string apiKey)
    {
        // Only keys of exactly 90 characters pass: 89 or 91 give false, and a null key throws
        // NullReferenceException.
        return apiKey.Length == 90;
    }

    /// <summary>
    /// Multipliers line up with GetSupportedTimeframe: for example Intraday "240" is FourHours.
    /// Daily lists "7", which that list does not have.
    /// </summary>
    public TimeframeMultipliers GetChartTimeframeMultipliers()
    {
        return new TimeframeMultipliers()
        {
            Seconds = new[] { "1", "5", "10", "15", "30" },
            Intraday = new[] { "1", "5", "15", "30", "60", "240" },
            Daily = new[] { "1", "7" },
            Weekly = new[] { "1" },
            Monthly = new[] { "1" }
        };
    }

    /// <summary>
    /// The symbol type is ignored; every type gets the same fourteen intervals, in a new array per
    /// call.
    /// </summary>
    public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
    {
        return new KlineIntervalType[]{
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
            KlineIntervalType.OneMonth
        };
    }

    public IWalletAuthService? GetWalletAuthService(TradeApp.Models.TradingSystem.Enums.NetworkType network)
    {
        return null;
    }

    public string GetDexQuotesAsset(Symbol symbol)
    {
        return symbol.QuoteAsset;
    }

    /// <summary>
    /// Every depth type is accepted.
    /// </summary>
    public bool DepthValidation(int depthType)
    {
        return true;
    }

    private string BuildPropName(params object[] properties)
    {
        // nameof drops the type argument and only the first argument is used, so
        // BuildPropName(nameof(IsConnectSpot)) gives "UpBitExchange.IsConnectSpot" whatever T is.
        return $"{nameof(UpBitExchange<T>)}.{properties[0]}";
    }

    private void UserConnectionsChangedHandler(object? sender, UserConnectionsUpdatedEventArgs a)
    {
        switch (a.ChangingType)
        {
            case CollectionChangesType.Added:
                a.Sender.OnStatusChanged += UserConnectionStatusChangedHandler;
                break;

            case CollectionChangesType.Removed:
                a.Sender.OnStatusChanged -= UserConnectionStatusChangedHandler;

                // This reads the DefaultExchangeUserConnection getter, so a null default first
                // triggers UpdateDefaultConnection before the comparison.
                if (a.Sender == DefaultExchangeUserConnection)
                {
                    DefaultExchangeUserConnection = null;
                }
                break;

            default:
                break;
        }
        
        // Runs for every change type, including ones the switch ignores, so Status always reflects
        // the whole collection.
        Status = UserConnections.GetStatus();
    }

    private void UserConnectionStatusChangedHandler(object? sender, StatusChangedEventArgs a)
    {
        // The event args are not used; Status is rebuilt from all connections, so one connection's
        // change can shift the aggregate either way.
        Status = UserConnections.GetStatus();
    }
}
