/*
 * Exposes one exchange through IExchange by owning its user-connection storage, its symbol
 * storage, its global configs and a market-data provider that is created on first use, and by
 * persisting the spot and futures connect flags. Status is recomputed from UserConnections
 * whenever a connection is added, removed or changes status. The constructor subscribes to the
 * collection, and the collection handler subscribes each added connection in turn. Changing the
 * proxy, the proxy type or either connect flag disconnects every user connection, and a proxy
 * change outside initialization also restarts market data. Trading, leverages and depth updates
 * are reported as unsupported, and reading Authorizer throws.
 */
using Avalonia.Svg.Skia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.BinanceAlpha.MarketData;
using TradeApp.TradingSystem.Exchanges.BinanceAlpha.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha;

internal sealed class BinanceAlphaExchange<T> : IExchange where T : class, IUserConnectionSettings
{
    /// <summary>
    /// Avalonia resource URI built from the app name, from which SetExchangeIcon loads the SVG
    /// during construction.
    /// </summary>
    internal static readonly string BinanceAlphaIconUri = $"avares://{TradeApp.Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/binanceAlpha.svg";

    /// <summary>
    /// Backing field for MarketDataProvider. It stays null until that getter first runs, and
    /// ReconnectMarketDataAsync reads it directly only after the getter has already created it.
    /// </summary>
    private BinanceAlphaMarketDataProvider? _MarketDataProvider;

    public BinanceAlphaExchange()
    {
        Lifecycle = new BinanceAlphaLifecycle(this);
        SymbolStorage = new ExchangeSymbolStorage(Type);
        UserConnections = new ExchangeConnectionStorage();
        // Subscribing before any connection exists means every later add or remove reaches the
        // handler, which wires status events and recomputes Status.
        UserConnections.OnCollectionChanged += UserConnectionCollection_OnCollectionChanged;
        ErrorsConverter = new BinanceAlphaExceptionConverter();
        GlobalDOMConfig = new DOMExchangeConfig(Type);
        GlobalNotificationConfig = new NotificationExchangeConfig(Type);
        GlobalVolumes = new GlobalVolumes(Type);
        GlobalAutoTakeStop = new GlobalAutoTakeStop(Type);
        GlobalTradingConfig = new TradingExchangeConfig(Type);
        // Assigns Icon, so the MemberNotNull contract on SetExchangeIcon holds once construction
        // ends.
        SetExchangeIcon();
    }

    #region IExchange
    public event EventHandler<EventArgs>? OnStatusChanged;
    private ExchangeStatus _Status = ExchangeStatus.Disconnected;

    public ExchangeType Type => ExchangeType.BinanceAlpha;

    public ExchangeType RootType => ExchangeType.BinanceAlpha;

    public string Title => Type.GetDescription();

    /// <summary>
    /// Reading this property always throws, so callers must not touch Authorizer for this exchange.
    /// </summary>
    public IExchangeAuthorizer Authorizer => throw new NotSupportedException($"Binance Alpha exchange doesn't support {nameof(IExchangeAuthorizer)}");

    public BaseExchangeLifecycle Lifecycle { get; }
    public IExchangeUserConnectionStorage UserConnections { get; }

    /// <summary>
    /// Created on first read with this exchange as owner, and every later read returns the same
    /// instance. DisposeAsync, SaveToDB and LoadFromDB all go through this getter.
    /// </summary>
    public IMarketDataRootProvider MarketDataProvider => _MarketDataProvider ??= new(MarketDataProviderType.BinanceAlpha, this);

    public ExchangeSymbolStorage SymbolStorage { get; }
    public IExchangeExceptionConverter ErrorsConverter { get; }

