using Avalonia;
using Avalonia.Svg.Skia;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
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
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.TradingSystem.Exchanges.Bybit.MarketData;
using TradeApp.TradingSystem.Exchanges.Bybit.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bybit
{
    /// <summary>
    /// Handles the Bybit exchange integration, including market data,
    /// user connections, symbol storage, and exchange settings.
    /// </summary>
    /// <typeparam name="T">The user connection settings type, implementing <see cref="IUserConnectionSettings"/>.</typeparam>
    internal class BybitExchange<T> : IExchange, IAsyncDisposable, IBusSender where T : class, IUserConnectionSettings
    {
        /// <summary>
        /// Gets the URI for the Bybit exchange icon used in UI elements.
        /// </summary>
        internal static readonly string BybitIconUri = $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/bybit.svg";

        /// <summary>
        /// Raised when <see cref="Status"/> changes.
        /// </summary>
        public event EventHandler<EventArgs>? OnStatusChanged;

        private BybitMarketDataProvider? _marketDataProvider;
        private ExchangeStatus _status = ExchangeStatus.Disconnected;
        private IExchangeUserConnection? _defaultExchangeUserConnection;
        private ExchangeProxy? _proxy;

        private ProxyType _proxyType;
        private bool _isConnectSpot;
        private bool _isConnectFutures;

        private readonly BaseExchangeLifecycle _lifecycle;
        private readonly IExchangeUserConnectionStorage _exchangeConnections;
        private readonly ExchangeSymbolStorage _symbolStorage;
        private readonly IExchangeExceptionConverter _exceptionConverter;
        private SvgImage? _icon;

        private readonly bool _isBraroro;
        private readonly NotificationExchangeConfig _notificationConfig;
        private string _baseKnowledgeBaseURL;

        private bool _isDisabled;
        private readonly List<RelatedSymbolsException> _relatedSymbolsExceptions;
        private readonly Dictionary<string, string> _groupSymbostExceptions;
        private ServerType _serverType;

        private readonly bool _canSeparateSFConnection = true;
        private readonly bool _isSupportLeverages = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="BybitExchange{T}"/> class.
        /// </summary>
        public BybitExchange()
        {
            // Also set by the field initializer; assigning the field directly raises no status
            // event.
            _status = ExchangeStatus.Disconnected;
            _baseKnowledgeBaseURL = string.Empty;

            _lifecycle = new BybitLifecycle(this);
            _symbolStorage = new ExchangeSymbolStorage(Type);
            _exchangeConnections = new ExchangeConnectionStorage();

            // Subscribed before any connection exists, so every later add goes through
            // OnCollectionChanged.
            UserConnections.OnCollectionChanged += OnCollectionChanged;
            _exceptionConverter = new BybitExceptionConverter();

            GlobalDOMConfig = new BybitDOMExchangeConfig(Type);
            GlobalVolumes = new GlobalVolumes(Type);
            _notificationConfig = new NotificationExchangeConfig(Type);
            GlobalAutoTakeStop = new GlobalAutoTakeStop(Type);
            GlobalTradingConfig = new TradingExchangeConfig(Type);

            // Runs from the constructor, so an override executes before a subclass constructor
            // body.
            ImagesInitialization();

            // Each entry pairs a symbol name with itself.
            _relatedSymbolsExceptions = new()
            {
                new("CUSDT", "CUSDT"),
                new("C98USDT", "C98USDT"),
            };

            // Ordinal keys make lookups case-sensitive; one entry maps to an empty group name.
            _groupSymbostExceptions = new(StringComparer.Ordinal)
            {
                ["SOLAYERUSDT"] = "LAYER",
                ["0GUSDT"] = "0G",
                ["0G/USDT"] = "0G",
                ["BOBBOBUSDT"] = "BOB",
                ["LUNA2USDT"] = "LUNA",
                ["SHIB1000USDT"] = "SHIB",
                ["SPCXX/USDT"] = "SPCX",
                ["ONUSDT"] = string.Empty,
                ["PLAYSOUTUSDT"] = "PLAY",
                ["PUMPFUNUSDT"] = "PUMP",
            };
        }

        /// <summary>
        /// Gets the exchange platform type.
        /// </summary>
        public virtual ExchangeType Type => ExchangeType.Bybit;

        /// <summary>
        /// Gets the root exchange type, independent of specific implementation.
        /// </summary>
        public ExchangeType RootType => ExchangeType.Bybit;

        /// <summary>
        /// Gets the display name of the exchange.
        /// </summary>
        public string Title => ExchangeTypeUtility.GetDisplayName(Type);

        /// <summary>Gets the exchange authorizer instance. Not supported by this implementation.</summary>
        public IExchangeAuthorizer? Authorizer
        {
            // Reading this property always throws, so callers must not touch it for this exchange.
            get { throw new NotSupportedException($"Bybit exchange doesn't support {nameof(IExchangeAuthorizer)}"); }
        }
        /// <summary>Gets the exchange lifecycle manager.</summary>
        public BaseExchangeLifecycle Lifecycle => _lifecycle;
        /// <summary>Gets the storage for user-level exchange connections.</summary>
        public IExchangeUserConnectionStorage UserConnections => _exchangeConnections;
        /// <summary>Gets the market data provider handling real-time price data.</summary>
        public virtual IMarketDataRootProvider? MarketDataProvider => _marketDataProvider ??= new BybitMarketDataProvider(MarketDataProviderType.Bybit, this, null, null);
        /// <summary>Gets the exchange symbol metadata storage.</summary>
        public ExchangeSymbolStorage SymbolStorage => _symbolStorage;
        /// <summary>Gets the exception converter for Bybit API errors.</summary>
        public IExchangeExceptionConverter ErrorsConverter => _exceptionConverter;

        /// <summary>
        /// Gets or sets the connection status of the exchange. Raises <see cref="OnStatusChanged"/> on change.
        /// </summary>
        public ExchangeStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                // Raised on every assignment, even when the value is unchanged.
                OnStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Gets or sets the exchange icon rendered as an SVG image.
        /// </summary>
        public SvgImage? Icon
        {
            get => _icon;
            set => _icon = value;
        }
        /// <summary>
        /// Gets the number format info configured for Bybit's API.
        /// </summary>
        public NumberFormatInfo NumberFormatInfo => new() { NumberDecimalSeparator = "." };
        /// <summary>
        /// Gets the referral code string used for Bybit account registration.
        /// </summary>
        public string Referer => "REFERRAL_CODE";
        /// <summary>
        /// Gets or sets the default exchange user connection. Requests an update of the default connection when it is not set.
        /// </summary>
        [IgnoreDataMember]
        public IExchangeUserConnection? DefaultExchangeUserConnection
        {
            get
            {
                // Asks the exchange storage to choose a default; the field may still be null
                // afterwards, and every later read repeats the request until one is assigned.
                if (_defaultExchangeUserConnection == null)
                    TradingCore.ExchangeStorage.UpdateDefaultConnection(this, _defaultExchangeUserConnection);
                return _defaultExchangeUserConnection;
            }
            set => _defaultExchangeUserConnection = value;
        }
        /// <summary>
        /// Gets a value indicating whether this is a Braroro exchange type.
        /// </summary>
        public virtual bool IsBraroro => _isBraroro;

        /// <summary>
        /// Gets the global DOM configuration for Bybit.
        /// </summary>
        public BaseDOMExchangeConfig GlobalDOMConfig { get; private set; }
        /// <summary>
        /// Gets the notification configuration for Bybit.
        /// </summary>
        public NotificationExchangeConfig GlobalNotificationConfig => _notificationConfig;
        /// <summary>
        /// Gets the trading configuration for Bybit.
        /// </summary>
        public TradingExchangeConfig GlobalTradingConfig { get; private set; }
        /// <summary>
        /// Gets the global volumes configuration for Bybit.
        /// </summary>
        public GlobalVolumes GlobalVolumes { get; private set; }
        /// <summary>
        /// Gets the global auto take-profit/stop-loss configuration for Bybit.
        /// </summary>
        public GlobalAutoTakeStop GlobalAutoTakeStop { get; private set; }
        /// <summary>
        /// Gets or sets the base knowledge base URL for the exchange.
        /// </summary>
        public string BaseKnowledgeBaseURL
        {
            get => _baseKnowledgeBaseURL;
            set => _baseKnowledgeBaseURL = value;
        }
        /// <summary>
        /// Gets the Bybit registration URL including referral parameters.
        /// </summary>
        public virtual string RegistrationURL => "https://www.bybit.com/invite?ref=REFERRAL_CODE";
        /// <summary>
        /// Gets or sets a value indicating whether the exchange is disabled.
        /// </summary>
        public bool IsDisabled
        {
            get => _isDisabled;
            set => _isDisabled = value;
        }
        /// <summary>
        /// Gets the list of exceptions for related symbol mapping on Bybit.
        /// </summary>
        public List<RelatedSymbolsException> RelatedSymbolsExceptions => _relatedSymbolsExceptions;
        /// <summary>
        /// Gets the group symbol exceptions mapping for Bybit.
        /// </summary>
        public Dictionary<string, string> GroupSymbolsExceptions => _groupSymbostExceptions;
        /// <summary>
        /// Gets the notification shown when hedge mode is detected on Bybit.
        /// </summary>
        public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

        /// <summary>
        /// Gets or sets the proxy configuration. Triggers connection reload when set.
        /// </summary>
        public ExchangeProxy? Proxy
        {
            get => _proxy;
            set
            {
                // An equal proxy, or null over null, returns before the reconnect below.
                if (Equals(_proxy, value))
                    return;

                _proxy = value;

                // During startup loading no connections or feed should be torn down; the
                // disconnects and reconnect are fire-and-forget, so the setter returns before they
                // finish.
                if (!ProgramCore.IsInitiallizing)
                {
                    foreach (var connection in UserConnections)
                    {
                        _ = connection.DisconnectAsync();
                    }

                    // The market data feed is reconnected so it picks up the new proxy; user
                    // connections are only disconnected here, not reconnected.
                    _ = ReconnectMarketDataAsync();
                }
            }
        }
        /// <summary>
        /// Gets or sets the proxy type. Disconnects connections on change.
        /// </summary>
        public ProxyType ProxyType
        {
            get => _proxyType;
            set
            {
                // Unlike the proxy setter, this disconnects even during initialization, and it
                // disconnects before storing the new value.
                if (_proxyType.Equals(value))
                    return;

                foreach (var connection in UserConnections)
                {
                    _ = connection.DisconnectAsync();
                }

                _proxyType = value;
            }
        }
        /// <summary>
        /// Gets or sets the Bybit server type.
        /// </summary>
        public ServerType ServerType
        {
            get => _serverType;
            set => _serverType = value;
        }
        /// <summary>
        /// Gets or sets whether to connect to Bybit spot market. Disconnects connections on change.
        /// </summary>
        public bool IsConnectSpot
        {
            get => _isConnectSpot;
            set
            {
                // Assigning a changed value from LoadFromDB also disconnects every existing
                // connection; at that point connections are loaded afterwards, so the list is
                // normally empty.
                if (_isConnectSpot.Equals(value))
                    return;

                foreach (var connection in UserConnections)
                {
                    _ = connection.DisconnectAsync();
                }

                _isConnectSpot = value;
            }
        }
        /// <summary>
        /// Gets or sets whether to connect to Bybit futures market. Disconnects connections on change.
        /// </summary>
        public bool IsConnectFutures
        {
            get => _isConnectFutures;
            set
            {
                if (_isConnectFutures.Equals(value))
                    return;

                foreach (var connection in UserConnections)
                {
                    _ = connection.DisconnectAsync();
                }

                _isConnectFutures = value;
            }
        }
        /// <summary>
        /// Gets a value indicating whether Bybit can separate spot/futures connections.
        /// </summary>
        public bool CanSeparateSFConnection => _canSeparateSFConnection;
        /// <summary>
        /// Gets a value indicating whether the exchange supports leverages.
        /// </summary>
        public bool IsSupportLeverages => _isSupportLeverages;
        /// <summary>
        /// Gets a value indicating whether the exchange supports dynamic depth update.
        /// </summary>
        public bool IsSupportDepthUpdate => true;
        /// <summary>
        /// Gets a value indicating whether the exchange supports scale synchronization.
        /// </summary>
        public bool IsSupportScaleSync => false;
        /// <summary>
        /// Gets a value indicating whether the exchange supports trading operations.
        /// </summary>
        public bool IsSupportTrading => true;
        /// <summary>
        /// Gets the default depth type for order book display.
        /// </summary>
        public int DefaultDepthType => 1;
        /// <summary>
        /// Gets a value indicating whether the exchange supports multiple connection types.
        /// </summary>
        public bool IsSupportedConnectionTypes => false;
        /// <summary>
        /// Gets the list of supported connection types. Null if <see cref="IsSupportedConnectionTypes"/> is false.
        /// </summary>
        public List<UserConnectionType>? SupportedConnectionTypes => null;
        /// <summary>
        /// Gets a value indicating whether this exchange is available only via referral links.
        /// </summary>
        public bool IsOnlyForReferral => false;
        /// <summary>
        /// Gets the set of supported blockchain networks.
        /// </summary>
        public HashSet<NetworkType> AvailableNetworks => new();

        /// <summary>
        /// Creates an empty Bybit user connection with default settings.
        /// </summary>
        /// <returns>A new empty exchange user connection.</returns>
        public virtual IExchangeUserConnection CreateUserConnection()
        {
            return BybitUserConnection.CreateEmpty();
        }
        /// <summary>
        /// Adds a new Bybit user connection with the specified settings and HTTP handler.
        /// </summary>
        /// <param name="settings">The user connection credentials and settings.</param>
        /// <param name="handler">Optional custom HTTP message handler.</param>
        /// <returns>The newly created exchange user connection.</returns>
        public virtual IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings,
                                                                 HttpMessageHandler? handler = null)
        {
            var connection = new BybitUserConnection(settings, handler);

            // Added to this exchange's storage first, which raises the collection event that
            // subscribes to the connection's status.
            UserConnections.Add(connection);
            TradingCore.ExchangeUserConnectionStorage.Add(connection);

            return connection;
        }

        /// <summary>
        /// Disposes the exchange asynchronously, disposing the lifecycle, symbol storage, market data provider, and user connections.
        /// </summary>
        /// <returns>A <see cref="ValueTask"/> representing the async disposal.</returns>
        public async ValueTask DisposeAsync()
        {
            // Unsubscribed first so disposing the connections below does not feed status changes
            // back into this exchange.
            UserConnections.OnCollectionChanged -= OnCollectionChanged;

            _lifecycle.Dispose();
            _symbolStorage.Dispose();
            // Reading the property here can create a provider just to dispose it.
            await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
            await UserConnections.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the default name for a new user connection.
        /// </summary>
        /// <returns>The default name string.</returns>
        public string GetDefaultName()
        {
            return UserConnections.GetDefaultName(ExchangeTypeUtility.GetDisplayName(Type));
        }
        /// <summary>
        /// Saves user connection settings to the database.
        /// </summary>
        /// <param name="dbContext">The database context for config persistence.</param>
        public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
        {
            SaveUserConnectionsToConfig(dbContext);
        }
        /// <summary>
        /// Saves global settings (volumes, notifications, trading) to the database.
        /// </summary>
        /// <param name="dbContext">The database context for config persistence.</param>
        public void SaveGlobalSettings(AppConfigDBContext dbContext)
        {
            GlobalVolumes.SaveToDB(dbContext);
            _notificationConfig.SaveToDB(dbContext);
            GlobalTradingConfig.SaveToDB(dbContext);
        }
        /// <summary>
        /// Loads global settings (volumes, notifications, trading) from the database.
        /// </summary>
        /// <param name="dbContext">The database context for config persistence.</param>
        public void LoadGlobalSettings(AppConfigDBContext dbContext)
        {
            GlobalVolumes.LoadFromDB(dbContext);
            _notificationConfig.LoadFromDB(dbContext);
            // When the older stored format is found and loaded into the trading config, the
            // current trading config load is skipped.
            if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
            {
                GlobalTradingConfig.LoadFromDB(dbContext);
            }
        }
        /// <summary>
        /// Saves all exchange configuration to the database including connections and providers.
        /// </summary>
        /// <param name="dbContext">The database context for config persistence.</param>
        public void SaveToDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);

            // Stored as the text of bool.ToString, "True" or "False", which is what LoadFromDB
            // parses back.
            dbContext.AddRange(new DBSettingItem(GetPropertyID(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
                               new DBSettingItem(GetPropertyID(nameof(IsConnectFutures)), IsConnectFutures.ToString()));

            GlobalDOMConfig.SaveToDB(dbContext);
            MarketDataProvider.SaveToDB(dbContext);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
        }

        /// <summary>
        /// Loads all exchange configuration from the database including connections and providers.
        /// </summary>
        /// <param name="dbContext">The database context for config persistence.</param>
        public void LoadFromDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);

            // Shared across both parses; TryParse writes false on failure, so a stale value from
            // the spot parse cannot leak into the futures result.
            bool data = default;
            var item = dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectSpot)));
            // A missing row or unparsable text makes the left side true, so the flag defaults to
            // true; only a stored "False" yields false. Example: no row gives true | false = true;
            // "False" gives false | false = false.
            IsConnectSpot = (item == null || !bool.TryParse(item.Data, out data)) | data;

            item = dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectFutures)));
            // Same default-to-true rule as the spot flag; an absent or unparsable futures row
            // enables futures.
            IsConnectFutures = (item == null || !bool.TryParse(item.Data, out data)) | data;

            // Provider settings load before the DOM and notification configs and before user
            // connections are added.
            MarketDataProvider.LoadFromDB(dbContext);
            GlobalDOMConfig.LoadFromDB(dbContext);

            // Runs after the spot and futures flags are set, so their setters find no freshly
            // loaded connections to disconnect.
            LoadUserConnectionsFromConfig(dbContext);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
        }
        /// <summary>
        /// Connects to the Bybit market data stream using the specified credential
        /// when the provider is enabled and currently disconnected.
        /// </summary>
        /// <param name="credential">The exchange credentials for authentication.</param>
        /// <param name="cancellationTokenSource">Optional cancellation token source.</param>
        /// <returns>False only if a connection attempt was made and failed; otherwise, true.</returns>
        public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource? cancellationTokenSource = null)
        {
            var result = true;

            if (!MarketDataProvider.IsEnabled)
                return result;

            // Waits while the provider reports an operation in progress, so the status checked
            // next is settled.
            await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);

            // Only a disconnected provider is connected; any other status leaves the result true
            // without an attempt.
            switch (MarketDataProvider.ShortStatus)
            {
                case ExchangeStatus.Disconnected:
                    // The credential is stored on the provider before connecting; a null
                    // credential is passed through unchanged.
                    MarketDataProvider.Credential = credential;
                    result &= await ((IMarketDataProvider)MarketDataProvider).ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                    break;
            }

            return result;
        }
        /// <summary>
        /// Disconnects the market data stream.
        /// </summary>
        public async Task DisconnectMarketDataAsync()
        {
            await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Reconnects the market data stream, first disconnecting it and resetting rate limits.
        /// </summary>
        public async Task ReconnectMarketDataAsync()
        {
            // Disconnect comes before the limiter and ban resets so no request from the old
            // session runs against the reset state.
            await DisconnectMarketDataAsync().ConfigureAwait(false);
            BybitRateLimiterCoordinator.Shared.ResetMarketDataLimiters();
            // Cleared so a previous location restriction does not keep the provider disabled after
            // reconnecting.
            MarketDataProvider.IsDisabledByRestrictedLocation = false;

            // Uses the backing field, so the ban reset applies only to a provider of this concrete
            // type; the preceding calls have already created one if it was missing.
            if (_marketDataProvider is BybitMarketDataProvider provider)
                provider.ResetRateLimitBanState();

            // Reconnects without a credential.
            await ConnectMarketDataAsync(null).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates an API key by checking its character length.
        /// </summary>
        /// <param name="apiKey">The API key string to validate.</param>
        /// <returns>True if the key length matches the expected 18-character format.</returns>
        public bool IsValidAPIKeyByLength(string apiKey)
        {
            // Only the length is checked; any 18-character string passes.
            return apiKey.Length == 18;
        }
        /// <summary>
        /// Gets the default timeframe multipliers for chart display.
        /// </summary>
        /// <returns>The default <see cref="TimeframeMultipliers"/>.</returns>
        public TimeframeMultipliers GetChartTimeframeMultipliers()
        {
            return TradingViewSymbol.GetDefaultMultipliers();
        }
        /// <summary>
        /// Gets the supported timeframes for the given symbol type.
        /// </summary>
        /// <param name="type">The symbol type.</param>
        /// <returns>Array of supported <see cref="KlineIntervalType"/> values.</returns>
        public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
        {
            return TradingViewSymbol.GetDefaultTimeframes();
        }
        /// <summary>
        /// Gets the wallet authentication service for a given network type. Not supported on Bybit.
        /// </summary>
        /// <param name="network">The blockchain network.</param>
        /// <returns>null (not supported).</returns>
        public IWalletAuthService? GetWalletAuthService(NetworkType network)
        {
            return null;
        }

        /// <summary>
        /// Gets the DEX quote asset string for a symbol. Bybit uses standard pairing.
        /// </summary>
        /// <param name="symbol">The trading symbol.</param>
        /// <returns>The symbol's quote asset unchanged.</returns>
        public string GetDexQuotesAsset(Symbol symbol)
        {
            return symbol.QuoteAsset;
        }
        /// <summary>
        /// Validates whether a depth type is supported.
        /// </summary>
        /// <param name="depthType">The depth type to validate.</param>
        /// <returns>Always true.</returns>
        public bool DepthValidation(int depthType)
        {
            return true;
        }

        /// <summary>
        /// Initializes the Bybit exchange icon from the SVG asset file.
        /// </summary>
        [MemberNotNull(nameof(Icon))]
        protected virtual void ImagesInitialization()
        {
            Icon = new SvgImage()
            {
                Source = SvgSource.Load(BybitIconUri)
            };
        }
        /// <summary>
        /// Saves user connection settings to the database context.
        /// </summary>
        /// <param name="context">The database context to save to.</param>
        protected virtual void SaveUserConnectionsToConfig(ExchangeDBContext context)
        {
            foreach (var connection in UserConnections)
            {
                // A connection whose settings are not this type yields null, which is then passed
                // to Add.
                var settings = connection.Settings as BybitUserConnectionSettings;
                context.BybitUserConnections.Add(settings);
            }
        }
        /// <summary>
        /// Loads user connections from the database context and adds matching Bybit connections.
        /// </summary>
        /// <param name="context">The database context to load from.</param>
        protected virtual void LoadUserConnectionsFromConfig(ExchangeDBContext context)
        {
            foreach (var item in context.BybitUserConnections)
            {
                // Only rows whose Type equals this instance's Type are added, so subclasses with a
                // different Type share the table without loading each other's rows.
                if (item.Type == Type)
                {
                    // AddUserConnection also registers each loaded connection with the global
                    // connection storage.
                    AddUserConnection(item);
                }
            }
        }
        /// <summary>
        /// Generates a prefixed DB setting ID from property names.
        /// </summary>
        /// <param name="properties">Property names to combine into the ID.</param>
        /// <returns>The generated setting ID string.</returns>
        protected virtual string GetPropertyID(params object[] properties)
        {
            // Only the first argument is used; the ID is the generic type name without arity, for
            // example "BybitExchange.IsConnectSpot", and the call throws if no argument is given.
            return $"{nameof(BybitExchange<T>)}.{properties[0]}";
        }
        /// <summary>
        /// Handles collection changes in user connections by updating status and default connection.
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="a">The collection change event args.</param>
        private void OnCollectionChanged(object sender, UserConnectionsUpdatedEventArgs a)
        {
            switch (a.ChangingType)
            {
                case CollectionChangesType.Added:
                    // Each added connection is subscribed once here; the matching unsubscribe on
                    // removal keeps removed connections from updating this exchange's status.
                    a.Sender.OnStatusChanged += OnExchangeStatusChanged;
                    break;
                case CollectionChangesType.Removed:
                    a.Sender.OnStatusChanged -= OnExchangeStatusChanged;
                    // Compares through the property getter, which may trigger a default-connection
                    // update before the comparison.
                    if (a.Sender == DefaultExchangeUserConnection)
                    {
                        // Clearing the default here makes the next read of the property request a
                        // new one from the exchange storage.
                        DefaultExchangeUserConnection = null;
                    }
                    break;
            }
            // Recomputed on every add or remove so the aggregate status and its event reflect the
            // current set of connections.
            Status = UserConnections.GetStatus();
        }
        /// <summary>
        /// Updates the aggregate exchange status when a user connection's status changes.
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="a">The status changed event args.</param>
        private void OnExchangeStatusChanged(object? sender, StatusChangedEventArgs a)
        {
            Status = UserConnections.GetStatus();
        }
    }
}
