/*
 * Presents the prop-trading product as an IExchange, combining a lazily created market data
 * provider, a storage that holds at most one user connection, and the global DOM, notification,
 * trading, volume and auto take/stop settings. The constructor subscribes to changes in the user
 * connection collection and to market data status changes. Each of those events recomputes one
 * combined Status from the user connections, the market data server and the history server, and
 * every recomputation raises OnStatusChanged. Settings are saved and loaded through the database
 * contexts, and market data connects only when its provider reports Disconnected. DisposeAsync
 * detaches the handlers before it disposes the owned parts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Svg.Skia;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data;
using TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;
using TradeApp.TradingSystem.Exchanges.PropBraroro.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Prop.Login;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro
{
    internal sealed class PropBraroroExchange : IExchange, IAsyncDisposable
    {
        /// <summary>
        /// Avalonia resource URI built from the application name; LoadIcon reads it to build Icon.
        /// </summary>
        internal static readonly string IconUri = ("avares://" + Program.DefaultAppName + "/Assets/PropTrader.svg");

        PropBraroroMarketDataProvider? _marketDataProvider;

        IExchangeUserConnection? _defaultExchangeUserConnection;

        /// <summary>
        /// Starts as Disconnected and is replaced by UpdateStatus whenever a connection or the
        /// market data provider reports a change.
        /// </summary>
        ExchangeStatus _status = ExchangeStatus.Disconnected;

        string _baseKnowledgeBaseUrl = string.Empty;

        readonly BaseExchangeLifecycle _lifecycle;

        readonly IExchangeUserConnectionStorage _userConnections;

        readonly ExchangeSymbolStorage _symbolStorage;

        readonly IExchangeExceptionConverter _errorsConverter;

        SvgImage _icon;

        readonly BaseDOMExchangeConfig _globalDOMConfig;

        readonly NotificationExchangeConfig _globalNotificationConfig;

        TradingExchangeConfig _globalTradingConfig;

        readonly GlobalVolumes _globalVolumes;

        readonly GlobalAutoTakeStop _globalAutoTakeStop;

        bool _isDisabled = false;

        ServerType _serverType;

        /// <summary>
        /// Exposed by reference through RelatedSymbolsExceptions, so callers change this same list.
        /// </summary>
        readonly List<RelatedSymbolsException> _relatedSymbolsExceptions = new List<RelatedSymbolsException>();

        /// <summary>
        /// Keys are compared ordinally, so "BTC" and "btc" are separate entries; the dictionary is
        /// exposed by reference through GroupSymbolsExceptions.
        /// </summary>
        readonly Dictionary<string, string?> _groupSymbolsExceptions = new Dictionary<string, string?>(StringComparer.Ordinal);

        ExchangeProxy _proxy;

        ProxyType _proxyType;

        bool _isConnectSpot = true;

        bool _isConnectFutures = true;

        readonly HashSet<NetworkType> _availableNetworks = new HashSet<NetworkType>();

        internal PropBraroroExchange()
        {
            _lifecycle = new PropBraroroExchangeLifecycle(this);
            // Reads Type, an expression-bodied property, so it is valid this early in the
            // constructor.
            _symbolStorage = new ExchangeSymbolStorage(Type);
            _userConnections = new ExchangeConnectionStorage();

            // Attaches the collection handler before any connection can be added, so each added
            // connection gets its status subscription.
            UserConnections.OnCollectionChanged += OnUserConnectionsChanged;
            // Reading MarketDataProvider here creates the provider, so it receives this exchange
            // before the config fields below are assigned.
            MarketDataProvider.OnStatusChanged += OnMarketDataStatusChanged;

            _errorsConverter = new PropBraroroExchangeExceptionConverter();
            _globalDOMConfig = new PropBraroroDOMExchangeConfig(Type);
            _globalNotificationConfig = new NotificationExchangeConfig(Type);
            _globalVolumes = new GlobalVolumes(Type);
            _globalAutoTakeStop = new GlobalAutoTakeStop(Type);
            // Assigned through the private setter, the only place the trading config is set.
            GlobalTradingConfig = new TradingExchangeConfig(Type);

            // LoadIcon carries MemberNotNull, which tells the compiler that Icon is non-null once
            // the constructor ends.
            LoadIcon();
        }

        public event EventHandler<EventArgs>? OnStatusChanged;

        public string Title => "Braroro Prop";

        public string BaseKnowledgeBaseURL
        {
            get
            {
                return _baseKnowledgeBaseUrl;
            }
            set
            {
                _baseKnowledgeBaseUrl = value;
            }
        }

        public string RegistrationURL => string.Empty;

        public ExchangeType Type => ExchangeType.Prop;

        public ExchangeType RootType => ExchangeType.Prop;

        public bool IsBraroro => false;

        public string Referer => null!;

        public ExchangeStatus Status
        {
            get
            {
                return _status;
            }
            // Raises OnStatusChanged on every assignment, even when the value is unchanged, so
            // subscribers see each UpdateStatus run.
            set
            {
                _status = value;

                OnStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Throws as soon as the property is read, so callers must not touch it for this exchange.
        /// </summary>
        public IExchangeAuthorizer Authorizer => throw new NotSupportedException("PropBraroro exchange doesn't support IExchangeAuthorizer");

        public BaseExchangeLifecycle Lifecycle => _lifecycle;

        public IExchangeUserConnectionStorage UserConnections => _userConnections;

        public IMarketDataRootProvider MarketDataProvider
        {
            get
            {
                // Created on first read and kept from then on, with the Prop provider type, this
                // exchange and two null arguments.
                if (_marketDataProvider == null)
                {
                    _marketDataProvider = new PropBraroroMarketDataProvider(MarketDataProviderType.Prop, this, null, null);
                }

                return _marketDataProvider;
            }
        }

        public ExchangeSymbolStorage SymbolStorage => _symbolStorage;

        public IExchangeExceptionConverter ErrorsConverter => _errorsConverter;

        public SvgImage Icon
        {
            get => _icon;
            private set => _icon = value;
        }

        /// <summary>
        /// Invariant culture, so numbers use '.' as the decimal separator whatever the user's
        /// locale.
        /// </summary>
        public NumberFormatInfo NumberFormatInfo => CultureInfo.InvariantCulture.NumberFormat;

        public IExchangeUserConnection DefaultExchangeUserConnection
        {
            get
            {
                // When no default is set, the exchange storage is asked to update it. The field is
                // read only after that call, so any value assigned through the setter in the
                // meantime is returned.
                if (_defaultExchangeUserConnection == null)
                {
                    TradingCore.ExchangeStorage.UpdateDefaultConnection(this, _defaultExchangeUserConnection);
                }

                return _defaultExchangeUserConnection!;
            }
            set
            {
                _defaultExchangeUserConnection = value;
            }
        }

        public BaseDOMExchangeConfig GlobalDOMConfig => _globalDOMConfig;

        public NotificationExchangeConfig GlobalNotificationConfig => _globalNotificationConfig;

        public TradingExchangeConfig GlobalTradingConfig
        {
            get
            {
                return _globalTradingConfig;
            }
            private set
            {
                _globalTradingConfig = value;
            }
        }

        public GlobalVolumes GlobalVolumes => _globalVolumes;

        public GlobalAutoTakeStop GlobalAutoTakeStop => _globalAutoTakeStop;

        public bool IsDisabled
        {
            get
            {
                return _isDisabled;
            }
            set
            {
                _isDisabled = value;
            }
        }

        public ServerType ServerType
        {
            get
            {
                return _serverType;
            }
            set
            {
                _serverType = value;
            }
        }

        public List<RelatedSymbolsException> RelatedSymbolsExceptions => _relatedSymbolsExceptions;

        public Dictionary<string, string?> GroupSymbolsExceptions => _groupSymbolsExceptions;

        public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

        public ExchangeProxy Proxy
        {
            get
            {
                return _proxy;
            }
            set
            {
                _proxy = value;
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
                _proxyType = value;
            }
        }

        public bool IsConnectSpot
        {
            get
            {
                return _isConnectSpot;
            }
            set
            {
                _isConnectSpot = value;
            }
        }

        public bool IsConnectFutures
        {
            get
            {
                return _isConnectFutures;
            }
            set
            {
                _isConnectFutures = value;
            }
        }

        public bool CanSeparateSFConnection => false;

        public bool IsSupportLeverages => false;

        public bool IsSupportDepthUpdate => false;

        public bool IsSupportScaleSync => false;

        public bool IsSupportTrading => false;

        public int DefaultDepthType => 0;

        public bool IsSupportedConnectionTypes => false;

        public List<UserConnectionType>? SupportedConnectionTypes => null;

        public bool IsOnlyForReferral => false;

        public HashSet<NetworkType> AvailableNetworks => _availableNetworks;

        /// <summary>
        /// Comes from the static current login session, not from a particular user connection.
        /// </summary>
        public LoginResponse LoginResponse => PropBraroroLoginSession.Current;

        /// <summary>
        /// Adds a connection with empty prop settings and no custom HTTP handler, so it is subject
        /// to the same single-connection check.
        /// </summary>
        public IExchangeUserConnection CreateUserConnection() => AddUserConnection(PropUserConnectionSettings.CreateEmpty(), null);

        public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
        {
            // Rejects a second connection: if one already exists, the call throws before anything
            // is created or registered.
            if ((UserConnections.Any()))
            {
                throw new InvalidOperationException("The Prop product supports one authenticated user connection per session.");
            }

            var userConnection = new PropBraroroUserConnection(settings, handler);

            // Adding to the storage raises OnCollectionChanged, which subscribes to the
            // connection's status and recomputes Status before the default is assigned.
            UserConnections.Add(userConnection);

            DefaultExchangeUserConnection = userConnection;

            // Also registers the connection in the application-wide connection storage, after it
            // is stored locally and made the default.
            TradingCore.ExchangeUserConnectionStorage.Add(userConnection);

            return userConnection;
        }

        public string GetDefaultName() => Title;

        public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
        {
        }

        public void SaveGlobalSettings(AppConfigDBContext dbContext)
        {
            // Saves volumes, notification and trading settings in the same order
            // LoadGlobalSettings reads them.
            GlobalVolumes.SaveToDB(dbContext);
            GlobalNotificationConfig.SaveToDB(dbContext);
            GlobalTradingConfig.SaveToDB(dbContext);
        }

        public void LoadGlobalSettings(AppConfigDBContext dbContext)
        {
            GlobalVolumes.LoadFromDB(dbContext);
            GlobalNotificationConfig.LoadFromDB(dbContext);
            GlobalTradingConfig.LoadFromDB(dbContext);
        }

        /// <summary>
        /// Saves the DOM config and the market data provider, wrapped in saving and saved log
        /// entries.
        /// </summary>
        public void SaveToDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type, null);

            GlobalDOMConfig.SaveToDB(dbContext);
            MarketDataProvider.SaveToDB(dbContext);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type, null);
        }

        public void LoadFromDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type, null);

            // Loads the market data provider before the DOM config, the reverse of the order
            // SaveToDB writes them.
            MarketDataProvider.LoadFromDB(dbContext);
            GlobalDOMConfig.LoadFromDB(dbContext);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type, null);
        }

        public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource? cancellationTokenSource = null)
        {
            var isValidStatus = true;

            // Waits until the provider is no longer in progress, so the status checked below is
            // settled.
            await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);

            // Connects only from Disconnected; for any other short status the method returns true
            // without trying to connect. The credential argument is not read.
            switch (MarketDataProvider.ShortStatus)
            {
                case ExchangeStatus.Disconnected:

                    // The result is ANDed into isValidStatus, so a failed ConnectAsync makes the
                    // method return false.
                    isValidStatus &= await ((IMarketDataProvider)MarketDataProvider).ConnectAsync(cancellationTokenSource).ConfigureAwait(false);

                    break;
            }

            return isValidStatus;
        }

        public async Task DisconnectMarketDataAsync() => await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);

        public async Task ReconnectMarketDataAsync()
        {
            await DisconnectMarketDataAsync().ConfigureAwait(false);

            // Clears the restricted-location flag between disconnecting and connecting again.
            MarketDataProvider.IsDisabledByRestrictedLocation = false;

            // Passes a null credential, which ConnectMarketDataAsync does not read.
            await ConnectMarketDataAsync(null!, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts a key of any length, including an empty one.
        /// </summary>
        public bool IsValidAPIKeyByLength(string apiKey) => true;

        /// <summary>
        /// Uses the default TradingView multipliers, and the next method returns the default
        /// timeframes whatever the symbol type.
        /// </summary>
        public TimeframeMultipliers GetChartTimeframeMultipliers() => TradingViewSymbol.GetDefaultMultipliers();

        public KlineIntervalType[] GetSupportedTimeframe(SymbolType type) => TradingViewSymbol.GetDefaultTimeframes();

        public IWalletAuthService? GetWalletAuthService(NetworkType network) => null;

        /// <summary>
        /// The quote asset is taken straight from the symbol.
        /// </summary>
        public string GetDexQuotesAsset(Symbol symbol) => symbol.QuoteAsset;

        /// <summary>
        /// Accepts every depth type.
        /// </summary>
        public bool DepthValidation(int depthType) => true;

        public async ValueTask DisposeAsync()
        {
            // Handlers are detached first so status or collection events raised during the
            // disposals below no longer reach UpdateStatus.
            UserConnections.OnCollectionChanged -= OnUserConnectionsChanged;
            MarketDataProvider.OnStatusChanged -= OnMarketDataStatusChanged;

            // Disposes the lifecycle and symbol storage synchronously, then awaits the provider
            // and the connection storage in turn.
            Lifecycle.Dispose();
            SymbolStorage.Dispose();

            await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
            await UserConnections.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Internal shortcut with the same effect as CreateUserConnection.
        /// </summary>
        internal IExchangeUserConnection AddUserConnection() => AddUserConnection(PropUserConnectionSettings.CreateEmpty(), null);

        [MemberNotNull(nameof(Icon))]
        void LoadIcon()
        {
            // Loads the SVG synchronously from the application's resources using IconUri.
            var svg = new SvgImage
            {
                Source = SvgSource.Load(IconUri, null)
            };

            Icon = (svg);
        }

        /// <summary>
        /// Keeps status subscriptions matched to collection membership. An added connection gets
        /// the status handler, and a removed one loses it. If the removed connection was the
        /// default, the default is cleared. Status is recomputed for every change type.
        /// </summary>
        void OnUserConnectionsChanged(object? sender, UserConnectionsUpdatedEventArgs a)
        {
            switch (a.ChangingType)
            {
                case CollectionChangesType.Added:
                    a.Sender.OnStatusChanged += OnUserConnectionStatusChanged;
                    break;

                case CollectionChangesType.Removed:

                    a.Sender.OnStatusChanged -= OnUserConnectionStatusChanged;

                    // Reading DefaultExchangeUserConnection here goes through its getter, which
                    // asks the exchange storage to update the default when the field is unset.
                    if ((ReferenceEquals(a.Sender, DefaultExchangeUserConnection))) { DefaultExchangeUserConnection = null!; }

                    break;
            }
            UpdateStatus();
        }

        void OnMarketDataStatusChanged(object? sender, ConnectionStatus status) => UpdateStatus();

        /// <summary>
        /// Combines three statuses into one. Statuses that agree collapse to that value. Any
        /// disagreement yields InProgress.
        /// </summary>
        void UpdateStatus()
        {
            // The cast holds because the MarketDataProvider getter only ever creates a
            // PropBraroroMarketDataProvider.
            var marketDataProvider = (PropBraroroMarketDataProvider)MarketDataProvider;

            // The set removes duplicates. Three Connected statuses leave one entry, so Status
            // becomes Connected. Connected, Disconnected and Connected leave two entries, so
            // Status becomes InProgress.
            var statuses = new HashSet<ExchangeStatus>()
            {
                UserConnections.GetStatus(),

                marketDataProvider.GetMarketDataServerConnectionStatus(),

                marketDataProvider.GetHistoryServerConnectionStatus()
            };

            // Assigning through the Status setter raises OnStatusChanged every time.
            Status = statuses.Count switch
            {
                0 => ExchangeStatus.Disconnected,

                1 => statuses.First(),

                _ => ExchangeStatus.InProgress
            };
        }

        /// <summary>
        /// Status changes of any subscribed user connection recompute the combined status.
        /// </summary>
        void OnUserConnectionStatusChanged(object? sender, StatusChangedEventArgs a) => UpdateStatus();
    }
}