    public ExchangeStatus Status
    {
        get => _Status;
        // Raises OnStatusChanged on every assignment, even when the value is unchanged, so
        // handlers run on each recompute.
        set
        {
            _Status = value;
            OnStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public Avalonia.Svg.Skia.SvgImage? Icon { get; set; }

    public NumberFormatInfo NumberFormatInfo
    {
        get
        {
            // Builds a new culture-independent NumberFormatInfo on each read, with "." as the
            // decimal separator.
            return new()
            {
                NumberDecimalSeparator = "."
            };
        }
    }
    public string? Referer { get; }
    #endregion

    private IExchangeUserConnection? _DefaultExchangeUserConnection;
    [IgnoreDataMember]
    public IExchangeUserConnection? DefaultExchangeUserConnection
    {
        get
        {
            // When no default is held, this calls
            // TradingCore.ExchangeStorage.UpdateDefaultConnection with this exchange and the null
            // field. It then returns the field as it stands after that call, which is null unless
            // the call assigned it through the setter.
            if (_DefaultExchangeUserConnection is null)
            {
                TradingCore.ExchangeStorage.UpdateDefaultConnection(this, _DefaultExchangeUserConnection);
            }

            return _DefaultExchangeUserConnection;
        }
        set
        {
            _DefaultExchangeUserConnection = value;
        }
    }

    public bool IsBraroro { get; } = false;

    private BaseDOMExchangeConfig _GlobalDOMConfig = null!;
    public BaseDOMExchangeConfig GlobalDOMConfig
    {
        get => _GlobalDOMConfig;
        private set => _GlobalDOMConfig = value;
    }

    private NotificationExchangeConfig _GlobalNotificationConfig = null!;
    public NotificationExchangeConfig GlobalNotificationConfig
    {
        get => _GlobalNotificationConfig;
        private set => _GlobalNotificationConfig = value;
    }

    private TradingExchangeConfig _GlobalTradingConfig = null!;
    public TradingExchangeConfig GlobalTradingConfig
    {
        get => _GlobalTradingConfig;
        private set => _GlobalTradingConfig = value;
    }

    private GlobalVolumes _GlobalVolumes = null!;
    public GlobalVolumes GlobalVolumes
    {
        get => _GlobalVolumes;
        private set => _GlobalVolumes = value;
    }

    private GlobalAutoTakeStop _GlobalAutoTakeStop = null!;
    public GlobalAutoTakeStop GlobalAutoTakeStop
    {
        get => _GlobalAutoTakeStop;
        private set => _GlobalAutoTakeStop = value;
    }

    private bool _IsDisabled = false;

    public bool IsDisabled
    {
        get => _IsDisabled;
        set
        {
            _IsDisabled = value;
        }
    }

    public bool IsSupportScaleSync { get; } = false;

    private string _BaseKnowledgeBaseURL = string.Empty;
    public string BaseKnowledgeBaseURL
    {
        get => _BaseKnowledgeBaseURL;
        set => _BaseKnowledgeBaseURL = value;
    }
    public string RegistrationURL { get; } = String.Empty;

    private readonly List<RelatedSymbolsException> _RelatedSymbolsExceptions = [];
    /// <summary>
    /// Returns the list itself, so changes made by callers change this exchange's state.
    /// </summary>
    public List<RelatedSymbolsException> RelatedSymbolsExceptions => _RelatedSymbolsExceptions;

    public AppNotification? HedgeModeNotification { get; } = AppNotification.ExchangeHedgeModeEnabled;

    private ExchangeProxy? _Proxy = null;
    private ProxyType _ProxyType = default;
    private ServerType _ServerType = ServerType.Default;
    private bool _IsConnectSpot = false;
    private bool _IsConnectFutures = false;

    public ExchangeProxy? Proxy
    {
        get => _Proxy;
        set
        {
            // An equal proxy, null over null included, is ignored.
            if (Equals(_Proxy, value))
            {
                return;
            }
            _Proxy = value;
            // While the program is initializing, the new proxy is only stored, so loading settings
            // neither drops connections nor restarts market data.
            if (ProgramCore.IsInitiallizing) return;
            foreach (var connection in UserConnections)
            {
                // The disconnects start without being awaited, so the setter returns before they
                // finish and the market-data restart below runs alongside them.
                _ = connection.DisconnectAsync().ConfigureAwait(false);
            }

            _ = ReconnectMarketDataAsync().ConfigureAwait(false);
        }
    }

    public ProxyType ProxyType
    {
        get => _ProxyType;
        set
        {
            if (_ProxyType.Equals(value))
            {
                return;
            }
            // This setter disconnects before storing the new value, also runs during
            // initialization, and does not restart market data.
            foreach (var connection in UserConnections)
            {
                _ = connection.DisconnectAsync().ConfigureAwait(false);
            }

            _ProxyType = value;
        }
    }
    public ServerType ServerType
    {
        get => _ServerType;
        set
        {
            _ServerType = value;
        }
    }

    public bool IsConnectSpot
    {
        get => _IsConnectSpot;
        set
        {
            // Only a real change disconnects. LoadFromDB assigns through this setter, so a loaded
            // value that differs from the current one drops every user connection.
            if (_IsConnectSpot.Equals(value)) return;
            foreach (var connection in UserConnections)
            {
                _ = connection.DisconnectAsync().ConfigureAwait(false);
            }
            _IsConnectSpot = value;
        }
    }
    public bool IsConnectFutures
    {
        get => _IsConnectFutures;
        set
        {
            // Same rule as IsConnectSpot: an equal value returns at once, and a change disconnects
            // every user connection before the new value is stored.
            if (_IsConnectFutures.Equals(value)) return;
            foreach (var connection in UserConnections)
            {
                _ = connection.DisconnectAsync().ConfigureAwait(false);
            }
            _IsConnectFutures = value;
        }
    }

    public bool CanSeparateSFConnection { get; } = false;
    public bool IsSupportLeverages { get; } = false;
    public bool IsSupportDepthUpdate { get; } = false;
    public bool IsSupportTrading { get; } = false;
    public int DefaultDepthType => 0;
    /// <summary>
    /// The ordinal comparer makes lookups match keys exactly, case included.
    /// </summary>
    public Dictionary<string, string> GroupSymbolsExceptions { get; } = new(StringComparer.Ordinal)
    {
        { "MarsCoin/USDT", "MARSCOIN" },
    };

    public bool IsSupportedConnectionTypes { get; } = false;

    public List<UserConnectionType>? SupportedConnectionTypes { get; }
    public bool IsOnlyForReferral { get; }

    /// <summary>
    /// A new empty set is returned on every read.
    /// </summary>
    public HashSet<NetworkType> AvailableNetworks => [];

    public IExchangeUserConnection CreateUserConnection()
    {
        // The returned connection is not registered anywhere; AddUserConnection is the path that
        // adds a connection to both storages.
        return BinanceAlphaUserConnection.CreateEmpty();
    }

    public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
    {
        var connection = new BinanceAlphaUserConnection(settings, handler);
        // Adding here raises OnCollectionChanged, which hooks the connection's status event and
        // recomputes Status before the global registration below.
        UserConnections.Add(connection);
        TradingCore.ExchangeUserConnectionStorage.Add(connection);

        return connection;
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first keeps the collection handler from running while the members are
        // disposed.
        UserConnections.OnCollectionChanged -= UserConnectionCollection_OnCollectionChanged;
        Lifecycle.Dispose();
        SymbolStorage.Dispose();
        // Reading MarketDataProvider here creates the provider if it was never used, so there is
        // always an instance to dispose.
        await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
        await UserConnections.DisposeAsync().ConfigureAwait(false);
    }

    public string GetDefaultName()
    {
        return UserConnections.GetDefaultName(Type.GetDescription());
    }

    #region Config
    public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
    {
    }

    public void SaveGlobalSettings(AppConfigDBContext dbContext)
    {
        GlobalVolumes.SaveToDB(dbContext);
        GlobalTradingConfig.SaveToDB(dbContext);
    }

    public void LoadGlobalSettings(AppConfigDBContext dbContext)
    {
        GlobalVolumes.LoadFromDB(dbContext);
        // The trading config is loaded directly only when OldLoadFromDB returns false. When it
        // returns true, this method does not load the trading config itself.
        if (GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig) is false)
        {
            GlobalTradingConfig.LoadFromDB(dbContext);
        }
    }

    public void SaveToDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);

