using Braroro.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData {
	internal sealed partial class OKXMarketDataByTypeProvider(MarketDataProviderType type, SymbolType symbolType, IExchange exchange, HttpMessageHandler handler = null) : IMarketDataProvider, IAsyncDisposable, IBusSender {
		private readonly List<WatchlistWebSocketWrapper> _watchlists = [];
		private readonly List<CombinedWebSocketWrapper> _combinedUpdates = [];
		private readonly List<ListingWebSocketWrapper> _listings = [];
		private readonly SemaphoreSlim _subscribeSemaphore = new(1, 1);
		private readonly System.Threading.Lock _lockObj = new();
		private readonly HttpMessageHandler _restHandler = handler;
		private readonly int _updateInterval = 100;
		private ConnectionStatus _status = ConnectionStatus.Disconnected;
		private DateTime _lastReconnectDate = DateTime.UtcNow;
		private DateTime _lastWatchlistSubscribeDate = DateTime.UtcNow;
		private CancellationTokenSource _cancellationTokenSource;
		private Task _statusTask;
		private bool _listingConnected;
		private OKXLocationZone _locationZone;
		private OKXRegionProbe _regionProbe;
		private readonly SemaphoreSlim _concurrencySemaphore = new(1, 1);
		private DateTime _latestRequestTime = DateTime.MinValue;
		private DateTime _defaultRequestTime = DateTime.MinValue;
		private bool _symbolsLoaded;

		public event EventHandler OnConnect;
		public event EventHandler OnDisconnect;
		public event EventHandler<ConnectionStatus> OnStatusChanged;
		public event EventHandler<ConnectionStatus> OnSocketStatusChanged;

		public int MaxSymbolSubscribedCount => 20;
		public ServerTimeSyncer TimeSyncer { get; } = new();
		public bool IsBanned { get; set; }
		/// <summary>
		/// Провайдер рыночных данных биржи
		/// </summary>
		public IExchange Exchange { get; private set; } = exchange;
		/// <summary>
		/// Прокси, для всех подключений биржи
		/// </summary>
		public ExchangeProxy Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;
		/// <summary>
		/// Учетные данные пользователя
		/// </summary>
		public ExchangeCredential Credential { get; set; }
		/// <summary>
		/// Хранилище валютных пар и их свойств
		/// </summary>
		public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
		/// <summary>
		/// Состояние соединения со всеми сокетами
		/// </summary>
		public ConnectionStatus Status {
			get => _status;
			// The event fires only on a real change, so setting the same status again does
			// nothing.
			private set {
				if (value == _status) {
					return;
				}
				_status = value;
				OnStatusChanged?.Invoke(this, _status);
			}
		}
		/// <summary>
		/// Краткое состояние соединения со всеми сокетами
		/// </summary>
		public ExchangeStatus ShortStatus => Status switch {
			ConnectionStatus.None => ExchangeStatus.Disconnected,
			ConnectionStatus.Disconnected => ExchangeStatus.Disconnected,
			ConnectionStatus.Disposed => ExchangeStatus.Disconnected,
			ConnectionStatus.Connected => ExchangeStatus.Connected,
			ConnectionStatus.Connecting => ExchangeStatus.InProgress,
			ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
			ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
			_ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
		};
		/// <summary>
		/// Платформа для которой предоставляются данные
		/// </summary>
		public MarketDataProviderType Type => type;
		/// <summary>
		/// Есть ли у интервала клинов признак его завершения
		/// </summary>
		public bool KlinesHasCloseState => true;
		/// <summary>
		/// Разрешает ли провайдер сохранение кэша
		/// </summary>
		public bool CacheSavingEnabled => true;
		/// <summary>
		/// Поддерживает ли получение комбинированных обновлений из одного соединения
		/// </summary>
		public bool HasCombinedDepth => true;
		/// <summary>
		/// Дефолтня котируемая монета
		/// </summary>
		public string DefaultAsset => "USDT";
		/// <summary>
		/// Базовый URL REST API OKX
		/// </summary>
		public string BaseURL => OKXConsts.GetRestUrl(_locationZone);
		/// <summary>
		/// Базовый URL WebSocket API OKX
		/// </summary>
		public string BaseSocketURL => OKXConsts.GetPublicSocketUrl(_locationZone);
		/// <summary>
		/// Предоставляет реализацию REST-сервиса для работы с данными рыночных потоков
		/// </summary>
		private OKXRestService RestService { get; set; }
		private SymbolType SymbolType { get; set; } = symbolType;
		public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

		/// <summary>
		/// Максимальное количество свечей для интервала с учетом возможности добавить дополнительный запрос на получение исторических данных
		/// </summary>
		public int KlinesCountLimit(KlineIntervalType interval) => 300;

		public int StartDayTimeframe(Symbol symbol) => 0;

		/// <summary>
		/// 345600 seconds is four days, the week-start offset used here.
		/// </summary>
		public long StartWeekTimeframe(Symbol symbol) => 345600L;
		/// <summary>
		/// Отключается от рыночных данных биржы
		/// </summary>
		public async Task<bool> DisconnectAsync() {
			// The status monitor is stopped first so it cannot react to the sockets being torn
			// down below.
			await StopStatusTaskAsync().ConfigureAwait(false);

			// Each list is copied before it is walked, so removals during Disconnect or Dispose do
			// not break the loop.
			foreach (var watchlist in _watchlists.ToArray()) {
				watchlist.Disconnect();
				watchlist.Dispose();
			}

			_watchlists.Clear();

			foreach (var update in _combinedUpdates.ToArray()) {
				update.Disconnect();
				update.Dispose();
			}

			_combinedUpdates.Clear();

			foreach (var update in _listings.ToArray()) {
				update.Disconnect();
				update.Dispose();
			}

			_listings.Clear();

			// The REST service is released last; a later ConnectAsync builds a new one for the zone
			// the region probe finds again.
			RestService?.Dispose();
			HandleClose();

			return true;
		}


		/// <summary>
		/// Получает информацию по всем торгуемым парам биржи
		/// </summary>
		public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource cancellationTokenSource = null) {
			// Perpetual and dated contracts are loaded together; a failed request gives an empty list.
			return await GetSymbols(SymbolType, ContractType.Perpetual, cancellationTokenSource).ConfigureAwait(false);
		}


		void IMarketDataProvider.SaveToDB(ExchangeDBContext context) { }
		void IMarketDataProvider.LoadFromDB(ExchangeDBContext context) { }

		/// <summary>
		/// Подписывается на обновление торгуемых пар биржи 
		/// </summary>
		/// <param name="symbols">Торгуемые пары биржи</param>
		/// <param name="includeFundingRate">Запрашивать ли обновления ставки финансирования, если данные по выбранным парам биржи будут браться из составного сокета</param>
		/// <param name="includeMarkPrice">Запрашивать ли обновления цены маркировки, если данные по выбранным парам биржи будут браться из составного сокета</param>
		public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false) {

			// Subscribing is refused while the provider is not Connected; it is logged and nothing
			// is queued for later.
			if (Status != ConnectionStatus.Connected) {
				LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType.Spot]);

				return;
			}

			// Funding rate and mark price apply only to futures. For any other symbol type both
			// flags are false whatever the caller passes.
			var includeFR = SymbolType == SymbolType.Future & includeFundingRate;

			var includeMP = SymbolType == SymbolType.Future & includeMarkPrice;
			var socketTopics = new List<int>(512);
			// With funding rate on, each symbol can add two socket args, so the buffer starts at
			// twice the capacity.
			var subscriptionArgs = includeFR
				? new List<OKXSocketArgs>(1024)
				: new List<OKXSocketArgs>(512);
			var mpSymbols = includeMP
				? new List<Symbol>(512)
				: null;
			var tickSubscriptionType = SubscriptionType.Tickers;

			if (includeFR) {
				tickSubscriptionType |= SubscriptionType.FundingRate;
			}

			var tickSubscriptionParams = new SubscriptionParams(tickSubscriptionType);

			using (_lockObj.EnterScope()) {
				foreach (var symbol in symbols) {
					var hashcode = symbol.GetHashCode();
					var frHashcode = GetSymbolHashCode(symbol, SubscriptionType.FundingRate);
					var mpHash = GetMarkPriceHashCode(symbol);
					// A symbol goes to the first watchlist that already holds any of its topics,
					// so its ticker, funding-rate and mark-price feeds stay on one socket instead
					// of spreading across connections.
					var watchlist = _watchlists.Find(wl => wl.Contains(hashcode) || (includeFR && wl.Contains(frHashcode)) || (includeMP && wl.Contains(mpHash)));

					if (watchlist is not null) {
						var args = new List<OKXSocketArgs>(2);
						var mpSyms = new List<Symbol>(1);

						if (!watchlist.IsSubscribed(hashcode)) {
							args.AddRange(OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.Tickers)));
						}

						if (includeFR && !watchlist.IsSubscribed(frHashcode)) {
							args.AddRange(OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.FundingRate)));
						}

						if (includeMP && !watchlist.IsSubscribed(mpHash)) {
							mpSyms.Add(symbol);
						}

						// Subscribe runs even when every topic is already on this socket, and then
						// it gets empty requests.
						watchlist.Subscribe(CreateSocketRequests("subscribe", args.ToArray(), mpSyms));
						continue;
					}

					var tickOnlyArgs = OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, tickSubscriptionParams);
					subscriptionArgs.AddRange(tickOnlyArgs);
					socketTopics.Add(hashcode);

					if (includeFR) {
						socketTopics.Add(frHashcode);
					}

					if (includeMP) {
						mpSymbols.Add(symbol);
						socketTopics.Add(mpHash);
					}

					// A socket is filled to 512 topic hashes before a new one is opened. One
					// symbol can add up to three topics, so a batch may pass 512 by two; for
					// example, 510 topics plus a symbol with funding rate and mark price gives
					// 513.
					if (socketTopics.Count >= 512) {
						var requests = CreateSocketRequests("subscribe", subscriptionArgs.ToArray(), mpSymbols ?? Enumerable.Empty<Symbol>());
						watchlist = new WatchlistWebSocketWrapper();
						watchlist.StatusChanged += HandleConnectionStatusChanged;
						_watchlists.Add(watchlist);
						watchlist.Connect(
							BaseSocketURL,
							requests,
							socketTopics,
							Proxy,
							MessageReceived,
							_updateInterval,
							null);
						// The buffers are cleared only after Connect has been handed them, so the
						// next batch starts empty. socketTopics is reused, so Connect must not
						// rely on keeping the same list instance.
						subscriptionArgs.Clear();
						mpSymbols?.Clear();
						socketTopics.Clear();
					}
				}

				if (subscriptionArgs.Count > 0) {
					var requests = CreateSocketRequests("subscribe", subscriptionArgs.ToArray(), mpSymbols ?? Enumerable.Empty<Symbol>());
					// The leftover batch may only join a socket that is connected or connecting
					// and whose topic count stays strictly under 512 after the join. Otherwise it
					// gets its own socket.
					var watchlist = _watchlists.Find(wl => wl.WebSocket is { Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } && wl.SubscriptionsCount + socketTopics.Count < 512);

					if (watchlist is null) {
						watchlist = new WatchlistWebSocketWrapper();
						watchlist.StatusChanged += HandleConnectionStatusChanged;
						_watchlists.Add(watchlist);
						watchlist.Connect(
							BaseSocketURL,
							requests,
							socketTopics,
							Proxy,
							MessageReceived,
							_updateInterval,
							null);
						// A new socket receives its requests and topics through Connect, so the
						// later Subscribe path is skipped.
						return;
					}

					// Each topic is checked against the reused socket before the requests are
					// sent. The return values are ignored here.
					foreach (var topic in socketTopics) {
						watchlist.IsSubscribed(topic);
					}

					watchlist.Subscribe(requests);
				}
			}
		}


		/// <summary>
		/// Отписывается от обновления торгуемых пар биржи
		/// </summary>
		/// <param name="symbols">Торгуемые</param>
		/// <param name="includeFundingRate">Запрашивать ли обновления ставки финансирования, если данные по выбранным парам биржи будут браться из составного сокета</param>
		/// <param name="includeMarkPrice">Запрашивать ли обновления цены маркировки, если данные по выбранным парам биржи будут браться из составного сокета</param>
		public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false) {
			using (_lockObj.EnterScope()) {
				var includeFR = SymbolType == SymbolType.Future & includeFundingRate;
				var includeMP = SymbolType == SymbolType.Future & includeMarkPrice;
				var unsubArgsBySocket = new Dictionary<WatchlistWebSocketWrapper, List<OKXSocketArgs>>(_watchlists.Count);
				var unsubMarkPriceBySocket = new Dictionary<WatchlistWebSocketWrapper, List<Symbol>>(_watchlists.Count);

				foreach (var symbol in symbols) {
					var hashcode = symbol.GetHashCode();
					var frHashcode = GetSymbolHashCode(symbol, SubscriptionType.FundingRate);
					var mpHash = GetMarkPriceHashCode(symbol);

					foreach (var watchlist in _watchlists) {
						// A topic is unsubscribed from a socket only if that socket holds it and
						// IsUnsubscribed returns true. Only then is a request built for that
						// socket.
						var hasTicker = watchlist.Contains(hashcode) && watchlist.IsUnsubscribed(hashcode);
						var hasFR = includeFR && watchlist.Contains(frHashcode) && watchlist.IsUnsubscribed(frHashcode);
						var hasMP = includeMP && watchlist.Contains(mpHash) && watchlist.IsUnsubscribed(mpHash);

						if (hasTicker) {
							ListingConnectionMessageCallback(unsubArgsBySocket, watchlist, OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.Tickers)));
						}

						if (hasFR) {
							ListingConnectionMessageCallback(unsubArgsBySocket, watchlist, OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.FundingRate)));
						}

						if (hasMP) {
							GetDictionaryItems(unsubMarkPriceBySocket, watchlist, symbol);
						}
					}
				}

				// A socket may need ticker args, mark-price symbols or both, so the keys from both
				// maps are merged and deduplicated. Each socket then gets one request pass.
				foreach (var watchlist in unsubArgsBySocket.Keys.Concat(unsubMarkPriceBySocket.Keys).Distinct()) {
					var args = unsubArgsBySocket.TryGetValue(watchlist, out var argsList)
						? argsList.ToArray()
						: Array.Empty<OKXSocketArgs>();
					var markPriceSymbols = unsubMarkPriceBySocket.TryGetValue(watchlist, out var symList)
						? symList
						: Enumerable.Empty<Symbol>();

					foreach (var request in CreateSocketRequests("unsubscribe", args, markPriceSymbols)) {
						watchlist.Unsubscribe(request);
					}

					// A socket with no remaining subscriptions is disconnected, removed from the
					// list and disposed, so it stops counting toward the 512 limit.
					if (watchlist.SubscriptionsCount == 0) {
						watchlist.StatusChanged -= HandleConnectionStatusChanged;
						watchlist.Disconnect();
						_watchlists.Remove(watchlist);
						watchlist.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Подписывается на обновление торгуемой пары по всем стаканам лучших цен и глубинам в одном граф. методе.
		/// </summary>
		/// <param name="symbol">Торгуемая пара биржи</param>
		public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams) {
			// Every stream of the symbol shares one combined socket; its messages are routed by channel.
			return await SubscribeOneConnection(symbol, subscriptionParams,
				(socket, data, receivedAtMs) => ProcessWatchlistChannelAsync(symbol, data, receivedAtMs)).ConfigureAwait(false);
		}

		/// <summary>
		/// Отписывается от обновления торгуемой пары по всем стаканам лучших цен и глубинам в одном граф. 
		/// </summary>
		/// <param name="symbol">Торгуемая пара биржи</param>
		public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams) {
			// The listing unsubscribe runs outside the lock; only the order book removal is
			// serialised.
			bool result = UnsubscribeOneConnection(symbol, subscriptionParams);

			using (_lockObj.EnterScope()) {
				BaseRootMarketDataProvider.StopOrderbook(_combinedUpdates, symbol, subscriptionParams.Type);
			}

			return Task.FromResult(result);
		}

		/// <summary>
		/// Routes a watchlist socket message by its channel; watchlists carry no order books, so no
		/// symbol is bound to them.
		/// </summary>
		private void MessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs) {
			ProcessWatchlistChannelAsync(null, data, receivedAtMs);
		}

		private void ListingConnectionMessageHandler(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs) {
			HandleStatusMessage(data);
		}

		/// <summary>
		/// Keeps the server time offset fresh while connected: one sample every
		/// <see cref="IMarketDataProvider.TimeSyncIntervalSeconds"/> seconds.
		/// </summary>
		private async Task MonitorStatusAsync(CancellationToken token) {
			while (!token.IsCancellationRequested) {
				try {
					await Task.Delay(TimeSpan.FromSeconds(IMarketDataProvider.TimeSyncIntervalSeconds), token).ConfigureAwait(false);
				}
				catch (OperationCanceledException) {
					break;
				}

				await GetServerTimeAsync().ConfigureAwait(false);
			}
		}

		private void StartStatusTask() {
			_cancellationTokenSource ??= new();
			var token = _cancellationTokenSource.Token;
			_statusTask = Task.Run(() => MonitorStatusAsync(token));
		}

		private async Task StopStatusTaskAsync() {
			if (_cancellationTokenSource is not null) {
				await _cancellationTokenSource.CancelAsync().ConfigureAwait(false);
				_cancellationTokenSource.Dispose();
				_cancellationTokenSource = null;
			}

			if (_statusTask is not null) {
				// At most one second is waited, so a hung time request cannot stall the disconnect.
				await Task.WhenAny(_statusTask, Task.Delay(1000)).ConfigureAwait(false);
				_statusTask = null;
			}
		}
	}
}
