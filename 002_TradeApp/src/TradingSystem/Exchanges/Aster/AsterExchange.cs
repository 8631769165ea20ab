/*
 * Serves as the trading system's entry point for one exchange. It owns the lifecycle object,
 * symbol storage, user-connection storage, error converter and per-exchange global configs, and it
 * creates the authorizer and market-data provider on first access. Status is recomputed from the
 * user-connection storage when a connection is added, removed or changes its own status, and every
 * assignment is raised through OnStatusChanged. Changing the proxy, the proxy type or the
 * spot/futures flags disconnects the user connections, and a proxy change also restarts market
 * data. LoadFromDB restores the flags, provider and DOM settings before it rebuilds user
 * connections from stored settings rows, and DisposeAsync unsubscribes before it disposes the
 * owned parts.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;
using Avalonia.Svg.Skia;
using Newtonsoft.Json;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.TradingSystem.Exchanges.Aster.MarketData;
using TradeApp.TradingSystem.Exchanges.Aster.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;

using TradeApp.TradingSystem.Extensions;

namespace TradeApp.TradingSystem.Exchanges.Aster
{
	/// <summary>
	/// T appears only in the nameof expression inside _name, and nameof drops type arguments, so
	/// the storage keys carry no trace of T.
	/// </summary>
	internal sealed class AsterExchange<T> : IExchange where T : class, IUserConnectionSettings
	{
		#region Constructors

		/// <summary>
		/// Type returns a constant, so it can be passed to the storages and configs before any
		/// field is set. The OnCollectionChanged subscription is what keeps Status in step with the
		/// connections, and DisposeAsync removes it.
		/// </summary>
		public AsterExchange()
		{
			Status = ExchangeStatus.Disconnected;
			BaseKnowledgeBaseURL = string.Empty;

			// The lifecycle receives this while the constructor is still running, so at that
			// moment the configs, icon and exception tables are not yet assigned.
			lifecycle = new AsterLifecycle(this);
			symbolStorage = new ExchangeSymbolStorage(Type);
			userConnections = new ExchangeConnectionStorage();

			UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;

			errorsConverter = new AsterExceptionConverter();
			GlobalDOMConfig = new DOMExchangeConfig(Type);
			GlobalVolumes = new GlobalVolumes(Type);
			GlobalNotificationConfig = new(Type);
			GlobalAutoTakeStop = new GlobalAutoTakeStop(Type);
			GlobalTradingConfig = new TradingExchangeConfig(Type);

			__InitializeIcons();

			relatedSymbolsExceptions = new List<RelatedSymbolsException>();
			// Maps symbol names, in both the joined and the slash-separated spelling, to a group
			// name. The ordinal comparer matches exact characters, so a key that differs only in
			// case or culture is not found.
			groupSymbolsExceptions = new Dictionary<string, string>(StringComparer.Ordinal)
			{
				{ "0GUSDT", "0G" },
				{ "FUNUSDT", "SPORTFUN" },
				{ "FUN/USDT", "SPORTFUN" },
				{ "LONGXIA/USDT", "龙虾" },
				{ "币安人生USDT", "币安人生" },
				{ "币安人生/USDT", "币安人生" },
				{ "NATGASUSDT", "NG" },
				{ "NATGAS/USDT", "NG" },
			};
			supportedConnectionTypes = new List<UserConnectionType>()
			{
				UserConnectionType.ApiKey,
				UserConnectionType.Wallet
			};
		}

		#endregion
		#region Публичные статические константы

		/// <summary>
		/// 15000 ms is 15 seconds.
		/// </summary>
		internal const int ServerSyncTimeOffestMs = 15000;

		#endregion
		#region Публичные статические поля

		/// <summary>
		/// The avares scheme resolves the asset inside the application assembly named by
		/// Program.DefaultAppName, and __InitializeIcons loads it.
		/// </summary>
		internal static readonly string AsterIconUri = $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/aster.svg";

		#endregion
		#region Частные поля

		private IExchangeAuthorizer? authorizer;
		private AsterMarketDataProvider? marketDataProvider;
		private ExchangeStatus status;

		private IExchangeUserConnection? defaultTradingConnection;
		private ExchangeProxy? proxy;

		private ProxyType proxyVersion;
		private bool isConnectSpot;
		private bool isConnectFutures;

		/// <summary>
		/// This is the backing delegate for OnStatusChanged, and the Status setter invokes it
		/// directly.
		/// </summary>
		private EventHandler<EventArgs>? statusChanged;

		private string name;
		private string referer;

		#endregion
		#region Приватные поля

		private readonly BaseExchangeLifecycle lifecycle;
		private readonly IExchangeUserConnectionStorage userConnections;
		private readonly ExchangeSymbolStorage symbolStorage;
		private readonly IExchangeExceptionConverter errorsConverter;
		private SvgImage icon = null!;
		private BaseDOMExchangeConfig globalDomConfig = null!;
		private NotificationExchangeConfig globalNotificationConfig = null!;
		private TradingExchangeConfig globalTradingConfig = null!;
		private GlobalVolumes globalVolumes = null!;
		private GlobalAutoTakeStop globalAutoTakeStop = null!;
		private bool isDisabled;
		private readonly List<RelatedSymbolsException> relatedSymbolsExceptions;
		private readonly Dictionary<string, string> groupSymbolsExceptions;
		private ServerType serverType;
		private readonly List<UserConnectionType> supportedConnectionTypes;

		#endregion
		#region Публичные свойства

		#region Основных параметров

		/// <summary>
		/// The add and remove accessors use a compare-and-swap loop. Each pass reads the current
		/// delegate and builds the combined or reduced one. CompareExchange stores the result only
		/// if no other thread has changed the field in the meantime, and otherwise the loop retries
		/// with the newer value, so concurrent subscribers do not overwrite each other.
		/// </summary>
		public event EventHandler<EventArgs>? OnStatusChanged
		{
			add
			{
				EventHandler<EventArgs>? value2;

				EventHandler<EventArgs>? statusChangedEvent = statusChanged;

				do
				{
					value2 = statusChangedEvent;
					EventHandler<EventArgs>? value3 = (EventHandler<EventArgs>?)Delegate.Combine(value2, value);
					statusChangedEvent = Interlocked.CompareExchange(ref statusChanged, value3, value2);
				} while (statusChangedEvent != value2);
			}
			remove
			{
				EventHandler<EventArgs>? value2;
				EventHandler<EventArgs>? statusChangedEvent = statusChanged;

				do
				{
					value2 = statusChangedEvent;
					EventHandler<EventArgs>? value3 = (EventHandler<EventArgs>?)Delegate.Remove(value2, value);
					statusChangedEvent = Interlocked.CompareExchange(ref statusChanged, value3, value2);
				} while (statusChangedEvent != value2);
			}
		}

		public string Title => Type.GetDescription();
		public string BaseKnowledgeBaseURL
		{
			get => name;
			set => name = value;
		}

		public string RegistrationURL => "https://www.asterdex.com/ru/referral/REFERRAL_CODE";

		public ExchangeType Type => ExchangeType.Aster;
		public ExchangeType RootType => ExchangeType.Aster;
		public bool IsBraroro => false;
		public string Referer
		{
			get => referer;
			set => referer = value;
		}

		/// <summary>
		/// The event fires on every assignment, even when the value is unchanged, and its handlers
		/// run synchronously on the thread that sets Status.
		/// </summary>
		public ExchangeStatus Status
		{
			get => status;
			set
			{
				status = value;
				statusChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The authorizer is created on the first read and the same instance is returned
		/// afterwards.
		/// </summary>
		public IExchangeAuthorizer Authorizer => authorizer ??= new AsterAuthorizer(ExchangeType.Aster);

		public BaseExchangeLifecycle Lifecycle => lifecycle;
		public IExchangeUserConnectionStorage UserConnections => userConnections;
		/// <summary>
		/// The provider is built on the first read, so SaveToDB, LoadFromDB or DisposeAsync create
		/// it if nothing has read it earlier.
		/// </summary>
		public IMarketDataRootProvider MarketDataProvider
		{
			get
			{
				return marketDataProvider ??= new AsterMarketDataProvider(MarketDataProviderType.Aster, this, null, null);
			}
		}
		public ExchangeSymbolStorage SymbolStorage => symbolStorage;
		public IExchangeExceptionConverter ErrorsConverter => errorsConverter;

		public SvgImage Icon
		{
			get => icon;
			set => icon = value;
		}

		/// <summary>
		/// Each read returns a new instance, so callers can modify it without affecting one
		/// another. Only the decimal separator is set, and the rest keeps the culture-independent
		/// defaults of a new NumberFormatInfo.
		/// </summary>
		public NumberFormatInfo NumberFormatInfo => new NumberFormatInfo
		{
			NumberDecimalSeparator = "."
		};

		/// <summary>
		/// When no default is held, the getter passes this exchange to the exchange storage's
		/// UpdateDefaultConnection and then returns the field, which can still be null.
		/// </summary>
		[IgnoreDataMember]
		public IExchangeUserConnection? DefaultExchangeUserConnection
		{
			get
			{
				if (defaultTradingConnection == null)
				{
					TradingCore.ExchangeStorage.UpdateDefaultConnection(this, defaultTradingConnection);
				}

				return defaultTradingConnection;
			}
			set => defaultTradingConnection = value;
		}

		#endregion
		#region Настраиваемых параметров

		public BaseDOMExchangeConfig GlobalDOMConfig
		{
			get => globalDomConfig;
			private set => globalDomConfig = value;
		}
		public NotificationExchangeConfig GlobalNotificationConfig
		{
			get => globalNotificationConfig;
			private set => globalNotificationConfig = value;
		}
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

		#endregion
		#region Системных параметров

		public bool IsDisabled
		{
			get => isDisabled;
			set => isDisabled = value;
		}

		public List<RelatedSymbolsException> RelatedSymbolsExceptions => relatedSymbolsExceptions;
		public Dictionary<string, string> GroupSymbolsExceptions => groupSymbolsExceptions;
		public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

		public ExchangeProxy? Proxy
		{
			get => proxy;
			set
			{
				// An equal value is ignored, including a null assigned while the proxy is already
				// null.
				if (Equals(proxy, value))
				{
					return;
				}

				proxy = value;

				// While the program is initializing, the proxy is only stored. After that, the
				// disconnects and the market-data reconnect are started without being awaited, so
				// the setter returns before they finish.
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

		public ServerType ServerType
		{
			get => serverType;
			set => serverType = value;
		}

		public ProxyType ProxyType
		{
			get => proxyVersion;
			set
			{
				if (proxyVersion.Equals(value))
				{
					return;
				}

				// The connections are dropped before the new proxy type is stored.
				foreach (IExchangeUserConnection connection in UserConnections)
				{
					connection.DisconnectAsync().ConfigureAwait(false);
				}

				proxyVersion = value;
			}
		}

		/// <summary>
		/// LoadFromDB assigns this property, so the disconnect loop can run during loading. By then
		/// __InitializeUserConnections has not yet added the stored connections.
		/// </summary>
		public bool IsConnectSpot
		{
			get => isConnectSpot;
			set
			{
				if (isConnectSpot.Equals(value))
				{
					return;
				}
				foreach (IExchangeUserConnection connection in UserConnections)
				{
					connection.DisconnectAsync().ConfigureAwait(false);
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
				foreach (IExchangeUserConnection connection in UserConnections)
				{
					connection.DisconnectAsync().ConfigureAwait(false);
				}

				isConnectFutures = value;
			}
		}

		public bool CanSeparateSFConnection => true;

		public bool IsSupportLeverages => true;
		public bool IsSupportDepthUpdate => false;
		public bool IsSupportScaleSync => false;
		public bool IsSupportTrading => true;
		public bool IsSupportedConnectionTypes => true;
		public List<UserConnectionType> SupportedConnectionTypes => supportedConnectionTypes;

		public bool IsOnlyForReferral => true;

		public int DefaultDepthType => 0;

		public HashSet<NetworkType> AvailableNetworks =>
			new HashSet<NetworkType>()
			{
				NetworkType.BNB,
				NetworkType.ETH,
				NetworkType.ARB
			};

		#endregion
		#endregion
		#region Публичные методы

		/// <summary>
		/// Adding the connection to this exchange's storage raises OnCollectionChanged, which
		/// subscribes to its status and recomputes Status. The connection is also registered in the
		/// global connection storage.
		/// </summary>
		public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
		{
			AsterUserConnection userConnection = new AsterUserConnection(settings, handler);
			UserConnections.Add(userConnection);
			TradingCore.ExchangeUserConnectionStorage.Add(userConnection);

			return userConnection;
		}

		/// <summary>
		/// A disabled provider yields true without any attempt to connect. Otherwise the method
		/// first waits through the provider's in-progress delay. It sets the credential and
		/// connects only when ShortStatus is Disconnected, and any other status returns true
		/// unchanged.
		/// </summary>
		public async Task<bool> ConnectMarketDataAsync(ExchangeCredential? credential, CancellationTokenSource? cancellationTokenSource = null)
		{
			bool result = true;
			if (MarketDataProvider.IsEnabled)
			{
				await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);
				switch (MarketDataProvider.ShortStatus)
				{
					case ExchangeStatus.Disconnected:
						MarketDataProvider.Credential = credential;
						result = result && await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
						break;

					default:
						break;
				}
			}

			return result;
		}

		public IExchangeUserConnection CreateUserConnection()
		{
			return AsterUserConnection.CreateEmpty();
		}

		public async Task DisconnectMarketDataAsync()
		{
			await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// The handler is removed first, so disposing the connections cannot trigger Status
		/// recomputation on a half-disposed exchange.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
			Lifecycle.Dispose();
			SymbolStorage.Dispose();
			await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
			await UserConnections.DisposeAsync().ConfigureAwait(false);
		}

		public TimeframeMultipliers GetChartTimeframeMultipliers()
		{
			return TradingViewSymbol.GetDefaultMultipliers();
		}

		public string GetDefaultName()
		{
			return UserConnections.GetDefaultName(Type.GetDisplayName());
		}

		public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
		{
			return TradingViewSymbol.GetDefaultTimeframes();
		}

		public bool IsValidAPIKeyByLength(string apiKey)
		{
			return false;
		}

		/// <summary>
		/// Both flags are stored under keys built by _name as bool.ToString text, for example
		/// "AsterExchange.IsConnectSpot" with the value "True", and LoadFromDB reads them back
		/// under the same keys.
		/// </summary>
		public void SaveToDB(ExchangeDBContext dbContext)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);

			dbContext.AddRange(
				new DBSettingItem(_name(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
				new DBSettingItem(_name(nameof(IsConnectFutures)), IsConnectFutures.ToString())
			);

			GlobalDOMConfig.SaveToDB(dbContext);
			MarketDataProvider.SaveToDB(dbContext);

			ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
		}

		public void LoadFromDB(ExchangeDBContext dbContext)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);

			DBSettingItem? item = dbContext.Find<DBSettingItem>(_name(nameof(IsConnectSpot)));
			// Only a stored value that parses as false turns the flag off. A missing row gives
			// true, text that fails to parse gives true, and "False" gives false. Futures follows
			// the same rule.
			IsConnectSpot = item == null || !bool.TryParse(item.Data, out bool result) || result;

			item = dbContext.Find<DBSettingItem>(_name(nameof(IsConnectFutures)));
			IsConnectFutures = item == null || !bool.TryParse(item.Data, out result) || result;

			MarketDataProvider.LoadFromDB(dbContext);
			GlobalDOMConfig.LoadFromDB(dbContext);

			// The connections are rebuilt last, after the flags, provider and DOM settings are in
			// place.
			__InitializeUserConnections(dbContext);

			ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
		}

		/// <summary>
		/// The restricted-location flag is cleared between disconnect and connect, so a provider
		/// disabled for its location gets another attempt. The attempt uses no credential.
		/// </summary>
		public async Task ReconnectMarketDataAsync()
		{
			await DisconnectMarketDataAsync().ConfigureAwait(false);
			MarketDataProvider.IsDisabledByRestrictedLocation = false;
			await ConnectMarketDataAsync(null, null).ConfigureAwait(false);
		}

		public void SaveGlobalSettings(AppConfigDBContext dbContext)
		{
			GlobalVolumes.SaveToDB(dbContext);
			GlobalNotificationConfig.SaveToDB(dbContext);
			GlobalTradingConfig.SaveToDB(dbContext);
		}

		/// <summary>
		/// The old-format loader receives the trading config and can fill it. Only when it returns
		/// false is the trading config loaded from its own rows.
		/// </summary>
		public void LoadGlobalSettings(AppConfigDBContext dbContext)
		{
			GlobalVolumes.LoadFromDB(dbContext);
			GlobalNotificationConfig.LoadFromDB(dbContext);
			if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
			{
				GlobalTradingConfig.LoadFromDB(dbContext);
			}
		}
		/// <summary>
		/// Each connection's settings are added to the AstertUserConnections set, which
		/// __InitializeUserConnections reads back on load.
		/// </summary>
		public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
		{
			foreach (IExchangeUserConnection connection in UserConnections)
			{
				AsterUserConnectionSettings? settings = connection.Settings as AsterUserConnectionSettings;
				dbContext.AstertUserConnections.Add(settings!);
			}
		}

		public IWalletAuthService GetWalletAuthService(NetworkType network)
		{
			return new AsterWalletAuthService(network);
		}

		public string GetDexQuotesAsset(Symbol symbol)
		{
			return symbol.QuoteAsset;
		}

		public bool DepthValidation(int depthType)
		{
			return true;
		}

		#endregion
		#region Частные методы

		/// <summary>
		/// Rows whose Type belongs to another exchange are skipped. Each kept row goes through
		/// AddUserConnection, so it is registered in both storages and subscribed to like a newly
		/// added connection.
		/// </summary>
		private void __InitializeUserConnections(ExchangeDBContext dbContext)
		{
			foreach (AsterUserConnectionSettings settings in dbContext.AstertUserConnections)
			{
				if (settings.Type != Type)
				{
					continue;
				}

				AddUserConnection(settings);
			}
		}

		/// <summary>
		/// MemberNotNull lets nullable analysis treat Icon as assigned once this method returns,
		/// and the constructor relies on that.
		/// </summary>
		[MemberNotNull(nameof(Icon))]
		private void __InitializeIcons()
		{
			Icon = new()
			{
				Source = SvgSource.Load(AsterIconUri, null),
			};
		}

		/// <summary>
		/// Removing a connection also clears the default when the default was that connection.
		/// Status is recomputed for every change type, including those with no case here.
		/// </summary>
		private void UserConnections_OnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs args)
		{
			switch (args.ChangingType)
			{
				case CollectionChangesType.Added:
					args.Sender.OnStatusChanged += Connection_OnStatusChanged;
					break;

				case CollectionChangesType.Removed:
					args.Sender.OnStatusChanged -= Connection_OnStatusChanged;
					if (args.Sender == DefaultExchangeUserConnection)
					{
						DefaultExchangeUserConnection = null;
					}
					break;
			}

			Status = UserConnections.GetStatus();
		}

		private void Connection_OnStatusChanged(object? sender, StatusChangedEventArgs args)
		{
			Status = UserConnections.GetStatus();
		}

		#endregion
		#region Приватные методы получения информации
		#region _name

		/// <summary>
		/// Only the first argument is used. For nameof(IsConnectFutures) the result is
		/// "AsterExchange.IsConnectFutures".
		/// </summary>
		private string _name(params object[] properties)
		{
			return $"{nameof(AsterExchange<T>)}.{properties[0]}";
		}

		#endregion
		#endregion
	}
}