        // Keys come from GetProperiesName, for example "BinanceAlphaExchange.IsConnectSpot", and
        // values come from bool.ToString ("True" or "False"), which bool.TryParse in LoadFromDB
        // reads back.
        dbContext.AddRange
        (
            new DBSettingItem(GetProperiesName(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
            new DBSettingItem(GetProperiesName(nameof(IsConnectFutures)), IsConnectFutures.ToString())
        );

        GlobalDOMConfig.SaveToDB(dbContext);

        MarketDataProvider.SaveToDB(dbContext);
        ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
    }

    public void LoadFromDB(ExchangeDBContext dbContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);
        // The key is read under IsConnectSpot, the same key that SaveToDB writes.
        var isConnectSpot = dbContext.Find<DBSettingItem>(GetProperiesName(nameof(IsConnectSpot)));
        // Defaults to true: a missing row gives true, an unparsable value such as "abc" gives
        // true, and only a parsed "False" gives false.
        IsConnectSpot = isConnectSpot is null || !bool.TryParse(isConnectSpot.Data, out bool value) || value;
        var isConnectFutures = dbContext.Find<DBSettingItem>(GetProperiesName(nameof(IsConnectFutures)));
        // Defaults to false: the flag is true only when the row exists and parses to true, so a
        // missing row or "abc" gives false.
        IsConnectFutures = isConnectFutures is not null && bool.TryParse(isConnectFutures.Data, out bool futuresValue) && futuresValue;

        MarketDataProvider.LoadFromDB(dbContext);

        GlobalDOMConfig.LoadFromDB(dbContext);
        ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
    }
    #endregion

