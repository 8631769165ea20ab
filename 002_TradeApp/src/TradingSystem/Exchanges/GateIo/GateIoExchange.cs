/*
 * Represents the Gate.io exchange in the trading system. It owns the exchange's user connections,
 * symbol storage, lifecycle object, a market data provider created on first use, and the global
 * DOM, volume, notification, auto take/stop and trading settings. LoadFromDB and SaveToDB persist
 * the spot/futures flags, the server type, the DOM config, the market data settings and the stored
 * user connections; global settings have their own pair of methods. Changing the proxy, proxy
 * type, server type or spot/futures flags disconnects every user connection, and proxy or server
 * type changes also restart market data unless the program is still initializing. The exchange's
 * own Status is recomputed from its connections whenever one is added, removed or reports a status
 * change.
 */
using Avalonia.Svg.Skia;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.TradingSystem.Exchanges.GateIo.MarketData;
using TradeApp.TradingSystem.Exchanges.GateIo.Trading;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo
{
    /// <summary>
    /// The generic parameter must be a reference type that implements IUserConnectionSettings.
    /// </summary>
    internal class GateIoExchange<T> : IExchange, IAsyncDisposable, IBusSender
        where T : class, IUserConnectionSettings
    {
        #region Images URIs
        /// <summary>
        /// Avalonia resource URI built from the application name; ImagesInitialization loads it
        /// into Icon.
        /// </summary>
        internal static readonly string GateIoIconUri = $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/gateio.svg";
        #endregion

        #region Fields

        /// <summary>
        /// Left null by the constructor and created by the first read of MarketDataProvider.
        /// </summary>
        private GateIoMarketDataProvider _marketDataProvider;

        private string _baseKnowledgeBaseURL = string.Empty;

        public event EventHandler<EventArgs> OnStatusChanged;

        /// <summary>
        /// Stays Disconnected until a change to the connection collection or a connection status
        /// event recomputes it from UserConnections.
        /// </summary>
        private ExchangeStatus _status = ExchangeStatus.Disconnected;

        /// <summary>
        /// Cleared by UserConnections_OnCollectionChanged when the connection it refers to is
        /// removed from UserConnections.
        /// </summary>
        private IExchangeUserConnection _defaultExchangeUserConnection;
        private ExchangeProxy _proxy;
        private ProxyType _proxyType;
        private bool _isConnectSpot;
        private bool _isConnectFutures;

        private ServerType _serverType;

        private readonly BaseExchangeLifecycle _exchangeLifecycle;
        public BaseExchangeLifecycle Lifecycle => _exchangeLifecycle;
        private readonly IExchangeUserConnectionStorage _userConnections;

        private readonly ExchangeSymbolStorage _symbolStorage;

        private readonly IExchangeExceptionConverter _exceptionConverter;

        private SvgImage _icon;

        private readonly bool _isBraroro;

        private readonly bool _canSeparateSFConnection = true;
        private readonly bool _isSupportLeverages = true;

        private BaseDOMExchangeConfig _globalDOMConfig;

        private readonly NotificationExchangeConfig _globalNotificationConfig;

        private TradingExchangeConfig _globalTradingConfig;
        private GlobalVolumes _globalVolumes;
        private GlobalAutoTakeStop _globalAutoTakeStop;

        private bool _isDisabled;

        /// <summary>
        /// Filled in the constructor; each entry here pairs a symbol with itself.
        /// </summary>
        private readonly List<RelatedSymbolsException> _relatedSymbolsExceptions;
        /// <summary>
        /// Uses an ordinal comparer, so lookups are exact and case-sensitive; some symbols appear
        /// both with and without a slash, and one maps to an empty string.
        /// </summary>
        private readonly Dictionary<string, string> _groupSymbolsExceptions;

        #endregion

        #region Properties

        public string BaseKnowledgeBaseURL { get => _baseKnowledgeBaseURL; set => _baseKnowledgeBaseURL = value; }

        public string RegistrationURL => "https://www.gate.io/signup/VATAGACR?ref_type=103";
        public virtual ExchangeType Type => ExchangeType.GateIo;

        public ExchangeType RootType => ExchangeType.GateIo;

        public string Title => Type.GetDisplayName();

        /// <summary>
        /// Every read throws NotSupportedException, so callers must not touch this property for
        /// this exchange.
        /// </summary>
        public IExchangeAuthorizer Authorizer => throw new NotSupportedException("Gate.io exchange doesn't support IExchangeAuthorizer");

        public IExchangeUserConnectionStorage UserConnections => _userConnections;

        /// <summary>
        /// Lazy creation through ??= means any reader, including DisposeAsync and SaveToDB, creates
        /// the provider if it does not exist yet.
        /// </summary>
        public virtual IMarketDataRootProvider MarketDataProvider => _marketDataProvider ??= new GateIoMarketDataProvider(MarketDataProviderType.GateIo, this, null, null);

        public ExchangeSymbolStorage SymbolStorage => _symbolStorage;

        public IExchangeExceptionConverter ErrorsConverter => _exceptionConverter;

        /// <summary>
        /// The event fires on every assignment, even when the new status equals the old one.
        /// </summary>
        public ExchangeStatus Status { get => _status; set { _status = value; OnStatusChanged?.Invoke(this, EventArgs.Empty); } }

        public SvgImage Icon
        {
            get => _icon;
            protected set => _icon = value;
        }

        /// <summary>
        /// Returns a new instance on each read, with only the decimal separator set to a period and
        /// other settings left at their defaults.
        /// </summary>
        public NumberFormatInfo NumberFormatInfo => new NumberFormatInfo
        {
            NumberDecimalSeparator = ".",
        };

        public string Referer => "Braroro";

        [IgnoreDataMember]
        public IExchangeUserConnection? DefaultExchangeUserConnection
        {
            get
            {
                // While the backing field is null, the getter asks the global exchange storage to
                // update the default connection before returning the field.
                if (_defaultExchangeUserConnection == null)
                {
                    TradingCore.ExchangeStorage.UpdateDefaultConnection(this, _defaultExchangeUserConnection);
                }
                return _defaultExchangeUserConnection;
            }
            set => _defaultExchangeUserConnection = value;
        }

        public virtual bool IsBraroro => _isBraroro;

        public BaseDOMExchangeConfig GlobalDOMConfig { get => _globalDOMConfig; private set => _globalDOMConfig = value; }

        public NotificationExchangeConfig GlobalNotificationConfig => _globalNotificationConfig;

        public TradingExchangeConfig GlobalTradingConfig { get => _globalTradingConfig; private set => _globalTradingConfig = value; }

        public GlobalVolumes GlobalVolumes { get => _globalVolumes; private set => _globalVolumes = value; }

        public GlobalAutoTakeStop GlobalAutoTakeStop { get => _globalAutoTakeStop; private set => _globalAutoTakeStop = value; }

        public bool IsDisabled { get => _isDisabled; set => _isDisabled = value; }

        public List<RelatedSymbolsException> RelatedSymbolsExceptions => _relatedSymbolsExceptions;
        public Dictionary<string, string> GroupSymbolsExceptions => _groupSymbolsExceptions;

        public AppNotification? HedgeModeNotification => AppNotification.ExchangeGateIoHedgeModeEnabled;

        public ExchangeProxy Proxy
        {
            get => _proxy;
            set
            {
                // An equal value is ignored, including a null assigned while the proxy is already
                // null.
                if (Equals(_proxy, value))
                {
                    return;
                }
                _proxy = value;
                // During program initialization the new proxy is only stored, so loading settings
                // does not trigger disconnects or a market data restart.
                if (!ProgramCore.IsInitiallizing)
                {
                    foreach (IExchangeUserConnection connection in UserConnections)
                    {
                        // The returned tasks are not awaited, so the setter returns before the
                        // disconnects have finished.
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
                // Unlike Proxy and ServerType, this setter disconnects even during initialization,
                // and it disconnects before the new value is stored.
                if (_proxyType.Equals(value))
                {
                    return;
                }
                foreach (IExchangeUserConnection connection in UserConnections)
                {
                    connection.DisconnectAsync().ConfigureAwait(false);
                }
                _proxyType = value;
            }
        }

        public ServerType ServerType
        {
            get => _serverType;
            set
            {
                if (_serverType.Equals(value))
                {
                    return;
                }
                _serverType = value;
                // Outside initialization, a server change drops user connections and reconnects
                // market data so both use the new server.
                if (!ProgramCore.IsInitiallizing)
                {
                    foreach (IExchangeUserConnection connection in UserConnections)
                    {
                        connection.DisconnectAsync().ConfigureAwait(false);
                    }

                    ReconnectMarketDataAsync().ConfigureAwait(false);
                }
            }
        }
        public bool IsConnectSpot { get => _isConnectSpot; set
            {
                // Any real change disconnects all user connections, even during initialization;
                // the new flag is stored only after the disconnect calls are started.
                if (_isConnectSpot.Equals(value))
                {
                    return;
                }
                foreach (IExchangeUserConnection connection in UserConnections)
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
                // Behaves the same as IsConnectSpot: any real change starts disconnects first and
                // then stores the new flag.
                if (_isConnectFutures.Equals(value))
                {
                    return;
                }
                foreach (IExchangeUserConnection connection in UserConnections)
                {
                    connection.DisconnectAsync().ConfigureAwait(false);
                }

                _isConnectFutures = value;
            }
        }

        public bool CanSeparateSFConnection => _canSeparateSFConnection;
        public bool IsSupportLeverages => _isSupportLeverages;
        public bool IsSupportDepthUpdate => false;
        public bool IsSupportScaleSync => false;
        public bool IsSupportTrading => true;
        public int DefaultDepthType => 0;

        public bool IsSupportedConnectionTypes => false;
        public List<UserConnectionType> SupportedConnectionTypes => null;
        public bool IsOnlyForReferral => false;
        public HashSet<NetworkType> AvailableNetworks => [];

        #endregion

        /// <summary>
        /// The collection handler is attached before anything else can add connections, so every
        /// connection added later gets the status subscription.
        /// </summary>
        public GateIoExchange()
        {
            _exchangeLifecycle = new GateIoLifecycle(this);
            _symbolStorage = new ExchangeSymbolStorage(Type);
            _userConnections = new ExchangeConnectionStorage();
            _userConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
            _exceptionConverter = new GateIoExceptionConverter();
            GlobalDOMConfig = new DOMExchangeConfig(Type);
            _globalVolumes = new GlobalVolumes(Type);
            _globalNotificationConfig = new NotificationExchangeConfig(Type);
            _globalAutoTakeStop = new GlobalAutoTakeStop(Type);
            _globalTradingConfig = new TradingExchangeConfig(Type);

            ImagesInitialization();

            // Each listed symbol is related only to itself.
            _relatedSymbolsExceptions =
            [
                new RelatedSymbolsException("PEPE_USDT", "PEPE_USDT"),
                new RelatedSymbolsException("CUSDT", "CUSDT"),
                new RelatedSymbolsException("C98USDT", "C98USDT"),
                new RelatedSymbolsException("US_USDT", "US_USDT"),
            ];

            // Maps exact symbol strings to group names; for example, "FUN/USDT" maps to
            // "SPORTFUN".
            _groupSymbolsExceptions = new(StringComparer.Ordinal)
            {
                { "0GUSDT", "0G" },
                { "0G/USDT", "0G" },
                { "SPCXX/USDT", "SPCX" },
                { "FUN/USDT", "SPORTFUN" },
                { "币安人生USDT", "币安人生" },
                { "币安人生/USDT", "币安人生" },
                { "BNC/USDT", string.Empty },
            };
        }

        public virtual IExchangeUserConnection CreateUserConnection()
        {
            return GateIoUserConnection.CreateEmpty();
        }

        /// <summary>
        /// Adding to the local storage raises OnCollectionChanged, which subscribes to the
        /// connection's status. The connection is also registered in the global TradingCore
        /// connection storage.
        /// </summary>
        public virtual IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
        {
            GateIoUserConnection connection = new GateIoUserConnection(settings, handler);
            UserConnections.Add(connection);
            TradingCore.ExchangeUserConnectionStorage.Add(connection);
            return connection;
        }

        /// <summary>
        /// Detaches the collection handler first, so disposing the connections cannot re-enter
        /// status recalculation.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _userConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
            _exchangeLifecycle.Dispose();
            _symbolStorage.Dispose();
            // Going through the property creates a provider if none was ever requested, and that
            // new provider is then disposed.
            await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
            await _userConnections.DisposeAsync().ConfigureAwait(false);
        }

        public virtual string GetDefaultName() => _userConnections.GetDefaultName(Type.GetDisplayName());

        public void SaveUserConnectionsToDB(ExchangeDBContext dbContext) => SaveUserConnectionsToConfig(dbContext);

        public void SaveGlobalSettings(AppConfigDBContext dbContext)
        {
            _globalVolumes.SaveToDB(dbContext);

            _globalNotificationConfig.SaveToDB(dbContext);

            _globalTradingConfig.SaveToDB(dbContext);
        }

        public void LoadGlobalSettings(AppConfigDBContext dbContext)
        {
            _globalVolumes.LoadFromDB(dbContext);

            _globalNotificationConfig.LoadFromDB(dbContext);

            // The trading config is loaded normally only when OldLoadFromDB returns false;
            // otherwise OldLoadFromDB has already been given the trading config to fill.
            if (!_globalAutoTakeStop.OldLoadFromDB(dbContext, _globalTradingConfig))
            {
                _globalTradingConfig.LoadFromDB(dbContext);
            }
        }

        public void SaveToDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);
            // Each flag is written under an ID from GetPropertyID, such as
            // "GateIoExchange.IsConnectSpot". The server type is stored as an invariant-culture
            // integer string.
            dbContext.AddRange([
                new DBSettingItem(GetPropertyID(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
                new DBSettingItem(GetPropertyID(nameof(IsConnectFutures)), IsConnectFutures.ToString()),
                new DBSettingItem(GetPropertyID(nameof(ServerType)), ((int)ServerType).ToString(CultureInfo.InvariantCulture)),
            ]);
            GlobalDOMConfig.SaveToDB(dbContext);
            MarketDataProvider.SaveToDB(dbContext);
            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
        }

        public void LoadFromDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);
            DBSettingItem? item = dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectSpot)));
            // A missing or unparsable value defaults to true: "False" gives false, while no row or
            // "abc" gives true.
            IsConnectSpot = item != null && bool.TryParse(item.Data, out bool v) ? v : true;
            DBSettingItem? item1 = dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectFutures)));
            IsConnectFutures = item1 != null && bool.TryParse(item1.Data, out bool v1) ? v1 : true;
            DBSettingItem? item2 = dbContext.Find<DBSettingItem>(GetPropertyID(nameof(ServerType)));
            // Parses the stored integer back into ServerType; for example, "1" gives
            // (ServerType)1. A missing or invalid value falls back to the enum's default. During
            // loading, the setter only stores the value because initialization skips the
            // reconnect.
            ServerType = item2 != null && int.TryParse(item2.Data, CultureInfo.InvariantCulture, out int v2) ? (ServerType)v2 : default;
            MarketDataProvider.LoadFromDB(dbContext);
            GlobalDOMConfig.LoadFromDB(dbContext);
            // Connections are loaded last, so the disconnect loops in the flag setters above run
            // before the stored connections are added.
            LoadUserConnectionsFromConfig(dbContext);
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
        }

        public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource? cancellationTokenSource = null)
        {
            bool result = true;

            // When the provider is disabled, nothing is attempted and the method returns true.
            if (MarketDataProvider.IsEnabled)
            {
                // Awaits the provider's in-progress delay before reading its status.
                await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);
                // A connect is attempted only from Disconnected; any other status leaves the
                // result true without setting the credential.
                switch (MarketDataProvider.ShortStatus)
                {
                    case ExchangeStatus.Disconnected:
                        {
                            MarketDataProvider.Credential = credential;
                            result &= await ((IMarketDataProvider)MarketDataProvider).ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                            break;
                        }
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
            MarketDataProvider.IsDisabledByRestrictedLocation = false;
            // Connects with a null credential, which replaces the provider's credential if the
            // provider is Disconnected at that point.
            await ConnectMarketDataAsync(null!).ConfigureAwait(false);
        }

        /// <summary>
        /// Only the length is checked: exactly 64 characters passes and any other length fails.
        /// </summary>
        public bool IsValidAPIKeyByLength(string apiKey) => apiKey.Length == 64;

        /// <summary>
        /// These multipliers match GetSupportedTimeframe: seconds 1–30, minutes 1–240 (60 and 240
        /// being one and four hours), days 1 and 7, and one week. Monthly is empty because no
        /// monthly interval is supported.
        /// </summary>
        public TimeframeMultipliers GetChartTimeframeMultipliers() => new TimeframeMultipliers()
        {
            Seconds = ["1", "5", "10", "15", "30"],
            Intraday = ["1", "5", "15", "30", "60", "240"],
            Daily = ["1", "7"],
            Weekly = ["1"],
            Monthly = [],
        };

        /// <summary>
        /// The symbol type is ignored, so every symbol type gets the same thirteen intervals.
        /// </summary>
        public KlineIntervalType[] GetSupportedTimeframe(SymbolType type) =>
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


        public IWalletAuthService? GetWalletAuthService(NetworkType network) => null;

        public string GetDexQuotesAsset(Symbol symbol) => symbol.QuoteAsset;

        public bool DepthValidation(int depthType) => true;

        [MemberNotNull(nameof(Icon))]
        protected virtual void ImagesInitialization()
        {
            Icon = new SvgImage
            {
                Source = SvgSource.Load(GateIoIconUri)
            };
        }

        /// <summary>
        /// The settings of each connection are cast to GateIoUserConnectionSettings before being
        /// added to the context's GateIo connection set.
        /// </summary>
        protected virtual void SaveUserConnectionsToConfig(ExchangeDBContext context)
        {
            foreach (IExchangeUserConnection connection in UserConnections)
            {
                GateIoUserConnectionSettings gateIoSettings = connection.Settings as GateIoUserConnectionSettings;
                context.GateIoUserConnections.Add(gateIoSettings);
            }
        }

        protected virtual void LoadUserConnectionsFromConfig(ExchangeDBContext context)
        {
            foreach (GateIoUserConnectionSettings connection in context.GateIoUserConnections)
            {
                // Filtering on the virtual Type means a derived exchange with another Type loads
                // only its own rows from the shared set.
                if (connection.Type == Type)
                {
                    AddUserConnection(connection);
                }
            }
        }

        /// <summary>
        /// Uses only the first argument, so at least one is required. nameof on the open generic
        /// yields "GateIoExchange", so GetPropertyID("ServerType") gives
        /// "GateIoExchange.ServerType".
        /// </summary>
        protected virtual string GetPropertyID(params object[] properties) => $"{nameof(GateIoExchange<>)}.{properties[0]}";

        private void UserConnections_OnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs a)
        {
            switch (a.ChangingType)
            {
                case CollectionChangesType.Added:
                    a.Sender.OnStatusChanged += Connection_OnStatusChanged;
                    break;
                case CollectionChangesType.Removed:
                    a.Sender.OnStatusChanged -= Connection_OnStatusChanged;
                    // Reading DefaultExchangeUserConnection here can call the global
                    // default-connection update when the field is null.
                    if (a.Sender == DefaultExchangeUserConnection)
                    {
                        DefaultExchangeUserConnection = null;
                    }
                    break;
            }
            // Runs for every change type, so Status is refreshed even for changes that are neither
            // additions nor removals.
            Status = UserConnections.GetStatus();
        }

        private void Connection_OnStatusChanged(object? sender, StatusChangedEventArgs a)
        {
            // Any single connection's status change recomputes the aggregate status from the whole
            // collection.
            Status = UserConnections.GetStatus();
        }

    }
}
