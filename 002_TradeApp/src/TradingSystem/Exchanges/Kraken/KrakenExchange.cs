/*
 * Represents the Kraken exchange inside the trading system. It owns the user connection
 * collection, the symbol storage, a lazily created market data provider, and the global DOM,
 * notification, volume, auto take-stop and trading settings. Status is derived from the user
 * connections: each added connection has its status events hooked, and a collection change or a
 * connection status change recomputes Status, which raises OnStatusChanged. A real change to the
 * proxy, proxy type, or spot or futures flag disconnects the user connections; a proxy change
 * outside initialization also reconnects market data. Settings persist through two database
 * contexts, one for per-exchange values and one for global settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Runtime.Serialization;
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
using TradeApp.TradingSystem.Exchanges.Kraken.MarketData;
using TradeApp.TradingSystem.Exchanges.Kraken.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Kraken
{
    internal sealed class KrakenExchange<T> : IExchange, IAsyncDisposable
        where T : class, IUserConnectionSettings
    {
        /// <summary>
        /// Stays null until MarketDataProvider is first read, not set in the constructor.
        /// </summary>
        private KrakenMarketDataProvider? _marketDataProvider;
        private ExchangeStatus _status;
        private ExchangeProxy _proxy;
        private ProxyType _proxyType;
        private IExchangeUserConnection? _defaultExchangeUserConnection;
        private bool _isConnectSpot = false;
        private bool _isConnectFutures = false;
        /// <summary>
        /// Backing delegate for the explicit event accessors, so the Status setter can invoke it
        /// directly.
        /// </summary>
        private EventHandler<EventArgs>? _onStatusChangedEventHandler;
        private GlobalAutoTakeStop _globalAutoTakeStop;

        public event EventHandler<EventArgs>? OnStatusChanged
        {
            add => _onStatusChangedEventHandler += value;
            remove => _onStatusChangedEventHandler -= value;
        }

        public ExchangeType Type => ExchangeType.Kraken;
        public ExchangeType RootType => ExchangeType.Kraken;
        public string Title => Type.GetDescription();

        public GlobalAutoTakeStop GlobalAutoTakeStop
        {
            get => _globalAutoTakeStop;
            private set => _globalAutoTakeStop = value;
        }

        /// <summary>
        /// Reading this property throws NotSupportedException, so code that handles exchanges
        /// generically must not touch it for Kraken.
        /// </summary>
        public IExchangeAuthorizer Authorizer => throw new NotSupportedException(
            "Kraken exchange doesn't support IExchangeAuthorizer");

        public BaseExchangeLifecycle Lifecycle { get; }
        public IExchangeUserConnectionStorage UserConnections { get; }

        /// <summary>
        /// The ??= builds the provider on the first read and passes this exchange to it; later
        /// reads return that same instance.
        /// </summary>
        public IMarketDataRootProvider MarketDataProvider => _marketDataProvider ??=
            new KrakenMarketDataProvider(MarketDataProviderType.Kraken, this);

        public ExchangeSymbolStorage SymbolStorage { get; }
        public IExchangeExceptionConverter ErrorsConverter { get; }

        public ExchangeStatus Status
        {
            get => _status;
            // Raises OnStatusChanged on every assignment, even when the value is unchanged, so
            // subscribers can get repeated notifications for the same status.
            set
            {
                _status = value;
                _onStatusChangedEventHandler?.Invoke(this, EventArgs.Empty);
            }
        }

        public SvgImage Icon { get; set; }

        /// <summary>
        /// A new NumberFormatInfo is built on each read with only the decimal separator set to a
        /// dot, so changes a caller makes to the returned object are not kept.
        /// </summary>
        public NumberFormatInfo NumberFormatInfo => new()
        {
            NumberDecimalSeparator = "."
        };

        public string Referer => null;

        [IgnoreDataMember]
        public IExchangeUserConnection DefaultExchangeUserConnection
        {
            get
            {
                // When the field is null, the shared exchange storage is asked to update the
                // default for this exchange and receives null as the current value. The field is
                // then returned as it stands, which is still null unless that call assigned one
                // through the setter.
                if (_defaultExchangeUserConnection == null)
                    TradingCore.ExchangeStorage.UpdateDefaultConnection(this, _defaultExchangeUserConnection);
                return _defaultExchangeUserConnection;
            }

            set => _defaultExchangeUserConnection = value;
        }

        public bool IsBraroro { get; } = false;

        public BaseDOMExchangeConfig GlobalDOMConfig { get; private set; }
        public NotificationExchangeConfig GlobalNotificationConfig { get; private set; }
        public TradingExchangeConfig GlobalTradingConfig { get; private set; }
        public GlobalVolumes GlobalVolumes { get; private set; }
        public bool IsDisabled { get; set; } = false;
        public string BaseKnowledgeBaseURL { get; set; } = string.Empty;
        public string RegistrationURL { get; } = string.Empty;
        public List<RelatedSymbolsException> RelatedSymbolsExceptions { get; } = new();

        public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

        public ExchangeProxy Proxy
        {
            get => _proxy;
            set
            {
                // An equal proxy, or null over null, returns early, so assigning the same value
                // never drops connections.
                if (Equals(_proxy, value))
                    return;

                _proxy = value;

                // While the program is initializing only the field is stored, so applying a saved
                // proxy does not tear down connections.
                if (!ProgramCore.IsInitiallizing)
                {
                    // The disconnect tasks are started but not awaited, so the setter returns
                    // before the connections have closed, and the market data reconnect runs
                    // alongside them.
                    foreach (var userConnection in UserConnections)
                        userConnection.DisconnectAsync().ConfigureAwait(false);

                    ReconnectMarketDataAsync().ConfigureAwait(false);
                }
            }
        }

        public ProxyType ProxyType
        {
            get => _proxyType;
            set
            {
                // Unlike Proxy, this disconnects user connections even during initialization and
                // does not reconnect market data. The disconnects start before the new value is
                // stored and are not awaited.
                if (_proxyType.Equals(value))
                    return;

                foreach (var userConnection in UserConnections)
                    userConnection.DisconnectAsync().ConfigureAwait(false);

                _proxyType = value;
            }
        }

        public ServerType ServerType { get; set; } = ServerType.Default;

        public bool IsConnectSpot
        {
            get => _isConnectSpot;
            set
            {
                // A real change disconnects every user connection before the flag is stored. This
                // also happens when LoadFromDB assigns a stored value that differs from the
                // current one.
                if (_isConnectSpot.Equals(value))
                    return;

                foreach (var userConnection in UserConnections)
                    userConnection.DisconnectAsync().ConfigureAwait(false);

                _isConnectSpot = value;
            }
        }

        public bool IsConnectFutures
        {
            get => _isConnectFutures;
            set
            {
                // Same disconnect-then-store pattern as IsConnectSpot, for the futures flag.
                if (_isConnectFutures.Equals(value))
                    return;

                foreach (var userConnection in UserConnections)
                    userConnection.DisconnectAsync().ConfigureAwait(false);

                _isConnectFutures = value;
            }
        }

        public bool CanSeparateSFConnection { get; } = false;
        public bool IsSupportLeverages { get; } = false;
        public bool IsSupportDepthUpdate { get; } = false;
        public bool IsSupportScaleSync { get; } = false;
        public bool IsSupportTrading { get; } = false;
        public int DefaultDepthType => 0;

        /// <summary>
        /// Maps exact symbol names to short group names. The ordinal comparer makes lookups
        /// case-sensitive, so XXBT/USD maps to BTC but xxbt/usd finds no entry. Two names can share
        /// a group: BTC/USD and XXBT/USD both give BTC, and ETH/USD and XETH/USD both give ETH.
        /// </summary>
        public Dictionary<string, string> GroupSymbolsExceptions { get; } = new(StringComparer.Ordinal)
        {
            { "XETH/USD", "ETH" },
            { "XXMR/USD", "XMR" },
            { "XXRP/USD", "XRP" },
            { "XLTC/USD", "LTC" },
            { "XXBT/USD", "BTC" },
            { "XXDG/USD", "DOGE" },
            { "BRENTOILUSD", "BRENTOIL" },
            { "CHFUSD", "CHF" },
            { "EURUSD", "EUR" },
            { "GBPUSD", "GBP" },
            { "INTCUSD", "INTC" },
            { "MUUSD", "MU" },
            { "NATGASUSD", "NATGAS" },
            { "NBISUSD", "NBIS" },
            { "SAMSUNGUSD", "SAMSUNG" },
            { "SKHYUSD", "SKHY" },
            { "SNDKUSD", "SNDK" },
            { "SOXLUSD", "SOXL" },
            { "SOXSUSD", "SOXS" },
            { "US100USD", "US100" },
            { "WTIOILUSD", "WTIOIL" },
            { "XAGUSD", "XAG" },
            { "XAUUSD", "XAU" },
            { "XCUUSD", "XCU" },
            { "XZEC/USD", "ZEC" },
            { "BTC/USD", "BTC" },
            { "ETH/USD", "ETH" },
        };

        public bool IsSupportedConnectionTypes { get; } = false;
        public List<UserConnectionType>? SupportedConnectionTypes => null;
        public bool IsOnlyForReferral => false;
        /// <summary>
        /// A new empty set is returned on each read.
        /// </summary>
        public HashSet<NetworkType> AvailableNetworks => new();

        public KrakenExchange()
        {
            // Assigned before any handler can attach, so this first OnStatusChanged has no
            // listeners.
            Status = ExchangeStatus.Disconnected;

            Lifecycle = new KrakenLifecycle(this);
            SymbolStorage = new ExchangeSymbolStorage(Type);
            UserConnections = new ExchangeConnectionStorage();
            // Subscribed before any connection is added, so every connection added later goes
            // through the collection handler that hooks its status events.
            UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;

            ErrorsConverter = new KrakenExceptionConverter();
            GlobalDOMConfig = new DOMExchangeConfig(Type);
            GlobalNotificationConfig = new NotificationExchangeConfig(Type);
            GlobalVolumes = new GlobalVolumes(Type);
            GlobalAutoTakeStop = new GlobalAutoTakeStop(Type);
            GlobalTradingConfig = new TradingExchangeConfig(Type);
            Icon = new SvgImage
            {
                Source = Avalonia.Svg.Skia.SvgSource.Load("avares://TradeApp/Assets/Icons/SVG/Exchanges/kraken.svg", null),
            };
        }

        /// <summary>
        /// The empty connection is returned without being added to UserConnections or the app-wide
        /// storage, unlike AddUserConnection.
        /// </summary>
        public IExchangeUserConnection CreateUserConnection() => KrakenUserConnection.CreateEmpty();

        public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings,
            HttpMessageHandler? handler = null)
        {
            // The local UserConnections collection is the one this class watches through
            // OnCollectionChanged. The connection is then also registered in the app-wide
            // TradingCore storage.
            var userConnection = new KrakenUserConnection(settings, handler);
            UserConnections.Add(userConnection);
            TradingCore.ExchangeUserConnectionStorage.Add(userConnection);

            return userConnection;
        }

        public async ValueTask DisposeAsync()
        {
            // Unsubscribing first keeps collection changes made during disposal from re-running
            // the status handler.
            UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
            Lifecycle.Dispose();
            SymbolStorage.Dispose();

            // Reading MarketDataProvider here creates the provider if it was never requested, so
            // there is always an instance to dispose.
            await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
            await UserConnections.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The exchange description is the base from which the default connection name is built.
        /// </summary>
        public string GetDefaultName() => UserConnections.GetDefaultName(Type.GetDescription());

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
            // OldLoadFromDB also receives the trading config. The trading config's own LoadFromDB
            // runs only when that call returns false, so a true result skips it.
            if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
                GlobalTradingConfig.LoadFromDB(dbContext);
        }

        public void SaveToDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);

            // Both flags are stored as bool.ToString text, True or False, under keys such as
            // KrakenExchange.IsConnectSpot.
            dbContext.AddRange(new DBSettingItem(GeneratePath(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
                new DBSettingItem(GeneratePath(nameof(IsConnectFutures)), IsConnectFutures.ToString()));

            GlobalDOMConfig.SaveToDB(dbContext);

            // Reading MarketDataProvider creates it if needed, so its settings are written even
            // when it was never used.
            MarketDataProvider.SaveToDB(dbContext);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
        }

        public void LoadFromDB(ExchangeDBContext dbContext)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);

            var data = false;
            var isConnectSpot = dbContext.Find<DBSettingItem>(GeneratePath(nameof(IsConnectSpot)));
            // The flag is true when the item is missing or its text does not parse, and otherwise
            // takes the parsed value. For example, no item gives true, False gives false | false =
            // false, True gives true, and abc gives true. The non-short-circuit | evaluates the
            // parse on the left before data is read.
            IsConnectSpot = (isConnectSpot == null || !bool.TryParse(isConnectSpot.Data, out data)) | data;
            var isConnectFutures = dbContext.Find<DBSettingItem>(GeneratePath(nameof(IsConnectFutures)));
            // The data variable is reused from the spot parse. When the futures item is missing,
            // the left side is already true, so the leftover value cannot change the result.
            IsConnectFutures = (isConnectFutures == null || !bool.TryParse(isConnectFutures.Data, out data)) | data;

            // Assigning the flags above may already have disconnected user connections, before the
            // provider and DOM settings are loaded.
            MarketDataProvider.LoadFromDB(dbContext);

            GlobalDOMConfig.LoadFromDB(dbContext);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
        }

        public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential,
            CancellationTokenSource? cancellationTokenSource = null)
        {
            var isConnected = true;

            if (MarketDataProvider.IsEnabled)
            {
                await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);
                // Only a Disconnected provider is given the credential and a connect call.
                // Connected, InProgress and any other status leave isConnected true, as does a
                // disabled provider, so a true result does not mean a connection was made.
                switch (MarketDataProvider.ShortStatus)
                {
                    case ExchangeStatus.Disconnected:
                        MarketDataProvider.Credential = credential;
                        isConnected &= await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                        break;
                    case ExchangeStatus.Connected:
                        break;
                    case ExchangeStatus.InProgress:
                        break;
                }
            }

            return isConnected;
        }

        public async Task DisconnectMarketDataAsync() => await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);

        public async Task ReconnectMarketDataAsync()
        {
            await DisconnectMarketDataAsync().ConfigureAwait(false);

            // Clearing the restricted-location flag gives a provider disabled for location a fresh
            // attempt. The null credential replaces the previous one only if the provider is found
            // Disconnected.
            MarketDataProvider.IsDisabledByRestrictedLocation = false;
            await ConnectMarketDataAsync(null).ConfigureAwait(false);
        }

        /// <summary>
        /// Only the length is checked: a key passes when it has exactly 90 characters, whatever it
        /// contains.
        /// </summary>
        public bool IsValidAPIKeyByLength(string apiKey) => apiKey.Length == 90;
        public TimeframeMultipliers GetChartTimeframeMultipliers() => TradingViewSymbol.GetDefaultMultipliers();
        /// <summary>
        /// The symbol type is ignored. A new array of eleven intervals, from one second to one day,
        /// is built on each call.
        /// </summary>
        public KlineIntervalType[] GetSupportedTimeframe(SymbolType type) => [
            KlineIntervalType.OneSecond, KlineIntervalType.FiveSeconds, KlineIntervalType.FifteenSeconds,
            KlineIntervalType.ThirtySeconds, KlineIntervalType.OneMinute, KlineIntervalType.FiveMinutes,
            KlineIntervalType.FifteenMinutes, KlineIntervalType.ThirtyMinutes, KlineIntervalType.OneHour,
            KlineIntervalType.FourHours, KlineIntervalType.OneDay
        ];

        public IWalletAuthService? GetWalletAuthService(NetworkType network) => null;
        public string GetDexQuotesAsset(Symbol symbol) => symbol.QuoteAsset;
        public bool DepthValidation(int depthType) => true;

        /// <summary>
        /// Only the first argument is used, and at least one is required. nameof drops the type
        /// argument, so the prefix is KrakenExchange for every T.
        /// </summary>
        private string GeneratePath(params object[] properties) => $"{nameof(KrakenExchange<T>)}.{properties[0]}";

        private void UserConnections_OnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs e)
        {
            switch (e.ChangingType)
            {
                case CollectionChangesType.Added:
                    // Each added connection feeds its status changes into the aggregate Status.
                    e.Sender.OnStatusChanged += OnAggregateConnection_OnStatusChanged;
                    break;
                case CollectionChangesType.Removed:
                    e.Sender.OnStatusChanged -= OnAggregateConnection_OnStatusChanged;
                    // This comparison goes through the DefaultExchangeUserConnection getter, which
                    // may ask the shared storage to update the default when the field is null. A
                    // removed default is cleared so that it does not keep pointing at a connection
                    // outside the collection.
                    if (e.Sender == DefaultExchangeUserConnection)
                        DefaultExchangeUserConnection = null;
                    break;
                default:
                    break;
            }

            // Recomputed after every collection change, including change types not handled above,
            // and the Status setter then raises OnStatusChanged.
            Status = UserConnections.GetStatus();
        }

        /// <summary>
        /// A status change in any single connection recomputes the combined status from all
        /// connections.
        /// </summary>
        private void OnAggregateConnection_OnStatusChanged(object? sender, StatusChangedEventArgs e) =>
            Status = UserConnections.GetStatus();
    }
}