    public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource? cancellationTokenSource = null)
    {
        var result = true;
        // The status check below runs only after InProgressDelay completes.
        await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);

        // When the provider is in any state other than Disconnected, the credential is left
        // unchanged and the method returns true without connecting.
        if (MarketDataProvider.ShortStatus is ExchangeStatus.Disconnected)
        {
            MarketDataProvider.Credential = credential;
            // Because result starts as true, the method returns exactly what ConnectAsync reports.
            result = result && await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
        }

        return result;
    }

    public async Task DisconnectMarketDataAsync()
    {
        await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The steps run in order: disconnect, reset the shared market-data limiters, clear the
    /// restricted-location flag, reset the ban state, then connect. The connect passes a null
    /// credential, which becomes the provider's Credential if the provider is Disconnected by then.
    /// </summary>
    public async Task ReconnectMarketDataAsync()
    {
        await DisconnectMarketDataAsync().ConfigureAwait(false);
        BinanceAlphaRateLimiterCoordinator.Shared.ResetMarketDataLimiters();
        MarketDataProvider.IsDisabledByRestrictedLocation = false;

        // Сбрасываем бан при лимите WS-соединений
        _MarketDataProvider?.ResetRateLimitBanState();
        await ConnectMarketDataAsync(null!).ConfigureAwait(false);
    }

    public bool IsValidAPIKeyByLength(string apiKey)
    {
        // Only keys of exactly 90 characters pass, so 89 or 91 characters return false. A null key
        // throws on the Length access.
        return apiKey.Length == 90;
    }

    public TimeframeMultipliers GetChartTimeframeMultipliers()
    {
        return TradingViewSymbol.GetDefaultMultipliers();
    }

    public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
    {
        // The type argument is not examined, so every symbol type gets this same list, built as a
        // new array on each call.
        return new KlineIntervalType[]
        {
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
            KlineIntervalType.OneDay
        };
    }

    public IWalletAuthService? GetWalletAuthService(NetworkType network)
    {
        // Binance Alpha doesn't require wallet authentication
        return null;
    }

    public string GetDexQuotesAsset(Symbol symbol)
    {
        // Binance Alpha doesn't support DEX quotes
        return symbol.QuoteAsset;
    }

    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Icon))]
    private void SetExchangeIcon()
    {
        Icon = new SvgImage
        {
            Source = SvgSource.Load(BinanceAlphaIconUri)
        };
    }

    private string GetProperiesName(params object[] properties)
    {
        // Only the first argument is used, and an empty call throws IndexOutOfRangeException.
        // nameof on the generic class yields "BinanceAlphaExchange" without the type argument, so
        // the key is the same for every T.
        return $"{nameof(BinanceAlphaExchange<T>)}.{properties[0]}";
    }

    private void UserConnectionCollection_OnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs e)
    {
        switch (e.ChangingType)
        {
            case CollectionChangesType.Added:
                e.Sender.OnStatusChanged += UserConnection_OnStatusChanged;
                break;

            case CollectionChangesType.Removed:
                e.Sender.OnStatusChanged -= UserConnection_OnStatusChanged;

                // This comparison reads through the DefaultExchangeUserConnection getter, which
                // can call UpdateDefaultConnection when no default is held.
                if (e.Sender == DefaultExchangeUserConnection)
                {
                    DefaultExchangeUserConnection = null;
                }
                break;
        }

        // Status is recomputed for every change type, including types the switch does not match.
        Status = UserConnections.GetStatus();
    }

    private void UserConnection_OnStatusChanged(object? sender, StatusChangedEventArgs e)
    {
        // The sender and the event arguments are ignored, and the aggregate status is recomputed
        // from the whole collection.
        Status = UserConnections.GetStatus();
    }

    /// <summary>
    /// The depthType argument is not examined.
    /// </summary>
    public bool DepthValidation(int depthType)
    {
        // Binance Alpha always has depth available
        return true;
    }
}
