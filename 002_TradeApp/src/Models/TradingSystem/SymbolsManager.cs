/*
 * Keeps the app's symbol lists in step with two sources: a gRPC listing stream and each exchange's
 * market data provider. ConnectToListingServer replaces any earlier session and runs
 * RunSymbolsConnectionLoop on a pool thread. That loop calls Connect, which rotates through
 * ServerAddresses, reads the response stream and passes each message to ProcessMessage.
 * ProcessMessage buffers packets in __symbols and, on a type 3 message, reconciles every
 * provider's storage against that buffered snapshot. GetSymbolsByExchangesAsync instead pulls
 * symbols straight from connected providers and merges them. Listing, pretrading, delisting and
 * size changes are filtered and republished as events, and pre-listing notifications are
 * deduplicated per day through s_recentListings, which the clock's new-day event clears.
 */
namespace TradeApp.Models.TradingSystem;

using Grpc.Net.Client;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro;
using Braroro.Enums;
using Braroro.Utils;
using static TradeApp.TradingSystem.TradingCore;

internal sealed class SymbolsManager : IAsyncDisposable
{
	/// <summary>
	/// Bitwise OR of every OrderType member, computed once in the static constructor, so it allows
	/// all order types.
	/// </summary>
	internal static readonly OrderType DefaultAllowedOrderTypesMask;
	#region Private Fields

	/// <summary>
	/// One client shared by every gRPC channel that Connect creates; DisposeAsync disposes it.
	/// </summary>
	private readonly HttpClient s_apiHttpClient;

	#region HashSet

	/// <summary>
	/// Ids of listing notifications already published today (see TriggerListingNotification);
	/// guarded by _listingLock and emptied by OnNewDayBegun.
	/// </summary>
	private readonly HashSet<int> s_recentListings = [];

	#endregion

	#region Lock

	private readonly Lock _listingLock = new();

	#endregion

	#region CancellationTokenSource

	/// <summary>
	/// Token source of the current listing session. ConnectToListingServer replaces it, and
	/// Connect's finally resets it to null only while it still holds the same instance, so an
	/// ending session cannot clear a newer one.
	/// </summary>
	private CancellationTokenSource? _cancelTokenSource;

	#endregion

	#region Task

	private readonly Task? m_connectionTask;

	/// <summary>
	/// Set when ProcessMessage applies symbols; CalculateReconnectionDelay uses it to keep
	/// reconnects at least 5 seconds apart after a healthy session.
	/// </summary>
	private DateTime _lastSuccessfulConnectAt;

	/// <summary>
	/// Incremented at the start of each attempt in Connect and reset to 0 by ProcessMessage; it
	/// drives the exponential backoff.
	/// </summary>
	private int _reconnectAttempt;

	#endregion

	#region List

	/// <summary>
	/// Listing servers, tried in turn by currentServerIndex.
	/// </summary>
	private List<string> _serverAddresses = [];

	private List<string> _volumesTTLServerAddresses = [];

	private List<string> _openInterestServerAddresses = [];

	#endregion

	#region int

	/// <summary>
	/// Set to 1 by the first DisposeAsync call through Interlocked.Exchange, so later calls return
	/// at once.
	/// </summary>
	private volatile int _disposeStarted;

	/// <summary>
	/// 1 while the parameterless GetSymbolsByExchangesAsync runs; a concurrent call sees 1 and
	/// returns without loading.
	/// </summary>
	private int __loading;

	/// <summary>
	/// Index into _serverAddresses. It advances modulo the count after each failed attempt and
	/// resets to 0 once a message is applied.
	/// </summary>
	private int currentServerIndex = 0;

	#endregion

	#region Lists

	/// <summary>
	/// Collects the type 0 packets of a full update until the type 3 message that ends it; Connect
	/// recreates it with room for 24576 entries.
	/// </summary>
	private List<Braroro.Symbol>? __symbols;

	#endregion

	#region string

	private string _serverApiKey = string.Empty;

	private string _authorizeTimestamp = string.Empty;

	#endregion

	#region ConnectionType

	private ConnectionStatus __state;

	#endregion

	#region bool

	private bool __isAnimated = false;

	private bool __isSymbolsLoadedFromGrpc;

	#endregion

	#region MarketDataProvidersInitState

	/// <summary>
	/// Guards StartMarketDataProviderConnectionSession so market data connections are started only
	/// once.
	/// </summary>
	private MarketDataProvidersInitState __marketDataProvidersInitState;

	#endregion

	#endregion

	#region Constructors (2)

	static SymbolsManager()
	{
		// Starts from Invalid and ORs in each member; if the members were 0, 1, 2 and 4, the mask
		// would be 7.
		OrderType mask = OrderType.Invalid;
		foreach (OrderType type in Enum.GetValues<OrderType>())
		{
			mask |= type;
		}
		DefaultAllowedOrderTypesMask = mask;
	}

