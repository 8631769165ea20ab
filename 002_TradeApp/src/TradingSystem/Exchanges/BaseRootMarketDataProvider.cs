/*
 * Acts as a root market-data provider that owns one child provider per SymbolType, keyed in a
 * dictionary, and forwards most data calls to the child for a symbol's type. ConnectAsync runs
 * inside an unlimited Polly retry pipeline: it connects the spot and futures children in parallel,
 * then links the exchange's symbols, marks itself connected and loads its symbol storage from the
 * database once. DisconnectAsync shuts down every child together before reporting Disconnected.
 * Every change to Status raises OnStatusChanged and sends a bus message. Proxy, user-enabled flag
 * and server type are saved to and loaded from ExchangeDBContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using EnumsNET;

namespace TradeApp.TradingSystem.Exchanges;

internal abstract class BaseRootMarketDataProvider : IMarketDataRootProvider, IMarketDataProvider, IAsyncDisposable, IBusSender
{
	internal const int VisibleWindowDelay = 600;
	internal const int InvisibleWindowMinDelay = 2000;
	internal const int InvisibleWindowMaxDelay = 6000;

	private ExchangeCredential _credential;
	private ConnectionStatus _status = ConnectionStatus.Disconnected;
	private bool _isUserEnabled;

	public event EventHandler OnConnect;
	public event EventHandler OnDisconnect;
	public event EventHandler<ConnectionStatus> OnStatusChanged;
	public event EventHandler<ConnectionStatus> OnSocketStatusChanged;
	public event EventHandler OnProxyChanged;
	public event EventHandler IsUserEnabledChanged;

	private readonly ServerTimeSyncer _timeSyncer = new();

	[System.ComponentModel.DataAnnotations.Schema.NotMapped]
	public ExchangeProxy Proxy
	{
		get => Exchange.Proxy;
		set
		{
			// An equal proxy, null over null included, raises nothing.
			if (Equals(Exchange.Proxy, value))
			{
				return;
			}

			Exchange.Proxy = value;
			OnProxyChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Reads null when no proxy is set. Setting looks the ID up in the configured proxy list and
	/// goes through the Proxy setter, so OnProxyChanged fires only if the proxy differs.
	/// </summary>
	public string ProxyID
	{
		get => Proxy?.ID.ToString();
		set => Proxy = ProgramCore.ConfigManager.Proxies[value];
	}

	public ServerTimeSyncer TimeSyncer => _timeSyncer;
	public ProxyType ProxyType
	{
		get => Exchange.ProxyType;
		set
		{
			// Assigns only on a real change, and unlike Proxy raises no event.
			if (Exchange.ProxyType.Equals(value))
			{
				return;
			}

			Exchange.ProxyType = value;
		}
	}

	public ExchangeCredential Credential
	{
		get => _credential;
		set
		{
			// Pushes the credential to every child provider, then starts a disconnect without
			// awaiting it. During construction the dictionary is still empty and Status starts as
			// Disconnected, so both the loop and the disconnect do nothing there.
			_credential = value;
			foreach (KeyValuePair<SymbolType, IMarketDataProvider> typeDataProvider in SymbolTypeDataProviders)
			{
				typeDataProvider.Value.Credential = value;
			}

			_ = DisconnectAsync();
		}
	}
	public ConnectionStatus Status
	{
		get => _status;
		protected set
		{
			// Unchanged values are dropped, so listeners and the bus see each transition once.
			if (value == _status)
			{
				return;
			}

			_status = value;
			OnStatusChanged?.Invoke(this, _status);

			// Each message gets a fresh GUID from GuidUtility.GenerateNotCryptoQualityGuid.
			ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value,
				GuidUtility.GenerateNotCryptoQualityGuid());
		}
	}

	/// <summary>
	/// Folds the eight connection states into three; a value outside the switch throws
	/// InvalidOperationException.
	/// </summary>
	public ExchangeStatus ShortStatus
	{
		get
		{
			// Disabled is reported as Disconnected.
			return Status switch
			{
				ConnectionStatus.None => ExchangeStatus.Disconnected,
				ConnectionStatus.Disabled => ExchangeStatus.Disconnected,
				ConnectionStatus.Disconnected => ExchangeStatus.Disconnected,
				ConnectionStatus.Disposed => ExchangeStatus.Disconnected,
				ConnectionStatus.Connected => ExchangeStatus.Connected,
				ConnectionStatus.Connecting => ExchangeStatus.InProgress,
				ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
				ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
				_ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
			};
		}
	}

	public IExchange Exchange { get; }

	public bool KlinesHasCloseState => false;

	public bool CacheSavingEnabled => false;

	public virtual bool HasCombinedDepth => false;

	public virtual string DefaultAsset => "USDT";

	private readonly int _maxSymbolSubscribedCount = 1;
	private readonly bool _hasServerTypes = false;
	private readonly List<SymbolType> _supportedSymbolType = new();
	private ServerType _serverType;
	private readonly Dictionary<SymbolType, IMarketDataProvider> _symbolTypeDataProviders = new();

	public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

	public MarketDataProviderType Type { get; private set; }

	public bool IsBanned { get; set; }

	public bool IsDisabledByRestrictedLocation { get; set; }

	/// <summary>
	/// True when the user has enabled this provider or the exchange has any user connections.
	/// </summary>
	public bool IsEnabled => IsUserEnabled || Exchange.UserConnections.HasConnections;

	public bool IsUserEnabled
	{
		get => _isUserEnabled;
		set
		{
			if (_isUserEnabled == value)
			{
				return;
			}

			_isUserEnabled = value;
			IsUserEnabledChanged?.Invoke(this, EventArgs.Empty);
		}
	}
	public int MaxSymbolSubscribedCount => _maxSymbolSubscribedCount;
	public virtual bool HasServerTypes => _hasServerTypes;

	public List<SymbolType> SupportedSymbolType => _supportedSymbolType;

	protected Dictionary<SymbolType, IMarketDataProvider> SymbolTypeDataProviders => _symbolTypeDataProviders;

	public ServerType ServerType
	{
		get => _serverType;
		set => _serverType = value;
	}

	/// <summary>
	/// Falls back to this root instance when no child exists for the type.
	/// </summary>
	public IMarketDataProvider this[SymbolType type] => GetMarketDataProvider(type);

	public abstract void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false);

	public abstract void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false);

	public abstract void SubscribeListing(List<Symbol> symbols);

	public abstract void UnsubscribeListing(Symbol symbols);

	protected BaseRootMarketDataProvider(MarketDataProviderType type, IExchange exchange,
		ExchangeCredential credential, HttpMessageHandler handler = null)
	{
		// Type and Exchange are assigned before InitInternalProviders runs, so an override can use
		// them.
		Type = type;
		Exchange = exchange;
		Credential = credential;

		InitInternalProviders(handler);
	}

	/// <summary>
	/// Stops a symbol's order book only when the subscription includes OrderBook and no socket
	/// owned by that symbol's hash still carries an order-book subscription.
	/// </summary>
	public static void StopOrderbook(IEnumerable<CombinedWebSocketWrapper> sockets, Symbol symbol,
		SubscriptionType type)
	{
		if (!type.HasAnyFlags(SubscriptionType.OrderBook))
		{
			return;
		}

		int hash = symbol.GetHashCode();
		if (sockets.FirstOrDefault(item => item is not null && item.OwnerHash == hash &&
			item.Contains(SubscriptionType.OrderBook)) is null)
		{
			symbol.OrderBook.StopProcess(true);
		}
	}

	public int StartDayTimeframe(Symbol symbol)
	{
		return 0;
	}

	public long StartWeekTimeframe(Symbol symbol)
	{
		return 345600L;
	}

	public int KlinesCountLimit(KlineIntervalType interval)
	{
		return 1;
	}

	public virtual async Task<bool> ConnectAsync(CancellationTokenSource cancellationTokenSource = null)
	{
		// Retries only on exceptions; a false result ends the call at once. Delays start near 2 s
		// and grow exponentially, varied by jitter, up to a 60 s cap, with no limit on attempts.
		var pipeline = new ResiliencePipelineBuilder<bool>()
			.AddRetry(new RetryStrategyOptions<bool>
			{
				ShouldHandle = new PredicateBuilder<bool>().Handle<Exception>(),
				BackoffType = DelayBackoffType.Exponential,
				UseJitter = true,
				Delay = TimeSpan.FromSeconds(2),
				MaxDelay = TimeSpan.FromSeconds(60),
				MaxRetryAttempts = int.MaxValue,
				OnRetry = args =>
				{
					// Logs each scheduled retry with its delay, for example "Reconnecting in 4
					// sec...".
					ProgramCore.LogManager.Logging(AppNotification.MarketDataNotConnected, this.Type,
						$"Reconnecting in {args.RetryDelay.TotalSeconds} sec...");
					return ValueTask.CompletedTask;
				}
			})
			.Build();

		return await pipeline.ExecuteAsync(async t =>
		{
			// Checks the exchange's registered market-data provider, which may not be this
			// instance.
			if (!Exchange.MarketDataProvider.IsEnabled)
			{
				return false;
			}

			if (cancellationTokenSource?.IsCancellationRequested is true || IsDisabledByRestrictedLocation)
			{
				return false;
			}

			ConnectionStatus status = Status;
			if (status is ConnectionStatus.Connected or ConnectionStatus.Disabled or ConnectionStatus.Connecting)
			{
				return false;
			}

			// Connected, Disabled and Connecting return false before this point, so a second call
			// while connected never restarts the feeds, and a second attempt (another caller's, or a
			// retry of an earlier call) never runs beside one in progress: its feeds would answer
			// "already connected", fail it, and its disconnect would drop the first one's feeds.
			Status = ConnectionStatus.Connecting;
			// Starts empty so the failure log has an array even when the failure comes before any
			// child reports.
			SymbolType[] failedTypes = [];
			try
			{
				// A failed proxy check disconnects and throws, so the retry strategy tries again.
				if (Proxy is not null && !await Proxy.CheckProxyHealthAsync(t).ConfigureAwait(false))
				{
					await DisconnectAsync().ConfigureAwait(false);

					throw new DefaultRestException("Proxy health check failed");
				}

				bool result = true;

				// Each task yields its symbol type with the child's result, so a failure can be
				// logged per type.
				List<Task<(SymbolType, bool)>> loadTasks = [];

				ProgramCore.LogManager.Logging(AppNotification.MarketDataConnecting, Type);
				if (TradingCore.ExchangeStorage[Exchange.Type].IsConnectSpot)
				{
					loadTasks.Add(Task.Run(async () =>
					{
						// Each child gets its own linked source, disposed in the finally block
						// once its connect finishes.
						CancellationTokenSource linkedCts = CancellationTokenSource
							.CreateLinkedTokenSource(t);
						try
						{
							bool subResult = await GetMarketDataProvider(SymbolType.Spot).ConnectAsync(linkedCts)
								.ConfigureAwait(false);

							if (subResult)
							{
								TradingCore.SymbolsManager.RaiseSymbolLoaded(Exchange.Type, SymbolType.Spot);
							}

							return (SymbolType.Spot, subResult);
						}
						finally
						{
							linkedCts.Dispose();
						}
					}, t));
				}

				if (TradingCore.ExchangeStorage[Exchange.Type].IsConnectFutures)
				{
					loadTasks.Add(Task.Run(async () =>
					{
						// Futures connect about 2 s after spot starts; cancelling the token ends
						// this wait with an exception, which goes through the catch below.
						await Task.Delay(2_000, t).ConfigureAwait(false);

						CancellationTokenSource linkedCts = CancellationTokenSource
							.CreateLinkedTokenSource(t);
						try
						{
							bool subResult = await GetMarketDataProvider(SymbolType.Future).ConnectAsync(linkedCts)
								.ConfigureAwait(false);

							if (subResult)
							{
								TradingCore.SymbolsManager.RaiseSymbolLoaded(Exchange.Type, SymbolType.Future);
							}

							return (SymbolType.Future, subResult);
						}
						finally
						{
							linkedCts.Dispose();
						}
					}, t));
				}

				if (loadTasks.Count > 0)
				{
					// Task.WhenAll keeps the order of loadTasks. With no tasks added, result stays
					// true and the provider still becomes Connected.
					var results = await Task.WhenAll(loadTasks).ConfigureAwait(false);

					// For example, results (Spot, true) and (Future, false) give result false and
					// failedTypes [Future].
					result = results.All(r => r.Item2);
					if (!result)
					{
						failedTypes = results.Where(r => !r.Item2).Select(r => r.Item1).ToArray();
					}
				}

				if (result)
				{
					// Related symbols are filled before ProviderConnected, so Connected listeners
					// see linked symbols.
					Storage.FillRelatedSymbols();

					ProviderConnected();

					// The database is read at most once per storage; when LoadFromDB returns false
					// the flag stays unset and the next successful connect tries again.
					if (!Storage.WasLoadedFromDB)
					{
						var context = new ExchangeDBContext();
						try
						{
							if (Storage.LoadFromDB(context, Exchange.Type))
							{
								Storage.WasLoadedFromDB = true;
							}
						}
						finally
						{
							context.Dispose();
						}
					}

					ProgramCore.LogManager.Logging(AppNotification.MarketDataConnected, Type);

					return true;
				}

				// This throw is also caught below, which logs and calls DisconnectAsync again; by
				// then Status is Disconnected, so the second call returns false at once.
				await DisconnectAsync().ConfigureAwait(false);

				throw new DefaultRestException("Status is not connected");
			}
			catch (Exception ex)
			{
				// Logs the exchange type, the failed symbol types and the proxy type, then
				// rethrows so the retry strategy can schedule another attempt.
				ProgramCore.LogManager.Logging(AppNotification.MarketDataConnectionFailed,
					new object[] { Exchange.Type, failedTypes, Exchange.ProxyType }, ex);

				await DisconnectAsync().ConfigureAwait(false);

				throw;
			}
		}, cancellationTokenSource?.Token ?? CancellationToken.None);
	}

	/// <summary>
	/// Returns false only when already Disconnected; from any other state, None and Disabled
	/// included, it runs the full shutdown.
	/// </summary>
	public async Task<bool> DisconnectAsync()
	{
		if (Status == ConnectionStatus.Disconnected)
		{
			return false;
		}

		Status = ConnectionStatus.Disconnecting;

		ProgramCore.LogManager.Logging(AppNotification.MarketDataDisconnecting, Type);

		var disconnectTasks = new List<Task>();
		// Children disconnect concurrently, and Disconnected is set only after all of them finish.
		foreach (IMarketDataProvider factory in SymbolTypeDataProviders.Values)
		{
			disconnectTasks.Add(factory.DisconnectAsync());
		}

		await Task.WhenAll(disconnectTasks).ConfigureAwait(false);

		ProviderDisconnected();

		ProgramCore.LogManager.Logging(AppNotification.MarketDataDisconnected, Type);

		return true;
	}

	/// <summary>
	/// Base version only copies the child dictionary's keys into SupportedSymbolType, so the list
	/// matches whatever children exist when it runs.
	/// </summary>
	protected virtual void InitInternalProviders(HttpMessageHandler handler)
	{
		foreach (SymbolType type in SymbolTypeDataProviders.Keys)
		{
			SupportedSymbolType.Add(type);
		}
	}

	protected void ProviderConnected()
	{
		// WasLoaded is set before Status changes, so OnStatusChanged and OnConnect handlers both
		// see it true.
		Storage.WasLoaded = true;

		Status = ConnectionStatus.Connected;
		OnConnect?.Invoke(this, EventArgs.Empty);
	}

	private void ProviderDisconnected()
	{
		Status = ConnectionStatus.Disconnected;
		OnDisconnect?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// This and the forwarders below index the dictionary directly, so a symbol type without a
	/// child throws KeyNotFoundException instead of falling back to this instance.
	/// </summary>
	public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
	{
		return await SymbolTypeDataProviders[symbol.Type].SubscribeToCombinedUpdateAsync(symbol, subscriptionParams)
			.ConfigureAwait(false);
	}

	public async Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
	{
		return await SymbolTypeDataProviders[symbol.Type].UnsubscribeFromCombinedUpdateAsync(symbol, subscriptionParams)
			.ConfigureAwait(false);
	}

	public async Task<bool> UnsubscribeAllAsync()
	{
		var tasks = new List<Task<bool>>();
		foreach (IMarketDataProvider typeDataProvider in SymbolTypeDataProviders.Values)
		{
			tasks.Add(typeDataProvider.UnsubscribeAllAsync());
		}

		// True only when every child reports true; with no children it is true.
		return (await Task.WhenAll(tasks).ConfigureAwait(false)).All(x => x);
	}

	public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
	{
		return [];
	}

	public async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
	{
		return await SymbolTypeDataProviders[symbol.Type].RequestOrderBookSnapshot(symbol).ConfigureAwait(false);
	}

	public async Task<bool> ResubscribeOrderBookAsync(SymbolType type)
	{
		return await SymbolTypeDataProviders[type].ResubscribeOrderBookAsync(type).ConfigureAwait(false);
	}

	public async Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
	{
		return await SymbolTypeDataProviders[symbol.Type].ResubscribeOrderBookAsync(symbol).ConfigureAwait(false);
	}

	public List<DomDepthInfo> GetDomDepthInfos(SymbolType type)
	{
		return SymbolTypeDataProviders[type].GetDomDepthInfos(type);
	}

	public List<string> GetDomDepthDescriptions(SymbolType type)
	{
		return SymbolTypeDataProviders[type].GetDomDepthDescriptions(type);
	}

	public DomDepthInfo GetDomDepthInfo(Symbol symbol)
	{
		return SymbolTypeDataProviders[symbol.Type].GetDomDepthInfo(symbol);
	}

	public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType,
		long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool> asyncUpdateKlines)
	{
		return await SymbolTypeDataProviders[symbol.Type]
			.RequestKlines(symbol, intervalType, start, end, cancellationToken, asyncUpdateKlines)
			.ConfigureAwait(false);
	}

	public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource cancellationTokenSource = null)
	{
		var tasks = new List<Task<List<Symbol>>>();

		// Walks the enum in declaration order, and WhenAll keeps that order, so the merged list
		// groups symbols by type in the same order.
		foreach (SymbolType item in Enum.GetValues(typeof(SymbolType)).Cast<SymbolType>())
		{
			if (SymbolTypeDataProviders.ContainsKey(item))
			{
				tasks.Add(SymbolTypeDataProviders[item].GetSymbolsInfoAsync(cancellationTokenSource));
			}
		}

		var symbols = await Task.WhenAll(tasks).ConfigureAwait(false);

		var result = new List<Symbol>();

		result.AddRange(symbols.SelectMany(x => x));

		return result;
	}

	public virtual IMarketDataProvider GetMarketDataProvider(SymbolType type)
	{

		// Types without a child resolve to this root, so callers always get a provider.
		if (!SymbolTypeDataProviders.TryGetValue(type, out IMarketDataProvider provider))
		{
			return this;
		}

		return provider;
	}

	void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
	{
		// The proxy ID is stored as an empty string when no proxy is set.
		context.MarketDataSettings.Add(new DBMarketDataSettings(Type, ProxyID ?? string.Empty, string.Empty,
			ProxyType, IsUserEnabled, ServerType));
	}

	void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
	{
		// The settings row is looked up by this provider's Type as its key.
		DBMarketDataSettings setting = context.Find<DBMarketDataSettings>(Type);
		if (setting is not null)
		{
			string proxyID = setting.ProxyID;
			ProxyType? dbProxyType = setting.ProxyType;

			// A stored proxy with no stored proxy type falls back to ProxyType.All; otherwise the
			// stored type is used, or the enum default when it is null.
			if (!string.IsNullOrWhiteSpace(proxyID) && !dbProxyType.HasValue)
			{
				ProxyID = proxyID;
				ProxyType = ProxyType.All;
			}
			else
			{
				ProxyID = proxyID;
				ProxyType = dbProxyType.GetValueOrDefault();
			}

			IsUserEnabled = setting.IsEnabled;
			ServerType = setting.ServerType;
		}
		else
		{
			// With no saved settings the provider starts enabled by the user.
			IsUserEnabled = true;
		}
	}

	/// <summary>
	/// Disposes all children concurrently; this instance's status and events are left unchanged.
	/// </summary>
	public virtual async ValueTask DisposeAsync()
	{
		IEnumerable<Task> disposeTask = SymbolTypeDataProviders.Values.Select(x => x.DisposeAsync().AsTask());

		await Task.WhenAll(disposeTask).ConfigureAwait(false);
	}

	public void RemoveSymbols(List<Symbol> removeList)
	{
	}

	public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
	{
	}

	public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval,
		KlineIntervalType timeFrame)
	{
		// Resolves through the indexer, so a type without a child uses the overload below, which
		// compares the two intervals directly.
		return this[type].KlineIntervalEquals(klineInterval, timeFrame);
	}

	public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
	{
		return klineInterval == timeFrame;
	}

	public OrderBook CreateOrderBook(Symbol symbol)
	{
		return null;
	}

	/// <summary>
	/// Polls once a second for as long as the provider is Connecting, Disconnecting or
	/// Reconnecting, with no timeout or token; returns at once otherwise.
	/// </summary>
	internal static async Task InProgressDelay(IMarketDataProvider provider)
	{
		while (provider.ShortStatus == ExchangeStatus.InProgress)
		{
			await Task.Delay(1_000).ConfigureAwait(false);
		}
	}

	internal static CombinedWebSocketWrapper GetSocketBySubscription(IEnumerable<CombinedWebSocketWrapper> sockets,
		int hash, SubscriptionParams subscriptionParams)
	{
		CombinedWebSocketWrapper result = null;
		// A wrapper matches when it is non-null, its owner hash equals hash and it contains the
		// subscription type. The loop does not stop at a match, so the last match is returned, and
		// null when there is none.
		foreach (CombinedWebSocketWrapper combinedWebSocketWrapper in sockets)
		{
			if (combinedWebSocketWrapper is null || combinedWebSocketWrapper.OwnerHash != hash ||
				!combinedWebSocketWrapper.Contains(subscriptionParams.Type))
			{
				continue;
			}

			result = combinedWebSocketWrapper;
		}

		return result;
	}
}
