/*
 * Implements the exchange-level object for one exchange: it owns the user connection storage,
 * symbol storage, the lazily created market data provider and authorizer, and the global DOM,
 * notification, trading, volume and auto take/stop settings. Connection status flows upward: the
 * constructor subscribes to the connection collection, each added connection's status events are
 * hooked, and every change recomputes Status, which raises OnStatusChanged. Changing the proxy or
 * the spot/futures flags disconnects every user connection, and a proxy change also reconnects
 * market data. LoadFromDB reads the flags, market data and DOM settings and then recreates
 * connections from stored settings, and SaveToDB writes the flags back.
 */
using Braroro.Enums;
namespace TradeApp.TradingSystem.Exchanges.Mexc
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Net.Http;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using Avalonia.Svg.Skia;
    using TradeApp.Core;
    using global::Braroro.Utils;
    using TradeApp.Core.Configuration.Contexts;
    using TradeApp.Models.Configuration;
    using TradeApp.Models.Configuration.App;
    using TradeApp.Models.Notification;
    using TradeApp.Models.TradingSystem;
    using TradeApp.Models.TradingSystem.Enums;
    using TradeApp.Models.TradingSystem.Exchanges;
    using TradeApp.Models.TradingSystem.Exchanges.Mexc;
    using TradeApp.TradingSystem.Exchanges.Mexc.MarketData;
    using TradeApp.TradingSystem.Exchanges.Mexc.Trading;
    using TradeApp.TradingSystem.Interfaces;
    using TradeApp.TradingSystem.Interfaces.Data;
    using TradeApp.Windows.Chart.Settings;

    internal sealed class MexcExchange<T> : IExchange, IAsyncDisposable
        where T : class, IUserConnectionSettings
    {
        /// <summary>
        /// Assigned once in the static constructor; because this is a generic class, each closed
        /// type over T gets its own copy, set before any instance constructor calls CreateIcon.
        /// </summary>
        internal static readonly string MexcIconUri;

        private MexcMarketDataProvider? marketDataProvider;
        /// <summary>
        /// Starts as Disconnected until a connection added or changed makes the handlers recompute
        /// it from the connection storage.
        /// </summary>
        private ExchangeStatus status = ExchangeStatus.Disconnected;
        private ExchangeProxy? proxy;
        private ProxyType proxyType;
        private IExchangeAuthorizer? authorizer;
        private IExchangeUserConnection? defaultConnection;
        private bool isConnectSpot;
        private bool isConnectFutures;
        /// <summary>
        /// Backing delegate for the OnStatusChanged event, updated through the compare-and-swap
        /// loops in its add and remove accessors.
        /// </summary>
        private EventHandler<EventArgs>? onStatusChanged;
        private readonly BaseExchangeLifecycle lifecycle;
        private readonly IExchangeUserConnectionStorage connectionStorage;
        private readonly ExchangeSymbolStorage symbolStorage;
        private readonly IExchangeExceptionConverter errorsConverter;
        private SvgImage? icon;
        private readonly Dictionary<string, string> groupSymbolsExceptions;
        private readonly bool isBraroro;
        private BaseDOMExchangeConfig globalDOMConfig;
        private readonly NotificationExchangeConfig globalNotificationConfig;
        private TradingExchangeConfig globalTradingConfig;
        private GlobalVolumes globalVolumes;
        private GlobalAutoTakeStop globalAutoTakeStop;
        private bool isDisabled;
        private string baseKnowledgeBaseURL = string.Empty;
        private readonly List<RelatedSymbolsException> relatedSymbolsExceptions = [];
        private ServerType serverType;
        private readonly bool canSeparateSFConnection;
        private readonly bool isSupportedLeverages;

        public MexcExchange()
        {
            // The lifecycle receives this instance before the rest of the fields are set, so it
            // should not read other members during its own construction.
            lifecycle = new MexcLifecycle(this);
            symbolStorage = new(Type);
            connectionStorage = new ExchangeConnectionStorage();
            // Subscribing right after the storage exists means every connection added later,
            // including those from CreateFromDB, gets its status hooked and recomputes Status.
            UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
            errorsConverter = new MexcExceptionConverter();
            GlobalDOMConfig = new DOMExchangeConfig(Type);
            globalNotificationConfig = new(Type);
            globalVolumes = new(Type);
            globalAutoTakeStop = new(Type);
            globalTradingConfig = new(Type);

            CreateIcon();

            // The ordinal comparer makes lookups exact and case-sensitive, so each symbol needs
            // its own key in both the concatenated form and the slash-separated form, as in
            // "SILVERUSDT" and "SILVER/USDT", both mapping to "XAG".
            groupSymbolsExceptions = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                 { "0GUSDT", "0G" },
                 { "0G/USDT", "0G" },
                 { "FUN/USDT", "SPORTFUN" },
                 { "PUMPFUNUSDT", "PUMP" },
                 { "LONGXIAUSDT", "龙虾" },
                 { "BIANRENSHENGUSDT", "币安人生" },
                 { "BIANRENSHENG/USDT", "币安人生" },
                 { "币安人生USDT", "币安人生" },
                 { "币安人生/USDT", "币安人生" },
                 { "SILVERUSDT", "XAG" },
                 { "SILVER/USDT", "XAG" },
                 { "COPPERUSDT", "XCU" },
                 { "COPPER/USDT", "XCU" },
                 { "USOILUSDT", "CL" },
                 { "USOIL/USDT", "CL" },
                 { "UKOILUSDT", "BZ" },
                 { "UKOIL/USDT", "BZ" },
                 { "NGASUSDT", "NG" },
                 { "NGAS/USDT", "NG" },
                 { "BNCSTOCKUSDT", "BNC" }
            };
        }

        public event EventHandler<EventArgs> OnStatusChanged
        {
            // Lock-free subscribe: combine the new handler with a snapshot and publish it only if
            // the field still holds that snapshot; if another thread changed it meanwhile,
            // CompareExchange returns the newer value and the loop retries with it.
            add
            {
                var handler = onStatusChanged;
                EventHandler<EventArgs> wasHandler;

                do
                {
                    wasHandler = handler;
                    var newHandler = (EventHandler<EventArgs>)Delegate.Combine(wasHandler, value);
                    handler = Interlocked.CompareExchange(ref onStatusChanged, newHandler, wasHandler);
                }
                while (handler != wasHandler);
            }

            // Same compare-and-swap retry as add, but with Delegate.Remove; removing a handler
            // that was never added leaves the delegate unchanged.
            remove
            {
                var handler = onStatusChanged;
                EventHandler<EventArgs> wasHandler;

                do
                {
                    wasHandler = handler;
                    var newHandler = (EventHandler<EventArgs>)Delegate.Remove(wasHandler, value);
                    handler = Interlocked.CompareExchange(ref onStatusChanged, newHandler, wasHandler);
                }
                while (handler != wasHandler);
            }
        }

        public ExchangeType Type => ExchangeType.Mexc;

        public ExchangeType RootType => ExchangeType.Mexc;

        public string Title => Type.GetDescription();

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public IExchangeAuthorizer Authorizer =>
            authorizer ?? (authorizer = new MexcAuthorizer(ExchangeType.Mexc));

        public BaseExchangeLifecycle Lifecycle => lifecycle;

        public IExchangeUserConnectionStorage UserConnections => connectionStorage;

        /// <summary>
        /// Created on first access with the last two constructor arguments null; DisposeAsync and
        /// the save/load methods go through this property, so they also create the provider if it
        /// does not exist yet.
        /// </summary>
        public IMarketDataRootProvider MarketDataProvider =>
            marketDataProvider ?? (marketDataProvider = new MexcMarketDataProvider(MarketDataProviderType.Mexc, this, null, null));

        public ExchangeSymbolStorage SymbolStorage => symbolStorage;

        public IExchangeExceptionConverter ErrorsConverter => errorsConverter;

        public ExchangeStatus Status
        {
            get => status;

            // Raises OnStatusChanged on every assignment, even when the new value equals the old
            // one.
            set
            {
                status = value;
                onStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SvgImage? Icon
        {
            get => icon;
            set => icon = value;
        }

        /// <summary>
        /// A new instance on each call; its only setting is the decimal point ".", and the rest
        /// keeps the culture-independent defaults of NumberFormatInfo.
        /// </summary>
        public NumberFormatInfo NumberFormatInfo => new()
        {
            NumberDecimalSeparator = "."
        };

        public string Referer => "BRARORO";

        public Dictionary<string, string> GroupSymbolsExceptions => groupSymbolsExceptions;

        [IgnoreDataMember]
        public IExchangeUserConnection? DefaultExchangeUserConnection
        {
            // When no default is set, the shared exchange storage is asked to update it, and
            // whatever the field holds afterwards is returned, which may still be null.
            get
            {
                if (defaultConnection == null)
                {
                    TradingCore.ExchangeStorage.UpdateDefaultConnection(this, defaultConnection);
                }

                return defaultConnection;
            }

            set => defaultConnection = value;
        }

        public bool IsBraroro => isBraroro;

        public BaseDOMExchangeConfig GlobalDOMConfig
        {
            get => globalDOMConfig;
            private set => globalDOMConfig = value;
        }

        public NotificationExchangeConfig GlobalNotificationConfig => globalNotificationConfig;

        public TradingExchangeConfig GlobalTradingConfig
        {
            get => globalTradingConfig;
            private set => globalTradingConfig = value;
        }

        public GlobalVolumes GlobalVolumes
        {
            get => globalVolumes;
            private set => globalVolumes = value;
        }

        public GlobalAutoTakeStop GlobalAutoTakeStop
        {
            get => globalAutoTakeStop;
            private set => globalAutoTakeStop = value;
        }

        public bool IsDisabled
        {
            get => isDisabled;
            set => isDisabled = value;
        }

        public string BaseKnowledgeBaseURL
        {
            get => baseKnowledgeBaseURL;
            set => baseKnowledgeBaseURL = value;
        }

        public string RegistrationURL => "https://promote.mexc.com/a/REFERRAL_CODE";

        public List<RelatedSymbolsException> RelatedSymbolsExceptions => relatedSymbolsExceptions;

        public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

        public ExchangeProxy? Proxy
        {
            get => proxy;

            set
            {
                // An equal proxy is ignored, including null assigned while proxy is already null.
                if (Equals(proxy, value))
                {
                    return;
                }

                proxy = value;

                // During program initialization only the value is stored; afterwards each user
                // connection is disconnected without waiting, and market data is reconnected so it
                // picks up the new proxy.
                if (!ProgramCore.IsInitiallizing)
                {
                    foreach (var connection in UserConnections)
                    {
                        _ = connection.DisconnectAsync().ConfigureAwait(false);
                    }

                    _ = ReconnectMarketDataAsync().ConfigureAwait(false);
                }
            }
        }

        public ProxyType ProxyType
        {
            get => proxyType;
            // Unlike Proxy, this setter does not check the initialization flag and leaves market
            // data alone; disconnects are started without waiting before the new value is stored.
            set
            {
                if (proxyType.Equals(value))
                {
                    return;
                }

                foreach (var connection in UserConnections)
                {
                    _ = connection.DisconnectAsync().ConfigureAwait(false);
                }

                proxyType = value;
            }
        }

        public ServerType ServerType
        {
            get => serverType;
            set => serverType = value;
        }

        public bool IsConnectSpot
        {
            get => isConnectSpot;
            // Disconnects are started, not awaited, before the new flag is stored, so the setter
            // returns while connections may still be closing.
            set
            {
                if (isConnectSpot.Equals(value))
                {
                    return;
                }

                foreach (var connection in UserConnections)
                {
                    _ = connection.DisconnectAsync().ConfigureAwait(false);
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

                foreach (var connection in UserConnections)
                {
                    _ = connection.DisconnectAsync().ConfigureAwait(false);
                }

                isConnectFutures = value;
            }
        }

        public bool CanSeparateSFConnection => canSeparateSFConnection;

        public bool IsSupportLeverages => isSupportedLeverages;

        public bool IsSupportDepthUpdate => false;

        public bool IsSupportScaleSync => false;

        public bool IsSupportTrading => true;

        public int DefaultDepthType => 0;

        public bool IsSupportedConnectionTypes => false;

        public List<UserConnectionType>? SupportedConnectionTypes => null;

        public bool IsOnlyForReferral => false;

        public HashSet<NetworkType> AvailableNetworks => [];

        public IExchangeUserConnection CreateUserConnection()
        {
            // Returns a connection with empty settings that is not added to this exchange's
            // storage or to the shared storage.
            return MexcUserConnection.CreateEmpty();
        }

        /// <summary>
        /// Adding to this exchange's storage raises OnCollectionChanged, which hooks the
        /// connection's status events and recomputes Status; the connection is also registered in
        /// the shared storage, whose result is discarded.
        /// </summary>
        public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
        {
            var connection = new MexcUserConnection(settings, handler);
            UserConnections.Add(connection);
            _ = TradingCore.ExchangeUserConnectionStorage.Add(connection);
            return connection;
        }

        public async ValueTask DisposeAsync()
        {
            // Detached first so that tearing down the connections no longer recomputes this
            // exchange's status; the connection storage itself is disposed last, after the market
            // data provider.
            UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
            Lifecycle.Dispose();
            SymbolStorage.Dispose();
            await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
            await UserConnections.DisposeAsync().ConfigureAwait(false);
        }

        public string GetDefaultName()
        {
            // The exchange's display title is the base that the connection storage uses to build a
            // default connection name.
            return UserConnections.GetDefaultName(Type.GetDescription());
        }

        public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
        {
            foreach (var connection in UserConnections)
            {
                // Each connection's settings are added to the exchange context's connection set,
                // one entry per connection in storage order.
                dbContext.MexcUserConnections.Add(connection.Settings as MexcUserConnectionSettings);
            }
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

            // When the older-format auto take/stop loader reports false, the trading config is
            // loaded from its own stored entries instead.
            if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
            {
                GlobalTradingConfig.LoadFromDB(dbContext);
            }
        }

        public void SaveToDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);

            // The keys are built from the generic type's name and the property name, for example
            // "MexcExchange.IsConnectSpot", and the values are bool.ToString() output, "True" or
            // "False", which LoadFromDB parses back.
            dbContext.AddRange(new DBSettingItem($"{nameof(MexcExchange<>)}.{nameof(IsConnectSpot)}", IsConnectSpot.ToString()),
                               new DBSettingItem($"{nameof(MexcExchange<>)}.{nameof(IsConnectFutures)}", IsConnectFutures.ToString()));

            GlobalDOMConfig.SaveToDB(dbContext);
            MarketDataProvider.SaveToDB(dbContext);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
        }

        public void LoadFromDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);

            var isSpot = dbContext.Find<DBSettingItem>($"{nameof(MexcExchange<>)}.{nameof(IsConnectSpot)}");
            // A missing row or unparsable data counts as true, so only a stored "False" disables
            // the flag: "False" parses to false, while "abc" fails to parse and gives true. The
            // assignment goes through the property setter, so a changed value disconnects any
            // connections already in storage.
            IsConnectSpot = isSpot == null || (!bool.TryParse(isSpot.Data, out var boolValue) || boolValue);

            var isFutures = dbContext.Find<DBSettingItem>($"{nameof(MexcExchange<>)}.{nameof(IsConnectFutures)}");
            IsConnectFutures = isFutures == null || (!bool.TryParse(isFutures.Data, out boolValue) || boolValue);

            MarketDataProvider.LoadFromDB(dbContext);
            GlobalDOMConfig.LoadFromDB(dbContext);

            // Runs after the flags and market data settings are in place, so connections recreated
            // here are added under the loaded configuration.
            CreateFromDB(dbContext);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
        }

        public async Task<bool> ConnectMarketDataAsync(ExchangeCredential? credential, CancellationTokenSource? cancellationTokenSource = null)
        {
            var result = true;

            // A disabled provider counts as success and is not touched.
            if (!MarketDataProvider.IsEnabled)
                return result;

            // Waits while the provider reports an operation in progress before its status is read
            // below.
            await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);

            // Only a Disconnected provider gets the credential and a connect attempt; Connected,
            // InProgress and any other status return true without doing anything.
            switch (MarketDataProvider.ShortStatus)
            {
                case ExchangeStatus.Disconnected:
                    MarketDataProvider.Credential = credential;
                    result = result && await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                    break;
                case ExchangeStatus.Connected:
                case ExchangeStatus.InProgress:
                default:
                    break;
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
            // Clearing the restricted-location flag before connecting lets the provider try again,
            // and the connect uses a null credential.
            MarketDataProvider.IsDisabledByRestrictedLocation = false;
            await ConnectMarketDataAsync(null).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts only keys exactly 18 characters long; a null key throws when Length is read.
        /// </summary>
        public bool IsValidAPIKeyByLength(string apiKey) => apiKey.Length == 18;

        /// <summary>
        /// These multiplier strings are meant to correspond to GetSupportedTimeframe; for example,
        /// Intraday "240" matches FourHours.
        /// </summary>
        public TimeframeMultipliers GetChartTimeframeMultipliers() =>
            new()
            {
                Seconds = [.. new[] { "1", "5", "10", "15", "30" }],
                Intraday = [.. new[] { "1", "5", "15", "30", "60", "240" }],
                Daily = [.. new[] { "1", "7" }],
                Weekly = [.. new[] { "1" }],
                Monthly = [.. new[] { "1" }]
            };

        /// <summary>
        /// The symbol type is ignored, so every symbol type gets the same fourteen intervals, from
        /// one second up to one month, in a new array on each call.
        /// </summary>
        public KlineIntervalType[] GetSupportedTimeframe(SymbolType type) => new[]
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
                KlineIntervalType.OneDay,
                KlineIntervalType.OneWeek,
                KlineIntervalType.OneMonth
            };

        public IWalletAuthService? GetWalletAuthService(NetworkType network) => null;

        /// <summary>
        /// The quote asset is returned directly as the DEX quote asset.
        /// </summary>
        public string? GetDexQuotesAsset(Symbol symbol) => symbol.QuoteAsset;

        /// <summary>
        /// Every depth type is accepted.
        /// </summary>
        public bool DepthValidation(int depthType) => true;

        /// <summary>
        /// The attribute tells the compiler Icon is non-null once this method returns, which the
        /// constructor relies on.
        /// </summary>
        [MemberNotNull(nameof(Icon))]
        private void CreateIcon()
        {
            // Loads the SVG from the avares URI built in the static constructor; there is no
            // fallback if the asset fails to load.
            Icon = new()
            {
                Source = Avalonia.Svg.Skia.SvgSource.Load(MexcIconUri, null)
            };
        }

        private void UserConnections_OnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs a)
        {
            // Added hooks the connection's status events; Removed unhooks them and clears the
            // default if it was that connection; any other change type only recomputes the status
            // below.
            switch (a.ChangingType)
            {
                case CollectionChangesType.Added:

                    a.Sender.OnStatusChanged += Connection_OnStatusChanged;
                    break;
                case CollectionChangesType.Removed:

                    a.Sender.OnStatusChanged -= Connection_OnStatusChanged;

                    // Reading DefaultExchangeUserConnection here goes through its getter, which
                    // asks the shared storage to update the default when the field is null.
                    if (a.Sender == DefaultExchangeUserConnection)
                        DefaultExchangeUserConnection = null;
                    break;
            }

            // Status is recomputed after every collection change, so adding or removing a
            // connection also raises OnStatusChanged.
            Status = UserConnections.GetStatus();
        }

        private void Connection_OnStatusChanged(object? sender, StatusChangedEventArgs a)
        {
            // The sender's own status is not used; the aggregate status of all connections is
            // recomputed instead.
            Status = UserConnections.GetStatus();
        }

        private void CreateFromDB(ExchangeDBContext dbContext)
        {
            foreach (var dbSettings in dbContext.MexcUserConnections)
            {
                // Only stored settings whose Type matches this exchange are turned into
                // connections, each through AddUserConnection so it is also hooked and registered
                // in the shared storage.
                if (dbSettings.Type == Type)
                {
                    _ = AddUserConnection(dbSettings);
                }
            }
        }

        static MexcExchange()
        {
            // The URI points at an SVG asset embedded in the application, with the assembly part
            // taken from the program's default app name.
            MexcIconUri = $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/mexc.svg";
        }
    }
}