	/// <summary>
	/// Создает новый экземпляр менеджера символов
	/// </summary>
	public SymbolsManager()
	{
		// HTTP/2 keep-alive pings every 20 seconds, with a 15 second timeout, probe the long-lived
		// gRPC stream while it is idle; multiple HTTP/2 connections lift the limit on concurrent
		// streams per connection.
		var handler = new SocketsHttpHandler
		{
			KeepAlivePingDelay = TimeSpan.FromSeconds(20),
			KeepAlivePingTimeout = TimeSpan.FromSeconds(15),
			EnableMultipleHttp2Connections = true
		};

		s_apiHttpClient = new HttpClient(handler);
		// Subscribes to the day rollover so the per-day notification set is emptied; DisposeAsync
		// unsubscribes.
		TradeApp.Core.ProgramCore.Clock.OnNewDayBegun += OnNewDayBegun;
	}

	#endregion

	#region Methods (5)

	// Public Methods (5)

	/// <summary>
	/// Освобождает ресурсы, используемые экземпляром <see cref="SymbolsManager"/>
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		// Only the first caller continues; repeated or concurrent calls return immediately.
		if (Interlocked.Exchange(ref _disposeStarted, 1) == 1)
		{
			return;
		}

		// Cancelling stops Connect's loops at their next check of the token.
		_cancelTokenSource?.Cancel();
		ProgramCore.Clock.OnNewDayBegun -= OnNewDayBegun;

		await DisposeUtility.DisposeBackgroundTaskAsync(this.m_connectionTask).ConfigureAwait(false);

		// Task.Dispose throws for a task that has not completed, so only a task that ran to
		// completion is disposed.
		if (m_connectionTask is not null and { Status: TaskStatus.RanToCompletion })
		{
			this.m_connectionTask.Dispose();
		}

