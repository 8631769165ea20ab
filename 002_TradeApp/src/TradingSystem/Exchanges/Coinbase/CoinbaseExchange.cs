/*
 * Represents the Coinbase exchange inside the trading system, generic over a user-connection
 * settings type, and ties together its market-data provider, user connections, symbol storage and
 * global configs. User connections are kept in a storage whose collection events hook each
 * connection's status changes, so the exchange's own Status is recomputed from all connections
 * whenever one is added, removed or changes state. Changing the proxy, proxy type or spot/futures
 * switches disconnects every user connection, and a proxy change also reconnects market data.
 * Settings are persisted through database contexts, with the spot/futures flags stored under keys
 * built by GetChannelKey.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.Coinbase.MarketData;
using TradeApp.TradingSystem.Exchanges.Coinbase.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;
using Avalonia.Svg.Skia;
using System.Net.Http;
using System.Threading.RateLimiting;
using TradeApp.Models;

namespace TradeApp.TradingSystem.Exchanges.Coinbase;

/// <summary>
/// Holds Coinbase-wide state; the market-data provider is created lazily on first access to
/// MarketDataProvider and then reused.
/// </summary>
internal sealed class CoinbaseExchange<T> : IExchange, IAsyncDisposable
    where T : class, IUserConnectionSettings
{
    CoinbaseMarketDataProvider marketDataProvider;
    private ExchangeStatus status;
    private ExchangeProxy proxy;
    private ProxyType proxyType;
    private IExchangeUserConnection defaultExchangeUserConnection;
    private bool isConnectSpot;
    private bool isConnectFutures;
    private EventHandler<EventArgs> changeStatusDelegat;

    GlobalAutoTakeStop globalAutoTakeStop;
    /// <summary>
    /// Subscribers are stored in changeStatusDelegat and raised from the Status setter.
    /// </summary>
    public event EventHandler<EventArgs> OnStatusChanged { add => changeStatusDelegat += value; remove => changeStatusDelegat -= value; }
    readonly BaseExchangeLifecycle lifecycle;
    readonly IExchangeUserConnectionStorage userConnections;
    readonly ExchangeSymbolStorage symbolStorage;
    readonly IExchangeExceptionConverter errorsConverter;

    public ExchangeType Type => ExchangeType.Coinbase;
    public ExchangeType RootType => ExchangeType.Coinbase;
    public string Title => Type.GetDescription();

    public GlobalAutoTakeStop GlobalAutoTakeStop { get => globalAutoTakeStop; private set => globalAutoTakeStop = value; }

    /// <summary>
    /// Reading this property throws NotSupportedException, so callers must not touch it for this
    /// exchange.
    /// </summary>
    public IExchangeAuthorizer Authorizer => throw new NotSupportedException($"Coinbase exchange doesn't support IExchangeAuthorizer");

    public BaseExchangeLifecycle Lifecycle => lifecycle;
    public IExchangeUserConnectionStorage UserConnections => userConnections;
    /// <summary>
    /// The first read creates the provider with this exchange as its owner; later reads return the
    /// same instance.
    /// </summary>
    public IMarketDataRootProvider MarketDataProvider => marketDataProvider ??= new CoinbaseMarketDataProvider(MarketDataProviderType.Coinbase, this);
    public ExchangeSymbolStorage SymbolStorage => symbolStorage;
    public IExchangeExceptionConverter ErrorsConverter => errorsConverter;

    public ExchangeStatus Status
    {
        get => status;
        // The event fires on every assignment, even when the new value equals the old one.
        set
        {
            status = value;

            changeStatusDelegat?.Invoke(this, EventArgs.Empty);
        }
    }
    public SvgImage Icon { get; set; }
    /// <summary>
    /// Returns a new format instance on each read, always using a dot as the decimal separator.
    /// </summary>
    public NumberFormatInfo NumberFormatInfo => new() { NumberDecimalSeparator = "." };
    public string Referer
    {
        get
        {
            return null;
        }
    }
    [IgnoreDataMember]
    public IExchangeUserConnection DefaultExchangeUserConnection
    {
        get
        {
            if (defaultExchangeUserConnection is null)
            {
                TradingCore.ExchangeStorage.UpdateDefaultConnection(this, defaultExchangeUserConnection);
            }

            return defaultExchangeUserConnection;
        }
        set
        {
            defaultExchangeUserConnection = value;
        }
    }
    private readonly bool isBraroro;
    public bool IsBraroro => isBraroro;

    public BaseDOMExchangeConfig GlobalDOMConfig {  get; private set; }
    public NotificationExchangeConfig GlobalNotificationConfig { get; private set; }
    public TradingExchangeConfig GlobalTradingConfig { get; private set; }
    public GlobalVolumes GlobalVolumes { get; private set; }
    public bool IsDisabled { get; set; }

    private string baseKnowledgeBaseURL = string.Empty;
    public string BaseKnowledgeBaseURL
    {
        get => baseKnowledgeBaseURL;
        set => baseKnowledgeBaseURL = value;
    }

    public string RegistrationURL => string.Empty;

    readonly List<RelatedSymbolsException> relatedSymbolsExceptions = [];
    public List<RelatedSymbolsException> RelatedSymbolsExceptions => relatedSymbolsExceptions;

    public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

    public ExchangeProxy Proxy
    {
        get => proxy;
        set
        {
            // A repeated equal value is ignored, including a null assigned while proxy is already null.
            if (Equals(proxy, value))
            {
                return;
            }

            proxy = value;

            if (!ProgramCore.IsInitiallizing)
            {
                foreach (var conn in UserConnections)
                {
                    conn.DisconnectAsync().ConfigureAwait(false);
                }

                ReconnectMarketDataAsync().ConfigureAwait(false);
            }
        }
    }
    ServerType serverType;

    public ServerType ServerType { get => serverType; set => serverType = value; }

    public ProxyType ProxyType
    {
        get => proxyType;
        set
        {
            // An unchanged value returns early, so connections are only dropped on a real change.
            if (proxyType.Equals(value))
            {
                return;
            }

            // Connections are disconnected before the new type is stored.
            foreach (var conn in UserConnections)
            {
                conn.DisconnectAsync().ConfigureAwait(false);
            }

            proxyType = value;
        }
    }
    public bool IsConnectSpot
    {
        get => isConnectSpot;
        set
        {
            // Same pattern as ProxyType: an unchanged value is ignored, otherwise every connection
            // is disconnected and the new value stored.
            if (isConnectSpot.Equals(value))
            {
                return;
            }
            foreach (var conn in UserConnections)
            {
                conn.DisconnectAsync().ConfigureAwait(false);
            }

            isConnectSpot = value;
        }
    }
    public bool IsConnectFutures
    {
        get => isConnectFutures;
        set
        {
            if (isConnectFutures.Equals(value))
            {
                return;
            }

            foreach (var conn in UserConnections)
            {
                conn.DisconnectAsync().ConfigureAwait(false);
            }

            isConnectFutures = value;
        }
    }

    public bool CanSeparateSFConnection { get; }

    public bool IsSupportLeverages { get; }
    public bool IsSupportDepthUpdate { get; } = false;
    public bool IsSupportScaleSync { get; } = false;
    public bool IsSupportTrading { get; } = false;
    public int DefaultDepthType { get; } = 0;

    /// <summary>
    /// Ordinal comparison makes symbol lookups case-sensitive.
    /// </summary>
    Dictionary<string, string> groupSymbolsExceptions = new(StringComparer.Ordinal);
    public Dictionary<string, string> GroupSymbolsExceptions => groupSymbolsExceptions;

    public bool IsSupportedConnectionTypes  { get; } = false;
    /// <summary>
    /// Returns null rather than an empty list, matching IsSupportedConnectionTypes being false.
    /// </summary>
    public List<UserConnectionType> SupportedConnectionTypes => null;

    public bool IsOnlyForReferral
    {
        get
        {
            return false;
        }
    }

    public HashSet<NetworkType> AvailableNetworks  => [];

    /// <summary>
    /// Starts disconnected and subscribes to the connection storage before any connection is added,
    /// so every later Added event wires up status tracking.
    /// </summary>
    public CoinbaseExchange()
    {
        status = ExchangeStatus.Disconnected;
        lifecycle = new CoinbaseLifecycle(this);

        symbolStorage = new ExchangeSymbolStorage(Type);
        userConnections = new ExchangeConnectionStorage();
        userConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
        errorsConverter = new CoinbaseExceptionConverter();

        GlobalDOMConfig = new DOMExchangeConfig(Type);
        GlobalNotificationConfig = new(Type);
        GlobalVolumes = new(Type);
        GlobalAutoTakeStop = new(Type);
        GlobalTradingConfig = new(Type);

        ExchangeIconSelect();
    }

    /// <summary>
    /// Only the first argument is used; passing "IsConnectSpot" gives the key
    /// "CoinbaseExchange.IsConnectSpot", since nameof drops the type parameter, so SaveToDB and
    /// LoadFromDB produce the same key whether they pass an array or a single string.
    /// </summary>
    private string GetChannelKey(params object[] properties) => $"{nameof(CoinbaseExchange<T>)}.{properties[0]}";

    [MemberNotNull(nameof(Icon))]
    void ExchangeIconSelect()
    {
        // Loads the icon from the application's embedded Avalonia resources.
        Icon = new SvgImage
        {
            Source = SvgSource.Load("avares://TradeApp/Assets/Icons/SVG/Exchanges/coinbase.svg")
        };
    }

    public IExchangeUserConnection CreateUserConnection()
    {
        return CoinbaseUserConnection.CreateEmpty();
    }

    public string GetDexQuotesAsset(Symbol symbol) => symbol.QuoteAsset;

    public bool DepthValidation(int depthType) => true;

    /// <summary>
    /// The new connection is added both to this exchange's storage, which raises the Added event
    /// and hooks its status, and to the global TradingCore connection storage.
    /// </summary>
    public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler handler = null)
    {
        var userConn = new CoinbaseUserConnection(settings, handler);
        userConnections.Add(userConn);

        TradingCore.ExchangeUserConnectionStorage.Add(userConn);

        return userConn;
    }

    /// <summary>
    /// Unhooks the collection handler first so disposing connections does not recompute Status
    /// during teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
        lifecycle.Dispose();
        SymbolStorage.Dispose();

        await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
        await userConnections.DisposeAsync().ConfigureAwait(false);
    }

    public string GetDefaultName()
    {
        return UserConnections.GetDefaultName(Type.GetDescription());
    }

    /// <summary>
    /// On Added the connection's status changes are followed; on Removed they are unhooked and, if
    /// it was the default connection, the default is cleared. In both cases the aggregate status is
    /// recomputed from all remaining connections.
    /// </summary>
    private void UserConnections_OnCollectionChanged(object sender, UserConnectionsUpdatedEventArgs a)
    {
        switch (a.ChangingType)
        {
            case CollectionChangesType.Added:
                a.Sender.OnStatusChanged += UserConnection_OnStatusChanged;
                break;
            case CollectionChangesType.Removed:
                a.Sender.OnStatusChanged -= UserConnection_OnStatusChanged;
                if (ReferenceEquals(a.Sender, DefaultExchangeUserConnection))
                {
                    DefaultExchangeUserConnection = null;
                }
                break;
        }

        Status = UserConnections.GetStatus();
    }

    /// <summary>
    /// Any single connection's status change recomputes the aggregate rather than copying that
    /// connection's status.
    /// </summary>
    private void UserConnection_OnStatusChanged(object sender, StatusChangedEventArgs a)
    {
        Status = UserConnections.GetStatus();
    }

    public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
    {
    }

    public void SaveGlobalSettings(AppConfigDBContext dbContext)
    {
        // Saves volumes, notification and trading configs; GlobalAutoTakeStop is not saved here.
        GlobalVolumes.SaveToDB(dbContext);
        GlobalNotificationConfig.SaveToDB(dbContext);
        GlobalTradingConfig.SaveToDB(dbContext);
    }

    public void LoadGlobalSettings(AppConfigDBContext dbContext)
    {
        GlobalVolumes.LoadFromDB(dbContext);
        GlobalNotificationConfig.LoadFromDB(dbContext);

        // The older stored format is tried first, filling GlobalTradingConfig; only when it
        // reports nothing loaded is the trading config read normally.
        var loaded = GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig);
        if (!loaded)
        {
            GlobalTradingConfig.LoadFromDB(dbContext);
        }
    }
    public void SaveToDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);

        // Flags are stored as bool.ToString text, so "True" or "False".
        dbContext.AddRange([new DBSettingItem(GetChannelKey([nameof(IsConnectSpot)]), IsConnectSpot.ToString()),
                            new DBSettingItem(GetChannelKey([nameof(IsConnectFutures)]), IsConnectFutures.ToString())]);

        GlobalDOMConfig.SaveToDB(dbContext);
        MarketDataProvider.SaveToDB(dbContext);
        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
    }

    public void LoadFromDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);

        // A missing or unparsable entry yields true, otherwise the parsed value: absent gives
        // true, "abc" gives true, "False" gives false.
        var entity = dbContext.Find<DBSettingItem>(GetChannelKey(nameof(IsConnectSpot)));
        // Assigning through the property goes through its setter, so a changed value disconnects
        // existing user connections.
        IsConnectSpot = (entity is null || !bool.TryParse(entity.Data, out var data)) || data;

        entity = dbContext.Find<DBSettingItem>(GetChannelKey(nameof(IsConnectFutures)));
        IsConnectFutures = (entity is null || !bool.TryParse(entity.Data, out data)) || data;
        // Whatever was read, futures connection ends up false after loading.
        IsConnectFutures = false;

        // The provider's own settings are loaded before the DOM config.
        MarketDataProvider.LoadFromDB(dbContext);
        GlobalDOMConfig.LoadFromDB(dbContext);

        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
    }

    /// <summary>
    /// Returns true when the provider is disabled or already connected or connecting; only the
    /// Disconnected case attempts a connection and can return false.
    /// </summary>
    public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource cancellationTokenSource = null)
    {
        var isSuccess = true;
        if (MarketDataProvider.IsEnabled)
        {
            // Waits while the provider is in progress so the status read next reflects a settled
            // state.
            await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);

            var status = MarketDataProvider.ShortStatus;
            switch (status)
            {
                case ExchangeStatus.Disconnected:
                    {
                        // The credential is set only when actually connecting, so a connected
                        // provider keeps its previous credential.
                        MarketDataProvider.Credential = credential;
                        isSuccess &= await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);


                        break;
                    }
                case ExchangeStatus.Connected:
                    {
                        break;
                    }
                case ExchangeStatus.InProgress:
                    {
                        break;
                    }
            }
        }

        return isSuccess;
    }

    public async Task DisconnectMarketDataAsync()
    {
        await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Disconnects, clears the restricted-location flag so the provider may retry, then connects
    /// with a null credential, which replaces the stored credential if the provider is disconnected
    /// at that point.
    /// </summary>
    public async Task ReconnectMarketDataAsync()
    {
        await DisconnectMarketDataAsync().ConfigureAwait(false);
        MarketDataProvider.IsDisabledByRestrictedLocation = false;
        await ConnectMarketDataAsync(null).ConfigureAwait(false);
    }

    public bool IsValidAPIKeyByLength(string apiKey)
    {
        // Accepts only keys of exactly 90 characters; a null key throws NullReferenceException.
        return apiKey.Length == 90;
    }

    public TimeframeMultipliers GetChartTimeframeMultipliers()
    {
        // Multipliers are strings per period group; the intraday "60" pairs with the hourly
        // interval, and weekly and monthly offer none.
        var timeframeMultipliers = new TimeframeMultipliers
        {
            Seconds = ["1", "5", "10", "15", "30"],
            Intraday = ["1", "5", "15", "60"],
            Daily = ["1"],
            Weekly = [],
            Monthly = []
        };

        return timeframeMultipliers;
    }

    public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
    {
        // Futures get eight intervals, omitting one minute; every other symbol type gets nine,
        // including OneMinute.
        if (type == SymbolType.Future)
        {
            return
            [
                KlineIntervalType.OneSecond,
                KlineIntervalType.FiveSeconds,
                KlineIntervalType.FifteenSeconds,
                KlineIntervalType.ThirtySeconds,

                KlineIntervalType.FiveMinutes,
                KlineIntervalType.FifteenMinutes,
                KlineIntervalType.OneHour,
                KlineIntervalType.OneDay
            ];
        }
        else
        {
            return
            [
                KlineIntervalType.OneSecond,
                KlineIntervalType.FiveSeconds,
                KlineIntervalType.FifteenSeconds,
                KlineIntervalType.ThirtySeconds,

                KlineIntervalType.OneMinute,
                KlineIntervalType.FiveMinutes,
                KlineIntervalType.FifteenMinutes,
                KlineIntervalType.OneHour,
                KlineIntervalType.OneDay
            ];
        }
    }

    public IWalletAuthService GetWalletAuthService(NetworkType network)
    {
        // No wallet authentication service is provided for any network.
        return null;
    }
}
