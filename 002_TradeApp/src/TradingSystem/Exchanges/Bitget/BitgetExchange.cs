/*
 * Implements the Bitget exchange. It owns a user-connection storage, a market data provider
 * created on first use, symbol storage, lifecycle, error converter and global configs. Its Status
 * is recomputed from the user connections whenever one is added, removed or changes status, and
 * each assignment raises OnStatusChanged. LoadFromDB restores the spot and futures flags, the
 * market data provider and the DOM config, then rebuilds the connections through
 * AddUserConnection. Changing the proxy, proxy type or spot/futures flags starts a disconnect of
 * the stored connections. DisposeAsync unsubscribes first and then disposes each component.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Avalonia.Svg.Skia;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.TradingSystem.Exchanges.Bitget.MarketData;
using TradeApp.TradingSystem.Exchanges.Bitget.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Windows.Chart.Settings;

namespace TradeApp.TradingSystem.Exchanges.Bitget
{
    /// <summary>
    /// T must be a class implementing IUserConnectionSettings; in the code here it appears only
    /// inside nameof, which ignores type arguments.
    /// </summary>
    internal class BitgetExchange<T> : IExchange, IAsyncDisposable, IBusSender
        where T : class, IUserConnectionSettings
    {
        /// <summary>
        /// Assigned once in the static constructor from the application name and read by
        /// ImagesInitialization when the icon is loaded.
        /// </summary>
        internal static readonly string BitgetIconUri;
        #region Events
        public event EventHandler<EventArgs>? OnStatusChanged;
        #endregion

        #region Connection state
        private IExchangeAuthorizer? authorizer;
        private BitgetMarketDataProvider? marketDataProvider;
        private ExchangeStatus status;
        private IExchangeUserConnection? defaultExchangeUserConnection;
        #endregion

        #region Properties
        public virtual ExchangeType Type { get; } = ExchangeType.Bitget;
        public ExchangeType RootType => ExchangeType.Bitget;
        public string Title => Type.GetDisplayName();
        public virtual IExchangeAuthorizer Authorizer => throw new NotSupportedException("Bitget exchange doesn't support IExchangeAuthorizer");
        public BaseExchangeLifecycle Lifecycle => exchangeLifecyle;
        public IExchangeUserConnectionStorage UserConnections => userConnections;
        /// <summary>
        /// Created on first access, so any member that touches MarketDataProvider creates it if it
        /// is still null, including SaveToDB and DisposeAsync.
        /// </summary>
        public virtual IMarketDataRootProvider MarketDataProvider => marketDataProvider ??= new BitgetMarketDataProvider(MarketDataProviderType.Bitget, this);
        public ExchangeSymbolStorage SymbolStorage => symbolStorage;
        public IExchangeExceptionConverter ErrorsConverter => errorsConverter;
        public ExchangeStatus Status
        {
            get => status;
            // Raises OnStatusChanged on every assignment, even when the value does not change, so
            // subscribers see each recomputation from the connection handlers.
            set
            {
                status = value;
                OnStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public SvgImage? Icon { get => icon; set => icon = value; }
        /// <summary>
        /// Builds a new instance on each access with "." as the decimal separator whatever the
        /// current culture, so 1.5 formats as "1.5".
        /// </summary>
        public System.Globalization.NumberFormatInfo NumberFormatInfo => new() { NumberDecimalSeparator = "." };
        public string Referer => "YOUR_REFERRAL_CODE";
        #endregion

        #region Default connection
        /// <summary>
        /// IgnoreDataMember keeps this property out of data-contract serialization.
        /// </summary>
        [IgnoreDataMember]
        public IExchangeUserConnection? DefaultExchangeUserConnection
        {
            get
            {
                // When the field is null, ExchangeStorage is asked to update the default
                // connection, and the field is then returned as it stands after that call, which
                // can still be null.
                if (defaultExchangeUserConnection == null)
                    TradingCore.ExchangeStorage.UpdateDefaultConnection(this, defaultExchangeUserConnection);
                return defaultExchangeUserConnection;
            }
            set => defaultExchangeUserConnection = value;
        }
        #endregion

        #region Edition
        /// <summary>
        /// Returns the isBraroro field, which is false; derived types may override it.
        /// </summary>
        public virtual bool IsBraroro => isBraroro;
        #endregion

        #region Global settings
        public BaseDOMExchangeConfig GlobalDOMConfig { get; private set; }
        public NotificationExchangeConfig GlobalNotificationConfig { get; private set; }
        public TradingExchangeConfig GlobalTradingConfig { get; private set; }
        public GlobalVolumes GlobalVolumes { get; private set; }
        public GlobalAutoTakeStop GlobalAutoTakeStop { get; private set; }
        public string BaseKnowledgeBaseURL { get; set; } = string.Empty;
        public virtual string RegistrationURL => "https://partner.bitget.com/bg/YOUR_REFERRAL_CODE";
        #endregion

        #region Symbols
        public bool IsDisabled { get; set; }
        public List<RelatedSymbolsException> RelatedSymbolsExceptions { get; }
        public Dictionary<string, string> GroupSymbolsExceptions { get; }
        public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;
        #endregion
        public ExchangeProxy? Proxy
        {
            get => proxy;
            set
            {
                // Assigning an equal proxy is a no-op, including null over null.
                if (Equals(proxy, value)) return;
                proxy = value;
                // While the program is initializing, only the field is stored and no disconnect or
                // reconnect happens.
                if (ProgramCore.IsInitiallizing) return;
                // Each disconnect is started without being awaited, and the market data reconnect
                // is started as a discarded task, so the setter returns before any of them
                // finishes.
                foreach (var connection in UserConnections)
                    connection.DisconnectAsync().ConfigureAwait(false);
                _ = ReconnectMarketDataAsync();
            }
        }
        public bool IsConnectSpot
        {
            get => isConnectSpot;
            set
            {
                // An unchanged value returns early so connections are not dropped; otherwise
                // disconnects are started before the new flag is stored.
                if (isConnectSpot.Equals(value)) return;
                foreach (var connection in UserConnections)
                    connection.DisconnectAsync().ConfigureAwait(false);
                isConnectSpot = value;
            }
        }
        public bool IsConnectFutures
        {
            get => isConnectFutures;
            set
            {
                // Follows the same rule as IsConnectSpot: an unchanged value returns early, and
                // otherwise disconnects start before the field changes.
                if (isConnectFutures.Equals(value)) return;
                foreach (var connection in UserConnections)
                    connection.DisconnectAsync().ConfigureAwait(false);
                isConnectFutures = value;
            }
        }
        public ServerType ServerType { get; set; }
        public ProxyType ProxyType
        {
            get => proxyType;
            set
            {
                // A proxy type change starts a disconnect of every stored connection, but unlike
                // Proxy it does not reconnect market data.
                if (proxyType.Equals(value)) return;
                foreach (var connection in UserConnections)
                    connection.DisconnectAsync().ConfigureAwait(false);
                proxyType = value;
            }
        }
        #region Capabilities
        /// <summary>
        /// Fixed capability answers: the exchange reports trading and leverage support, but no
        /// depth updates, scale sync or selectable connection types.
        /// </summary>
        public bool CanSeparateSFConnection => canSeparateSFConnection;
        public bool IsSupportLeverages => isSupportLeverages;
        public bool IsSupportDepthUpdate => false;
        public bool IsSupportScaleSync => false;
        public bool IsSupportTrading => true;
        public int DefaultDepthType => 0;
        public bool IsSupportedConnectionTypes => false;
        public List<UserConnectionType>? SupportedConnectionTypes => null;
        public bool IsOnlyForReferral => false;
        /// <summary>
        /// Returns a new empty set on each access.
        /// </summary>
        public HashSet<NetworkType> AvailableNetworks => [];
        #endregion

        #region Private fields
        private ExchangeProxy? proxy;
        private ProxyType proxyType;
        private bool isConnectSpot;
        private bool isConnectFutures;
        private readonly BaseExchangeLifecycle exchangeLifecyle;
        private readonly IExchangeUserConnectionStorage userConnections;
        private readonly ExchangeSymbolStorage symbolStorage;
        private readonly IExchangeExceptionConverter errorsConverter;
        private SvgImage? icon;
        private readonly bool isBraroro = default;
        private readonly bool canSeparateSFConnection = true;
        private readonly bool isSupportLeverages = true;
        #endregion

        #region Constructors
        public BitgetExchange()
        {
            // The field is set directly, so OnStatusChanged does not fire during construction.
            status = ExchangeStatus.Disconnected;
            BaseKnowledgeBaseURL = string.Empty;
            exchangeLifecyle = new BitgetLifecycle(this);
            symbolStorage = new(Type);
            userConnections = new ExchangeConnectionStorage();
            // Subscribing before any connection is added means connections restored by LoadFromDB
            // get their status handler attached.
            userConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
            errorsConverter = new BitgetExceptionConverter();

            GlobalDOMConfig = new DOMExchangeConfig(Type);
            GlobalNotificationConfig = new NotificationExchangeConfig(Type);
            GlobalVolumes = new GlobalVolumes(Type);
            GlobalAutoTakeStop = new GlobalAutoTakeStop(Type);
            GlobalTradingConfig = new TradingExchangeConfig(Type);
            // Loads the icon from BitgetIconUri; MemberNotNull tells the compiler that Icon is
            // non-null afterwards.
            ImagesInitialization();

            // Each entry pairs a symbol with itself.
            RelatedSymbolsExceptions = new() { new RelatedSymbolsException("CUSDT", "CUSDT"), new RelatedSymbolsException("C98USDT", "C98USDT"), };
            // The ordinal comparer makes lookups case-sensitive, so "copperusdt" is not found;
            // both the joined and slash-separated forms are listed for the same target.
            GroupSymbolsExceptions = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "0GUSDT", "0G" },
                { "0G/USDT", "0G" },
                { "FUN/USDT", "SPORTFUN" },
                { "NATGASUSDT", "NG" },
                { "NATGAS/USDT", "NG" },
                { "COPPERUSDT", "XCU" },
                { "COPPER/USDT", "XCU" }
            };
        }

        /// <summary>статический конструктор</summary>
        static BitgetExchange()
        {
            BitgetIconUri = $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/bitget.svg";
        }
        #endregion
        #region Methods
        public virtual IExchangeUserConnection CreateUserConnection()
        {
            // The returned connection is not added to any storage, unlike AddUserConnection.
            return BitgetUserConnection.CreateEmpty();
        }
        public virtual IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
        {
            var connection = new BitgetUserConnection(settings, handler);
            // Adding to the local storage raises OnCollectionChanged, which attaches the status
            // handler and recomputes Status before the global registration below.
            UserConnections.Add(connection);
            TradingCore.ExchangeUserConnectionStorage.Add(connection);
            return connection;
        }
        public async ValueTask DisposeAsync()
        {
            // Unsubscribing first keeps the later disposal steps from reaching the collection
            // handler.
            UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
            Lifecycle.Dispose();
            SymbolStorage.Dispose();
            // Touching MarketDataProvider here creates the provider if it was never used, only to
            // dispose it.
            await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
            await UserConnections.DisposeAsync().ConfigureAwait(false);
        }

        public virtual string GetDefaultName()
        {
            // The display name, such as "Bitget", is passed to the storage as the base for the
            // generated name.
            return UserConnections.GetDefaultName(Type.GetDisplayName());
        }
        public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
        {
            SaveUserConnectionsToConfig(dbContext);
        }
        public void SaveGlobalSettings(AppConfigDBContext dbContext)
        {
            // The DOM config is saved in SaveToDB instead, and GlobalAutoTakeStop is not written
            // here.
            GlobalVolumes.SaveToDB(dbContext);
            GlobalNotificationConfig.SaveToDB(dbContext);
            GlobalTradingConfig.SaveToDB(dbContext);
        }
        public void LoadGlobalSettings(AppConfigDBContext dbContext)
        {
            GlobalVolumes.LoadFromDB(dbContext);
            GlobalNotificationConfig.LoadFromDB(dbContext);
            // GlobalTradingConfig.LoadFromDB runs only when OldLoadFromDB, which receives the
            // trading config, returns false.
            if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
                GlobalTradingConfig.LoadFromDB(dbContext);
        }
        public void SaveToDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);
            // Keys come from GetPropertyID, for example "BitgetExchange.IsConnectSpot", and the
            // values are bool.ToString() output, "True" or "False".
            dbContext.AddRange(
                new DBSettingItem(GetPropertyID(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
                new DBSettingItem(GetPropertyID(nameof(IsConnectFutures)), IsConnectFutures.ToString())
                );
            GlobalDOMConfig.SaveToDB(dbContext);
            MarketDataProvider.SaveToDB(dbContext);
            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
        }
        public void LoadFromDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);
            // A missing or unparsable item yields true: null data fails TryParse, so the negation
            // is true. Only stored "False" gives false. The setters run, so a changed flag starts
            // disconnects of connections already present.
            IsConnectSpot = !bool.TryParse(dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectSpot)))?.Data, out var res) || res;
            IsConnectFutures = !bool.TryParse(dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectFutures)))?.Data, out var res1) || res1;
            MarketDataProvider.LoadFromDB(dbContext);
            GlobalDOMConfig.LoadFromDB(dbContext);
            // Connections are restored last, after the flags and provider settings are in place.
            LoadUserConnectionsFromDB(dbContext);
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
        }
        public async Task<bool> ConnectMarketDataAsync(ExchangeCredential? credential, CancellationTokenSource? cancellationTokenSource = null)
        {
            var res = true;
            if (MarketDataProvider.IsEnabled)
            {
                // Awaited before ShortStatus is read, so the status switch sees the provider after
                // this delay.
                await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);
                // Only a Disconnected provider receives the credential and a connect attempt; the
                // other states leave the result at true.
                switch (MarketDataProvider.ShortStatus)
                {
                    case ExchangeStatus.Disconnected:
                        MarketDataProvider.Credential = credential;
                        res = res && await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                        break;
                    case ExchangeStatus.Connected:
                        break;
                    case ExchangeStatus.InProgress:
                        break;
                    default:
                        break;
                }
            }
            // The result is true when the provider is disabled, already connected or in progress,
            // and otherwise it is the connect result.
            return res;

        }
        public async Task DisconnectMarketDataAsync()
        {
            await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
        }
        public async Task ReconnectMarketDataAsync()
        {
            await DisconnectMarketDataAsync().ConfigureAwait(false);
            // Clearing the restricted-location flag lets the following connect try again; it
            // connects with a null credential.
            MarketDataProvider.IsDisabledByRestrictedLocation = false;
            await ConnectMarketDataAsync(null).ConfigureAwait(false);
        }
        public bool IsValidAPIKeyByLength(string apiKey)
        {
            // Requires exactly 35 characters; surrounding whitespace counts toward the length.
            return apiKey.Length == 35;
        }
        public TimeframeMultipliers GetChartTimeframeMultipliers()
        {
            // Multipliers are strings per scale; the seconds list matches the second-based entries
            // of GetSupportedTimeframe.
            return new()
            {
                Seconds = ["1", "5", "10", "15", "30"],
                Intraday = ["1", "5", "15", "30", "60", "240"],
                Daily = ["1", "7"],
                Weekly = ["1"],
                Monthly = ["1"]
            };
        }

        public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
        {
            // The same list is returned for every SymbolType.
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
                KlineIntervalType.OneMonth
            ];
        }
        public IWalletAuthService? GetWalletAuthService(NetworkType network) => null;
        /// <summary>
        /// Returns the symbol's own quote asset unchanged.
        /// </summary>
        public string GetDexQuotesAsset(Symbol symbol) => symbol.QuoteAsset;
        public bool DepthValidation(int depthType) => true;
        #endregion
        [MemberNotNull(nameof(Icon))]
        protected virtual void ImagesInitialization()
        {
            Icon = new SvgImage
            {
                Source = SvgSource.Load(BitgetIconUri)
            };
        }
        protected virtual void SaveUserConnectionsToConfig(ExchangeDBContext context)
        {
            // Each stored connection's settings are added to the BitgetUserConnections set of the
            // context passed in.
            foreach (var connection in UserConnections)
            {
                var settings = connection.Settings as BitgetUserConnectionSettings;
                context.BitgetUserConnections.Add(settings!);
            }
        }

        protected virtual void LoadUserConnectionsFromDB(ExchangeDBContext context)
        {
            foreach (var connection in context.BitgetUserConnections)
            {
                // Rows whose Type differs from this exchange's Type are skipped, so a derived
                // exchange with another Type only restores its own rows.
                if (connection.Type != Type) continue;
                // Going through AddUserConnection registers each restored connection in both
                // storages and attaches its status handler.
                _ = AddUserConnection(connection);
            }
        }
        protected virtual string GetPropertyID(params object[] properties)
        {
            // Only the first argument is used, and nameof drops type arguments, so the prefix is
            // always "BitgetExchange", giving "BitgetExchange.IsConnectFutures".
            return $"{nameof(BitgetExchange<T>)}.{properties[0]}";
        }
        private void UserConnections_OnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs e)
        {
            switch (e.ChangingType)
            {
                case CollectionChangesType.Added:
                    // Subscribing on Added lets every later status change of that connection
                    // update the exchange Status.
                    e.Sender.OnStatusChanged += UserConnection_OnStatusChanged;
                    break;
                case CollectionChangesType.Removed:
                    e.Sender.OnStatusChanged -= UserConnection_OnStatusChanged;
                    // Reading DefaultExchangeUserConnection can call UpdateDefaultConnection when
                    // its field is null before the comparison is made.
                    if (e.Sender == DefaultExchangeUserConnection)
                    {
                        DefaultExchangeUserConnection = null;
                    }
                    break;
                default:
                    break;
            }
            // Runs for every change type, including ones the switch ignores, so Status always
            // reflects the current collection.
            Status = UserConnections.GetStatus();
        }
        private void UserConnection_OnStatusChanged(object? sender, StatusChangedEventArgs e)
        {
            // Any single connection's status change triggers a full recomputation across all
            // stored connections.
            Status = UserConnections.GetStatus();
        }
    }
}