		s_apiHttpClient?.Dispose();
	}

	/// <summary>
	/// Подключается к серверу листинга
	/// </summary>
	public async Task ConnectToListingServer()
	{
		// Переподключение к серверу
		if (_cancelTokenSource != null)
		{
			// Any running session is cancelled before a new one starts; RunSymbolsConnectionLoop
			// also stops once _cancelTokenSource no longer refers to its source.
			await _cancelTokenSource.CancelAsync().ConfigureAwait(false);
			_cancelTokenSource.Dispose();
		}

		// With no server configured there is nothing to stream. The status becomes Disconnected
		// and market data providers start at once, without waiting for a type 3 message.
		if (_serverAddresses is null || _serverAddresses.Count == 0)
		{
			State = ConnectionStatus.Disconnected;
			//Устанавливаем статус бирж в неактивный
			this.StartMarketDataProviderConnectionSession();

			return;
		}

		_cancelTokenSource = new CancellationTokenSource();

		State = ConnectionStatus.Connecting;

		// The returned task is discarded, so the session's progress shows only through State and
		// the log.
		_ = Task.Run(RunSymbolsConnectionLoop, _cancelTokenSource.Token);
	}

	private void OnNewDayBegun(object? sender, DateTime e)
	{
		// The lock is needed because TriggerListingNotification adds to the same set from the
		// stream thread.
		using (this._listingLock.EnterScope())
		{
			s_recentListings.Clear();
		}
	}

	/// <summary>
	/// Событие изменений лимитов
	/// </summary>
	/// <param name="symbol">Символ</param>
	public void OnLimitsChanged(Symbol symbol)
	{
		// Toast notification scoped to the symbol's exchange, with the symbol title as its
		// argument.
		NotificationSettings settings = new NotificationSettings(NotificationType.Toast).WithExchange(symbol.Exchange);
		ProgramCore.Notifier.Publish(AppNotification.SymbolLimitsChanged, settings, [symbol.Title]);
	}

	/// <summary>
	/// Получает символы асинхронно для указанных бирж
	/// </summary>
	public async Task GetSymbolsByExchangesAsync()
	{
		// Only one refresh runs at a time; a second caller returns without waiting for the first.
		if (Interlocked.Exchange(ref __loading, 1) == 1)
		{
			return;
		}

		try
		{
			this.OnSymbolsRefreshing?.Invoke(this, EventArgs.Empty);

			// Создаем список задач для загрузки символов с каждой биржи
			List<Task> tasks = [];
			foreach (IExchange exchange in ExchangeStorage)
			{
				// Only providers that are connected or still connecting are queued;
				// ConnectProviderAsync waits until a connecting provider has finished.
				if (exchange.MarketDataProvider.Status is ConnectionStatus.Connecting or ConnectionStatus.Connected)
				{
					tasks.Add(this.ConnectProviderAsync(exchange.MarketDataProvider));
				}
			}

			await Task.WhenAll(tasks).ConfigureAwait(false);

			// Raised with null arguments here, unlike RaiseSymbolLoaded, which passes the exchange
			// and symbol type.
			this.OnSymbolsLoaded?.Invoke(this, null);
		}
		finally
		{
			// Reset in finally so a failed load does not block later refreshes.
			_ = Interlocked.Exchange(ref __loading, 0);
		}
	}

	/// <summary>
	/// Получает символы асинхронно для указанных бирж
	/// </summary>
	/// <param name="provider">Провайдер</param>
	public async Task<bool> GetSymbolsByExchangesAsync(IMarketDataProvider provider, CancellationTokenSource? cancellationToken = null)
	{
		List<Symbol>? currentSymbols = await provider.GetSymbolsInfoAsync(cancellationToken).ConfigureAwait(false);

		// Если символов нет, пропускаем биржу
		if (currentSymbols is null || currentSymbols.Count == 0)
		{
			// A null or empty result leaves storage untouched and reports false.
			return false;
		}

		// Обрабатываем символы: добавляем в хранилище и создаем подключения
		DateTime date = DateTime.UtcNow;

		foreach (Symbol symbol in currentSymbols)
		{
			// The key is built from name, exchange and type so that fetched and stored symbols can
			// be matched. An exchange value with its lowest bit set is folded onto the value one
			// below it, so 5 and 4 both add 4.
			HashCode hash = new();
			hash.Add(symbol.Name);
			hash.Add(((int)symbol.Exchange & 1) > 0 ? symbol.Exchange - 1 : symbol.Exchange);
			hash.Add(symbol.Type);

			// ListingTime is compared with current UTC ticks; a symbol already past its listing
			// time that the provider left Unknown becomes Trading.
			if (symbol.ListingTime <= date.Ticks && symbol.Status == TradeStatus.Unknown)
			{
				symbol.Status = TradeStatus.Trading;
			}
			symbol.ServerHashCode = hash.ToHashCode();
		}

		// The batch is taken to share the first symbol's type, so removals are computed only
		// within that type and other types in storage stay.
		SymbolType currentSymbolType = currentSymbols[0].Type;
		// A stored symbol counts as removed when no fetched symbol matches it by server hash or by
		// Equals.
		List<Symbol> removedSymbols = provider.Storage.GetSymbols(false)
			.Where((x) => x.Type == currentSymbolType && !currentSymbols.Exists(y => y.ServerHashCode.Equals(x.ServerHashCode) || y.Equals(x)))
			.ToList();

		provider.RemoveSymbols(removedSymbols);
		// Snapshot mode is used when something was removed, Batch mode otherwise.
		provider.AddSymbols(currentSymbols, currentSymbolType, removedSymbols.Count > 0 ? SymbolsStorageInsertMode.Snapshot : SymbolsStorageInsertMode.Batch);
		return true;
	}
	#endregion

	#region Static Methods (4)

	// Internal Static Methods (4)
	internal static List<Symbol> GetSymbols(TradeStatus status, bool onlyActive = true)
	{
		// Concatenates the symbols of every exchange in storage order; duplicates across exchanges
		// are kept.
		List<Symbol> list = [];
		foreach (IExchange exchange in ExchangeStorage)
		{
			list.AddRange(exchange.SymbolStorage.GetSymbols(status, onlyActive));
		}

		return list;
	}

	internal static List<Symbol> GetSymbols(bool onlyActive = true)
	{
		List<Symbol> list = [];
		foreach (IExchange exchange in ExchangeStorage)
		{
			list.AddRange(exchange.SymbolStorage.GetSymbols(onlyActive));
		}

		return list;
	}

	internal static List<string> GetGroups(List<ExchangeType>? exchages = null)
	{
		// Ordinal set merges group names shared by several exchanges; a null filter means all
		// exchanges. The result follows set enumeration order and is not sorted.
		HashSet<string> set = new(StringComparer.Ordinal);
		foreach (IExchange exchange in ExchangeStorage)
		{
			if ((exchages is null) || exchages.Contains(exchange.Type))
			{
				foreach (string group in exchange.SymbolStorage.GetGroups())
				{
					set.Add(group);
				}
			}
		}

		return [.. set];
	}

	internal static bool IsValidSymbolForNotification(Symbol symbol)
	{
		// Only USDT-quoted, non-timed symbols qualify, and on GateIo only base assets without a
		// 3L, 5L, 3S or 5S suffix (case-insensitive).
		if (!symbol.QuoteAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		if (symbol.ContractType == ContractType.Timed)
		{
			return false;
		}

		// Исключаем токены с плечом
		if (symbol.Exchange == ExchangeType.GateIo)
		{
			if (symbol.BaseAsset.EndsWith("3L", StringComparison.OrdinalIgnoreCase)
				|| symbol.BaseAsset.EndsWith("5L", StringComparison.OrdinalIgnoreCase)
				|| symbol.BaseAsset.EndsWith("3S", StringComparison.OrdinalIgnoreCase)
				|| symbol.BaseAsset.EndsWith("5S", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}

		return true;
	}
	#endregion

	#region Internal Methods (5)

	internal void RaiseListing(Symbol symbol)
	{
		// Exceptions from the checks or from subscribers are logged rather than thrown back to the
		// caller, which may be the stream loop.
		try
		{
			if (!IsValidSymbolForNotification(symbol))
			{
				return;
			}

			this.TriggerListingNotification(symbol, ListingNotificationOffset.OnListing);
			this.OnListing?.Invoke(this, new ListingEventArgs(symbol));
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerException, ex);
		}
	}

	internal void RaisePretrading(Symbol symbol)
	{
		try
		{
			// Pretrading is raised only while the owning provider is connected.
			if (symbol.Owner.Status != ConnectionStatus.Connected || !IsValidSymbolForNotification(symbol))
			{
				return;
			}

			this.OnPretrading?.Invoke(this, new PretradingEventArgs(symbol));
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerException, ex);
		}
	}

	internal void RaiseDelisting(Symbol symbol)
	{
		try
		{
			// Only the USDT check applies here, so timed contracts and GateIo leveraged tokens
			// still raise OnDelisting.
			if (!symbol.QuoteAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			this.OnDelisting?.Invoke(this, new ListingEventArgs(symbol));
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerException, ex);
		}
	}

	internal void RaiseSizesChanged(SymbolSizesChangedEventArgs args)
	{
		try
		{
			// Rebuilds the order book. A tick change also rescales price levels and, for every
			// user connection of that exchange, position ticks and daily trades.
			args.Symbol.OrderBook.RestartProcess(false);
			if (args.IsTickChanged)
			{
				args.Symbol.PriceLevels.UpdateTickSize(args.Symbol.TickSizeCount);
				foreach (IExchangeUserConnection connection in ExchangeStorage[args.Symbol.Exchange].UserConnections)
				{
					connection.Account.ActualizePositionTickSize(args.Symbol, args.OldTickSize, args.NewTickSize);
					connection.Account.ClearDailyTrades(args.Symbol);
				}
			}
		}
		catch
		{
		}

		// Raised even when the updates above threw, because the empty catch swallows their errors.
		this.OnSymbolSizesChanged?.Invoke(this, args);
	}

	internal void RaiseSymbolLoaded(ExchangeType exchangeType, SymbolType symbolType)
	{
		// Storage is told before subscribers see the event.
		ExchangeStorage[exchangeType].SymbolStorage.BeforeLoaded();
		this.OnSymbolsLoaded?.Invoke(this, new SymbolLoadedEventArgs(exchangeType, symbolType));
	}
	#endregion

	#region Events (8)

	// Events (8)

	/// <summary>
	/// Событие претрейдинга
	/// </summary>
	public event EventHandler<PretradingEventArgs>? OnPretrading;

	/// <summary>
	/// Событие листинга
	/// </summary>
	public event EventHandler<ListingEventArgs>? OnListing;

	/// <summary>
	/// Событие делистинга
	/// </summary>
	public event EventHandler<ListingEventArgs>? OnDelisting;

	/// <summary>
	/// Событие запроса визуального сброса
	/// </summary>
	public event EventHandler? OnAnimateResetRaised;

	/// <summary>
	/// Событие начала обновления символов
	/// </summary>
	public event EventHandler? OnSymbolsRefreshing;

	/// <summary>
	/// Событие загрузки символов
	/// </summary>
	public event EventHandler<SymbolLoadedEventArgs>? OnSymbolsLoaded;

	/// <summary>
	/// Событие изменения статуса
	/// </summary>
	public event EventHandler? OnConnectionStatusChanged;

	/// <summary>
	/// Событие измениения информации о символе
	/// </summary>
	public event EventHandler<SymbolSizesChangedEventArgs>? OnSymbolSizesChanged;
	#endregion

	#region Public Properties (6)

	/// <summary>
	/// Получает или задает адрес листингового сервера
	/// </summary>
	public List<string> ServerAddresses
	{
		get => _serverAddresses;
		set => _serverAddresses = value;
	}

	/// <summary>
	/// Адреса серверов для VolumeTTL
	/// </summary>
	public List<string> VolumesTtlServerAddresses
	{
		get => _volumesTTLServerAddresses;
		set => _volumesTTLServerAddresses = value;
	}

	/// <summary>
	/// Адреса серверов для Open Interest
	/// </summary>
	public List<string> OpenInterestServerAddresses
	{
		get => _openInterestServerAddresses;
		set => _openInterestServerAddresses = value;
	}

	/// <summary>
	/// Типовой ключ для прохода к серверу листинга
	/// </summary>
	public string ServerApiKey
	{
		get => _serverApiKey;
		set => _serverApiKey = value;
	}

	/// <summary>
	/// Клиентский таймштамп UTC для прохода к серверу листинга
	/// </summary>
	public string AuthorizeTimeStamp
	{
		get => _authorizeTimestamp;
		set => _authorizeTimestamp = value;
	}

	public ConnectionStatus State
	{
		get => __state;
		set
		{
			// No event is raised when the value is unchanged.
			if (Equals(__state, value))
			{
				return;
			}

			__state = value;
			this.OnConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
		}
	}
	#endregion

	#region Internal Properties (3)

	internal bool IsAnimated
	{
		get => this.__isAnimated;
		set
		{
			if (Equals(this.__isAnimated, value))
			{
				return;
			}

			this.__isAnimated = value;
			// OnAnimateResetRaised fires only on a change to false.
			if (!this.__isAnimated)
			{
				this.OnAnimateResetRaised?.Invoke(this, EventArgs.Empty);
			}
		}
	}


	internal bool IsSymbolsLoadedFromGrpc
	{
		get => this.__isSymbolsLoadedFromGrpc;
		private set => this.__isSymbolsLoadedFromGrpc = value;
	}

	internal MarketDataProvidersInitState MarketDataProvidersInitState
	{
		get => this.__marketDataProvidersInitState;
		private set => this.__marketDataProvidersInitState = value;
	}

	#endregion
	private void RunSymbolsConnectionLoop()
	{
		CancellationTokenSource? cts = _cancelTokenSource;
		// Runs until its session is cancelled or replaced by a newer token source.
		while (cts != null && !cts.IsCancellationRequested && ReferenceEquals(cts, _cancelTokenSource))
		{
			// Blocks this pool thread until Connect returns.
			Connect().Wait();

			// Logs only when Connect returned while this session was still current and not
			// cancelled.
			if (ReferenceEquals(cts, _cancelTokenSource) && !cts.IsCancellationRequested)
			{
				ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerConnectionException, exception: null);
			}
		}
	}

	private async Task Connect()
	{
		// Captured once, so a replacement started by ConnectToListingServer does not change this
		// run's token.
		CancellationTokenSource? cts = _cancelTokenSource;
		try
		{
			string currentServer;

			this.__symbols = new List<Braroro.Symbol>(24576);

			while (cts != null && !cts.IsCancellationRequested)
			{
				GrpcChannel? currentChannel = null;
				try
				{
					this._reconnectAttempt++;
					// currentServerIndex is kept within the list by the modulo in the catch below
					// and by the reset in ProcessMessage.
					currentServer = this._serverAddresses[this.currentServerIndex];
					ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerConnectionStart, currentServer, exception: null);

					// Создание gRPC-канала со значениями из конфигурации
					currentChannel = GrpcChannel.ForAddress(currentServer, new() { HttpClient = s_apiHttpClient });

					// Создание клиента ServerData
					var client = new Messenger.MessengerClient(currentChannel);

					StreamRequest request = new()
					{
						Version = "2.1",
						ApiKey = _serverApiKey,
						User = TradingCore.BraroroLK.UserID,
						Time = _authorizeTimestamp,
						Timestamp = 0,
					};

					var stream = client.ServerDataStream(request);
					var responseStream = stream.ResponseStream;

					// Drops packets left by a failed attempt so each attempt's full update starts
					// empty.
					this.__symbols!.Clear();
					while (!cts.IsCancellationRequested)
					{
						// Each read gets its own 20 second timeout linked to the session token. A
						// silent stream cancels MoveNext, and the catch below moves to the next
						// server.
						using var streamCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
						using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, streamCts.Token);

						bool hasNext = await responseStream.MoveNext(linkedCts.Token).ConfigureAwait(false);
						if (!hasNext)
						{
							// End of stream is treated as a failure so that the outer loop
							// reconnects.
							throw new Exception("Server closed stream");
						}

						StreamResponse response = responseStream.Current;

						// A 403 code with a message ends this attempt through the catch below.
						if (!string.IsNullOrWhiteSpace(response.Response.Messsage) && response.Response.Code == 403)
						{
							throw new Exception(response.Response.Messsage);
						}
						// Messages starting with "Auth" are logged and not processed.
						if (response.Response.Messsage.StartsWith("Auth", StringComparison.OrdinalIgnoreCase))
						{
							ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerConnectionAutorize, TradingCore.BraroroLK.UserID, exception: null);
							continue;
						}

						this.ProcessMessage(response.Response);

						// 3 — окончание обновления всех символов
						if (response.Response.Type == 3)
						{
							// After a full update, market data providers are started once (the
							// call returns early after the first time).
							this.IsSymbolsLoadedFromGrpc = false;
							//Устанавливаем статус бирж в неактивный
							this.StartMarketDataProviderConnectionSession();
						}
					}
				}
				catch (Exception ex)
				{
					// Rotates to the next server; with three servers, index 2 becomes 0.
					this.currentServerIndex = (this.currentServerIndex + 1) % this._serverAddresses.Count;
					// Cancellations, including ones wrapped up to two levels deep, are not logged,
					// since they come from the read timeout or a requested stop.
					if (ex is not OperationCanceledException && ex.InnerException is not OperationCanceledException && ex.InnerException?.InnerException is not OperationCanceledException)
					{
						ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerConnectionException, ex);
					}
				}
				finally
				{
					//Устанавливаем статус бирж в неактивный
					StartMarketDataProviderConnectionSession();
					// Runs after every attempt, whether it ended by error or by cancellation,
					// before the next try.
					this.State = ConnectionStatus.Disconnected;
					currentChannel?.Dispose();
					ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerConnectionDelay, exception: null);
					TimeSpan delay = this.CalculateReconnectionDelay();
					ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerConnectionRestart, exception: null);
					// The delay ignores the token, so a cancelled session still finishes this wait
					// before the loop exits.
					await Task.Delay(delay).ConfigureAwait(false);
				}
			}
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerException, ex);
		}
		finally
		{
			// Clears the field only if it still holds this session's source.
			cts?.Dispose();
			Interlocked.CompareExchange(ref _cancelTokenSource, null, cts);
			ProgramCore.LogManager.Logging(AppNotification.SymbolsManagerConnectionEnd, exception: null);
		}
	}

	/// <summary>
	/// Returns true when a message only changed the buffer or applied nothing, and false once
	/// symbols were pushed to providers.
	/// </summary>
	private bool ProcessMessage(Braroro.SymbolsResponse response)
	{
		// 0 Пакет символов
		// 1 Обновленные символы
		// 2 Удаление всех символов
		// 3 Окончание обновления всех символов
		// 5 Перед листингом 5
		// 15 Перед листингом 15
		// 60 Перед листингом 60 

		if (response.Type == 0)
		{
			if (response.Symbols.Count > 0)
			{
				this.__symbols?.AddRange(response.Symbols);
			}
			return true;
		}
		else if (response.Type == 2)
		{
			this.__symbols?.Clear();
			return true;
		}

		// Type 3 works on the buffered full update; every other type works on the symbols carried
		// in the message itself.
		IEnumerable<Braroro.Symbol>? symbols = response.Type == 3 ? this.__symbols : response.Symbols;

		HashSet<ExchangeType> exchangesList = [];
		HashSet<SymbolType> symbolTypesList = [];

		if (symbols is not null)
		{
			foreach (var symbol in symbols)
			{
				exchangesList.Add((ExchangeType)symbol.Exchange);
				symbolTypesList.Add((SymbolType)symbol.Type);
			}
		}

		// A message with no symbols changes no storage; on type 3 the buffer is still emptied.
		if (exchangesList.Count == 0)
		{
			if (response.Type == 3)
			{
				this.__symbols?.Clear();
			}
			return true;
		}
		// The first message that applies symbols marks the session connected, resets the backoff
		// and returns to the first server.
		this.State = ConnectionStatus.Connected;
		this._reconnectAttempt = 0;
		this._lastSuccessfulConnectAt = DateTime.UtcNow;
		this.currentServerIndex = 0;
		foreach (var exchange_ in exchangesList)
		{
			// Each exchange also feeds its paired source: Binance yields Binance and
			// BinanceBraroro.
			foreach (var contractExchange in GetMarketDataExchangeSources(exchange_))
			{
				//Проверяем наличие поддерживаемых бирж
				if (ExchangeStorage.Any(x => x.Type == contractExchange))
				{
					// Every exchange and type pair seen in the message is applied, even if that
					// pair never occurs together in it.
					foreach (var symbolType in symbolTypesList)
					{
						var manager = ExchangeStorage[contractExchange].MarketDataProvider[symbolType];
						if (response.Type == 3)
						{
							// ExchangeState 2 — делистинг
							var removedSymbols = manager.Storage.GetSymbols(false).Where(x => !symbols!.Any(y => y.ExchangeState != 2 && y.HashCode.Equals(x.ServerHashCode))).ToList();
							manager.RemoveSymbols(removedSymbols);
							// Snapshot entries for this exchange and type are converted with
							// exchange_, not contractExchange, and replace the stored ones in
							// Snapshot mode.
							manager.AddSymbols
							(
								symbols!.Where(x => x.ExchangeState != 2 && (ExchangeType)x.Exchange == exchange_ && (SymbolType)x.Type == symbolType)
								.Select(x => FromNetObject(x, exchange_))
								.ToList(),
								symbolType,
								SymbolsStorageInsertMode.Snapshot
							);
						}
						else if (response.Type == 1)
						{
							// Counts only ModifyState 2 removals, for the delisting log line.
							int count = 0;
							if (symbols is not null)
							{
								foreach (Braroro.Symbol symbol1 in symbols)
								{
									if ((ExchangeType)symbol1.Exchange == exchange_ && (SymbolType)symbol1.Type == symbolType)
									{
										var symbol = FromNetObject(symbol1, exchange_);
										// Symbols in ExchangeState 2 are removed without being
										// counted.
										if (symbol1.ExchangeState == 2)
										{
											manager.RemoveSymbols([symbol]);
											continue;
										}

										// Новый контракт
										if (symbol1.ModifyState == 1)
										{
											manager.AddSymbols([symbol], symbolType, SymbolsStorageInsertMode.Modify);
											continue;
										}

										// Удаленный контракт
										if (symbol1.ModifyState == 2)
										{
											++count;
											manager.RemoveSymbols([symbol]);
											continue;
										}

										// Дополнительная информация
										if (symbol1.ModifyState != 4)
										{
											// Any ModifyState other than 1, 2 or 4 leaves storage
											// unchanged.
											continue;
										}

										//Если данные о символе меняются неоднократно, отслеживаем ситуацию с коректным новым листингом
										Symbol? oldSymbol = manager.Storage[symbol.GetHashCode()];
										bool isNewSymbol = oldSymbol == null || oldSymbol.Status != TradeStatus.Trading;
										manager.AddSymbols([symbol], symbolType, SymbolsStorageInsertMode.AddSingle);
										// Listing fires only on a change into Trading. Example: a
										// stored symbol in a non-trading state, updated to
										// Trading, raises it once; a second Trading update does
										// not. The stored instance is passed, not the converted
										// copy.
										if (isNewSymbol && symbol.Status == TradeStatus.Trading)
										{
											this.RaiseListing(manager.Storage[symbol.Name, symbol.Type]!);
										}
									}
								}
							}

							if (count > 0)
							{
								ProgramCore.LogManager.Logging(AppNotification.ExchangeSymbolsDelisted, [exchange_, count], exception: null);
							}
						}
						else if (response.Type == 5)
						{
							// Pre-listing types 5, 15 and 60 look up the stored symbol; a missing
							// one reaches TriggerListingNotification as null and is ignored there.
							if (symbols is not null)
							{
								foreach (Braroro.Symbol symbol1 in symbols)
								{
									if ((ExchangeType)symbol1.Exchange == exchange_ && (SymbolType)symbol1.Type == symbolType)
									{
										Symbol symbol = manager.Storage[symbol1.Name, (SymbolType)symbol1.Type]!;
										this.TriggerListingNotification(symbol, ListingNotificationOffset.Minutes5);
									}
								}
							}
						}
						else if (response.Type == 15)
						{
							if (symbols is not null)
							{
								foreach (Braroro.Symbol symbol1 in symbols)
								{
									if ((ExchangeType)symbol1.Exchange == exchange_ && (SymbolType)symbol1.Type == symbolType)
									{
										Symbol symbol = manager.Storage[symbol1.Name, (SymbolType)symbol1.Type]!;
										this.TriggerListingNotification(symbol, ListingNotificationOffset.Minutes15);
									}
								}
							}
						}
						else if (response.Type == 60)
						{
							if (symbols is not null)
							{
								foreach (Braroro.Symbol symbol1 in symbols)
								{
									if ((ExchangeType)symbol1.Exchange == exchange_ && (SymbolType)symbol1.Type == symbolType)
									{
										Symbol symbol = manager.Storage[symbol1.Name, (SymbolType)symbol1.Type]!;
										this.TriggerListingNotification(symbol, ListingNotificationOffset.Minutes60);
									}
								}
							}
						}
					}
				}
			}
		}

		// Empties the buffer for the next full update.
		if (response.Type == 3)
		{
			this.__symbols?.Clear();
		}

		return false;
	}

	private void TriggerListingNotification(Symbol? symbol, ListingNotificationOffset offset)
	{
		if (symbol == null || !IsValidSymbolForNotification(symbol))
		{
			return;
		}

		// Publishes only for exchanges and offsets enabled in configuration.
		bool shouldPublish = ProgramCore.ConfigManager.General.ListingsExchangesFilter.Contains(symbol.Exchange)
			&& ProgramCore.ConfigManager.Tables.ListingNotificationOffset.Contains(offset);

		// The same symbol and market (a Braroro link's is its exchange's) and offset notify at most
		// once per day, whichever path raises it first and with whatever listing time it gives. The
		// id is recorded only when it is published, so a listing filtered out on one exchange of a
		// pair still notifies on the other.
		int id = HashCode.Combine(symbol.Name, symbol.Type, symbol.Exchange.GetBaseExchangeType(), offset);
		using (this._listingLock.EnterScope())
		{
			// HashSet.Add returns false for an id already recorded today, which suppresses the
			// repeat.
			if (shouldPublish && !this.s_recentListings.Add(id))
			{
				shouldPublish = false;
			}
		}

		if (!shouldPublish)
		{
			return;
		}

		ProgramCore.NotificationProvider.TriggerListingNotification(symbol, offset);
	}

	/// <summary>
	/// Maps a stream symbol to the app model. ExchangeState is cast straight to TradeStatus, and a
	/// blank title falls back to the name.
	/// </summary>
	private static Symbol FromNetObject(Braroro.Symbol symbol, ExchangeType exchange)
	{
		Symbol sym = new(symbol.Name, exchange, (SymbolType)symbol.Type)
		{
			QuoteAsset = symbol.QuoteAsset,
			BaseAsset = symbol.BaseAsset,
			ContractType = (ContractType)symbol.ContractType,
			MarketMaxQuantity = (decimal)symbol.MarketMaxQuantity,
			TickSize = (decimal)symbol.TickSize,
			ServerHashCode = symbol.HashCode,
			Status = (TradeStatus)symbol.ExchangeState,
			StepSize = (decimal)symbol.StepSize,
			MaxQuantity = (decimal)symbol.MaxQuantity,
			MinQuantity = (decimal)symbol.MinQuantity,
			MultiplierDown = (decimal)symbol.MultiplierDown,
			MultiplierUp = (decimal)symbol.MultiplierUp,
			ListingTime = symbol.ListingTime,
			Title = string.IsNullOrWhiteSpace(symbol.Title) ? symbol.Name : symbol.Title,
			MinLeverage = (decimal)symbol.MinLeverage,
			MaxLeverage = (decimal)symbol.MaxLeverage,
			LeverageStep = (decimal)symbol.LeverageStep,
			TakerFeeRate = (decimal)symbol.TakerFeeRate,
			FundingInterval = symbol.FundingInterval,
			KCoef = (decimal)symbol.KCoef,

			IsBrowserOnly = symbol.IsBrowserOnly,
			Index = symbol.Index,
		};
		// A zero contract value becomes 1 for futures and null for other types.
		if (symbol.ContractValue.Equals(0))
		{
			sym.ContractValue = sym.Type == SymbolType.Future ? 1m : null;
		}
		else
		{
			sym.ContractValue = (decimal)symbol.ContractValue;
		}

		// These run after the initializer, once TickSize and the other fields are set.
		sym.MaxPrice = sym.GetLongPrice((decimal)symbol.MaxPrice);
		sym.MinPrice = sym.GetLongPrice((decimal)symbol.MinPrice);
		sym.MinNotional = sym.GetLongPrice((decimal)symbol.MinNotional);
		sym.AllowedOrderTypes = (OrderType)symbol.AllowedOrderTypes;
		return sym;
	}

	/// <summary>
	/// Returns the exchange itself, plus its paired source for Binance and Bybit.
	/// </summary>
	private static List<ExchangeType> GetMarketDataExchangeSources(ExchangeType exchange)
	{
		List<ExchangeType> exchanges = [exchange];
		switch (exchange)
		{
			case ExchangeType.Binance:
				exchanges.Add(ExchangeType.BinanceBraroro);
				break;

			case ExchangeType.Bybit:
				exchanges.Add(ExchangeType.BybitBraroro);
				break;
		}

		return exchanges;
	}

	private TimeSpan CalculateReconnectionDelay()
	{
		// A reset counter means the session applied symbols. Reconnects are spaced at least 5
		// seconds after the last applied message: 2 seconds after it, the wait is 3 seconds; past
		// 5 seconds, 1 millisecond.
		if (this._reconnectAttempt == 0)
		{
			TimeSpan uptime = DateTime.UtcNow - this._lastSuccessfulConnectAt;
			if (uptime < TimeSpan.FromSeconds(5))
			{
				return TimeSpan.FromSeconds(5) - uptime;
			}
			return TimeSpan.FromMilliseconds(1);
		}

		// Exponential backoff capped at 2^5: attempt 1 waits 2 s, 2 waits 4 s, 5 or more wait 32
		// s.
		var delay = TimeSpan.FromSeconds(Math.Pow(2, Math.Min(5, this._reconnectAttempt)));
		return delay > TimeSpan.Zero ? delay : TimeSpan.FromMilliseconds(1);
	}

	private async Task ConnectProviderAsync(IMarketDataProvider provider)
	{
		// ждём завершения установки статуса и загрузки
		while (provider.Status is ConnectionStatus.Connecting)
		{
			// Polls every 10 ms until the provider leaves the Connecting state.
			await Task.Delay(10).ConfigureAwait(false);
		}

		if (provider.Status is not ConnectionStatus.Connected)
		{
			return;
		}

		// Prop providers are loaded as a whole. Others load spot and futures separately, according
		// to the exchange's connect flags.
		if (provider.Exchange.Type == ExchangeType.Prop)
		{
			await this.GetSymbolsByExchangesAsync(provider).ConfigureAwait(false);
			return;
		}

		if (provider.Exchange.IsConnectSpot)
		{
			await this.GetSymbolsByExchangesAsync(provider[SymbolType.Spot]).ConfigureAwait(false);
		}

		if (provider.Exchange.IsConnectFutures)
		{
			await this.GetSymbolsByExchangesAsync(provider[SymbolType.Future]).ConfigureAwait(false);
		}
	}

	private void StartMarketDataProviderConnectionSession()
	{
		// Also returns while initializing, so concurrent callers do not start a second round.
		if (this.MarketDataProvidersInitState is MarketDataProvidersInitState.Initializing or MarketDataProvidersInitState.Initialized)
		{
			return;
		}

		this.MarketDataProvidersInitState = MarketDataProvidersInitState.Initializing;
		foreach (IExchange exchange in ExchangeStorage.GetAll())
		{
			// Each connect is started without being awaited, so Initialized is set before the
			// connections finish.
			_ = exchange.ConnectMarketDataAsync(null!);
		}

		this.MarketDataProvidersInitState = MarketDataProvidersInitState.Initialized;
	}
}
