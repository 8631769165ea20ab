/*
 * Supplies spot market data for one exchange: REST calls for symbol info, klines, order book
 * snapshots, recent aggregated trades and server time, plus websocket streams for per-symbol
 * combined updates, watchlist tickers and pre-trading listing detection. ConnectAsync builds the
 * REST service, checks server time, loads symbols when needed, starts a 20-second ping loop that
 * feeds clock-offset samples to TimeSyncer, then opens listing sockets for pre-trading symbols.
 * Three lists of socket wrappers (combined per owning symbol hash, watchlist batches of up to 512
 * streams, one listing socket per symbol) are guarded by _socketLocker and emptied on disconnect.
 * Incoming socket bytes are routed by stream suffix to handlers that push order book, tick and
 * ticker updates into the Symbol objects.
 */
using EnumsNET;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

using System.Linq;

namespace TradeApp.TradingSystem.Exchanges.Aster.MarketData;

/// <summary>
/// Serves SymbolType.Spot only; disposing it just runs DisconnectAsync, so an instance can be
/// reconnected until then.
/// </summary>
internal sealed class AsterSpotMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
	public event EventHandler OnConnect;
	public event EventHandler OnDisconnect;
	public event EventHandler<ConnectionStatus> OnStatusChanged;
	public event EventHandler<ConnectionStatus> OnSocketStatusChanged;

	public ServerTimeSyncer TimeSyncer { get; } = new();

	/// <summary>
	/// Hands out the exchange proxy only when the exchange routes everything through it
	/// (ProxyType.All); otherwise null, so the REST client and every socket connect directly.
	/// </summary>
	public ExchangeProxy Proxy
	{
		get
		{
			if (Exchange.ProxyType != ProxyType.All) return null;
			return Exchange.Proxy;
		}
	}

	public ExchangeCredential Credential { get; set; }
	public IExchange Exchange { get; private set; }
	public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
	public MarketDataProviderType Type { get; }

	/// <summary>
	/// The setter raises OnStatusChanged only on a real change, so assigning the same state twice
	/// fires nothing.
	/// </summary>
	public ConnectionStatus Status
	{
		get => _status;
		private set
		{
			if (value == _status) return;
			_status = value;
			OnStatusChanged?.Invoke(this, _status);
		}
	}

	/// <summary>
	/// Collapses the detailed state into three buckets; any status not listed here, such as
	/// Disabled, throws InvalidOperationException.
	/// </summary>
	public ExchangeStatus ShortStatus => Status switch
	{
		ConnectionStatus.None or
			ConnectionStatus.Disconnected or
			ConnectionStatus.Disposed => ExchangeStatus.Disconnected,

		ConnectionStatus.Connected => ExchangeStatus.Connected,

		ConnectionStatus.Connecting or
			ConnectionStatus.Disconnecting or
			ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,

		_ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
	};

	/// <summary>
	/// Caps streams per watchlist socket: SubscribeWatchlist flushes a batch when it reaches this
	/// count and only reuses a socket whose current count plus the new batch stays within it.
	/// </summary>
	public int MaxSymbolSubscribedCount => 512;

	public bool IsBanned { get; set; }
	public bool KlinesHasCloseState => true;
	public bool CacheSavingEnabled => true;
	public bool HasCombinedDepth => false;
	public string DefaultAsset => "USDT";
	/// <summary>
	/// Used to filter incoming symbols in AddSymbols and the storage queries, and to tag log
	/// entries.
	/// </summary>
	private static SymbolType SymbolType => SymbolType.Spot;
	/// <summary>
	/// Delegates to the exchange's provider for the requested type; the three-argument
	/// KlineIntervalEquals goes through it.
	/// </summary>
	public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

	/// <summary>
	/// Watchlist ticker sockets, each carrying up to MaxSymbolSubscribedCount symbol streams.
	/// </summary>
	private readonly List<WatchlistWebSocketWrapper> _allWatchlistWebsocket = [];
	/// <summary>
	/// One combined socket per symbol, found by OwnerHash equal to the symbol's hash code.
	/// </summary>
	private readonly List<CombinedWebSocketWrapper> _spotCombinedWebsocketWrappers = [];
	/// <summary>
	/// One trade-stream socket per pre-trading symbol, removed once its first trade arrives.
	/// </summary>
	private readonly List<ListingWebSocketWrapper> _listingWebSocketWrappers = [];
	/// <summary>
	/// Guards all three socket lists; every add, remove and lookup on them runs inside this lock.
	/// </summary>
	private readonly Lock _socketLocker = new();

	private readonly HttpMessageHandler _messageHandler;
	/// <summary>
	/// Passed only to listing sockets; combined and watchlist sockets connect with 0.
	/// </summary>
	private readonly int _reconnectTimeoutInSec;
	private AsterBaseRestService _restService;
	private ConnectionStatus _status = ConnectionStatus.Disconnected;
	/// <summary>
	/// Owned by StartPing and StopPing; a null source means no ping loop is meant to run.
	/// </summary>
	private CancellationTokenSource _linkedPingTokenSource;
	private Task _runPingTask;
	/// <summary>
	/// Set after the first successful symbol download in ConnectAsync, so later reconnects skip
	/// that download.
	/// </summary>
	private bool _isExchangeInfoWasDownloaded;

	/// <summary>
	/// The handler is optional; when it or a proxy is present, CreateRestService passes true as the
	/// REST service's third argument. Credential starts null because every request here goes
	/// through SendPublicAsync.
	/// </summary>
	public AsterSpotMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler handler = null)
	{
		Type = type;
		Exchange = exchange;
		Credential = null;

		_messageHandler = handler;
		_reconnectTimeoutInSec = 100;
	}

	/// <summary>
	/// Fixed values returned for every symbol, independent of its name or status.
	/// </summary>
	public int StartDayTimeframe(Symbol symbol) => 0;
	public long StartWeekTimeframe(Symbol symbol) => 345600L;

	public OrderBook CreateOrderBook(Symbol symbol) => new AsterOrderBook(symbol);
	/// <summary>
	/// The same limit of 1000 serves as the per-request "limit" parameter and as the chunk size in
	/// RequestKlines.
	/// </summary>
	public int KlinesCountLimit(KlineIntervalType interval) => 1000;

	/// <summary>
	/// Counts matching spot symbols first so the array has the exact size, then fills it in a
	/// second pass. Each added symbol is a fresh Symbol built from the name, this exchange's type
	/// and the symbol type, mapped from the input and initialized with this provider. Example:
	/// three inputs with two spot symbols give an array of two; no spot symbols returns before
	/// storage is touched.
	/// </summary>
	public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
	{
		int addCount = 0;

		foreach (Symbol symbol in addList)
		{
			if (symbol.Type != SymbolType) continue;

			addCount++;
		}

		if (addCount == 0) return;

		Symbol[] add = new Symbol[addCount];

		int addIndex = 0;

		for (int i = 0; i < addList.Count; i++)
		{
			Symbol symbol = addList[i];

			if (symbol.Type != SymbolType) continue;

			// A new object rather than the caller's, so storage holds instances bound to this
			// provider.
			Symbol tmp = new(symbol.Name, Exchange.Type, symbol.Type);
			symbol.Map(tmp);
			tmp.Initialize(this);

			add[addIndex++] = tmp;
		}

		Storage.AddRange(add, SymbolType, insertMode);
	}

	/// <summary>
	/// Returns false without work when already Connected or Disabled; every failure path ends in
	/// Disconnected and false.
	/// </summary>
	public async Task<bool> ConnectAsync(CancellationTokenSource cancellationTokenSource = null)
	{
		if (Status == ConnectionStatus.Connected || Status == ConnectionStatus.Disabled) return false;

		Status = ConnectionStatus.Connecting;

		try
		{
			// A previous session's REST service is disposed before the replacement is built, so
			// reconnecting never keeps two clients.
			_restService?.Dispose();
			_restService = CreateRestService();

			// The server time call doubles as a reachability check and the first clock-offset
			// sample; null means the exchange could not be reached.
			long? serverTime = await GetServerTimeAsync().ConfigureAwait(false);

			if (!serverTime.HasValue)
			{
				Status = ConnectionStatus.Disconnected;
				return false;
			}

			// Symbols are downloaded here only when they were not loaded from gRPC and this
			// provider has not downloaded them before.
			if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_isExchangeInfoWasDownloaded)
			{
				bool isLoaded = await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false);

				if (!isLoaded)
				{
					Status = ConnectionStatus.Disconnected;
					return false;
				}

				_isExchangeInfoWasDownloaded = true;
			}

			// Status must be Connected before SubscribeListing runs, because SubscribeListing
			// refuses to subscribe in any other state.
			Status = ConnectionStatus.Connected;

			await StartPing().ConfigureAwait(false);

			OnConnect?.Invoke(this, EventArgs.Empty);

			// Pre-trading symbols get a listing socket so that their first trade flips them to
			// Trading in ProcessListingMessage.
			SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

			// While the symbols manager is not connected, the result of one more symbol download
			// becomes the connect result.
			if (TradingCore.SymbolsManager.State != ConnectionStatus.Connected)
			{
				return await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
			}

			return true;
		}
		catch (DefaultRestException ex)
		{
			// REST errors go to the exception's own handler rather than the log used for other
			// failures.
			ex.ProcessException(Exchange.Type, SymbolType);

			Status = ConnectionStatus.Disconnected;
			return false;
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: ex);

			Status = ConnectionStatus.Disconnected;
			return false;
		}
	}

	/// <summary>
	/// Returns false when already Disconnected. Ping stops first so the loop cannot hit the REST
	/// service after it is disposed, then every socket is closed and the lists cleared. On an
	/// exception Status stays Disconnecting and OnDisconnect is not raised.
	/// </summary>
	public async Task<bool> DisconnectAsync()
	{
		if (Status == ConnectionStatus.Disconnected) return false;

		Status = ConnectionStatus.Disconnecting;

		try
		{
			await StopPing().ConfigureAwait(false);
			await UnsubscribeAllAsync().ConfigureAwait(false);
			// Cleared only after UnsubscribeAllAsync, which closes and disposes the wrappers from
			// snapshot copies of these lists.
			lock (_socketLocker)
			{
				_spotCombinedWebsocketWrappers.Clear();
				_allWatchlistWebsocket.Clear();
				_listingWebSocketWrappers.Clear();
			}
			_restService?.Dispose();
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, SymbolType, Type, exception: ex);
			return false;
		}

		Status = ConnectionStatus.Disconnected;
		OnDisconnect?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>
	/// A second call finds Status Disconnected and returns at once.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		await DisconnectAsync().ConfigureAwait(false);
	}

	public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource cancellationTokenSource = null)
	{
		// Copied into a local so a concurrent reconnect that replaces the field cannot swap the
		// client mid-call.
		AsterBaseRestService restService = _restService;
		if (restService is null || restService.IsDisposed)
		{
            return [];
        }


        try
		{
			using CancellationTokenSource linkedCancellationTokenSource = cancellationTokenSource == null ? new() :
				CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

			// The caller's token, when given, is linked in and the whole call is capped at 120
			// seconds.
			linkedCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
			AsterSpotExchangeInfo spotExchangeInfo = await restService.SendPublicAsync<AsterSpotExchangeInfo>("/api/v3/exchangeInfo",
				HttpMethod.Get, linkedCancellationTokenSource.Token).ConfigureAwait(false);

			// Every mapped symbol is initialized with this provider before being returned; any
			// failure is logged and yields an empty list.
			List<Symbol> symbols = AsterSymbolMapper.ToSymbols(spotExchangeInfo, Exchange);

			symbols.ForEach(InitializeSymbol);
			return symbols;
		}
		catch (DefaultRestException ex)
		{
			ex.ProcessException(Exchange.Type, SymbolType.Spot, out DateTime? _);
			ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType.Spot, "MarketData", exception: ex);
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType.Spot, "MarketData", exception: ex);
		}
		return [];
	}
	
	public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
	{
		return this[type].KlineIntervalEquals(klineInterval, timeFrame);
	}

	public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
	{
		return klineInterval == timeFrame;
	}
	void IMarketDataProvider.SaveToDB(ExchangeDBContext context) { }
	void IMarketDataProvider.LoadFromDB(ExchangeDBContext context) { }
	/// <summary>
	/// Splits [start, end] into windows of KlinesCountLimit candles, fetches all windows in
	/// parallel, retries failed ones, streams each window to asyncUpdateKlines newest first, and
	/// returns everything received in chronological order.
	/// </summary>
	public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken,
		Action<Kline[], bool> asyncUpdateKlines)
	{
		// The interval's numeric value is treated as seconds (ivMs multiplies it by 1000), so
		// values below 60 return an empty result without a request.
		if ((int)intervalType < 60)
		{
			return new()
			{
				Klines = [],
				IntervalType = intervalType
			};
		}

		// Banned or non-trading symbols get a default KlineData whose interval is not set.
		if (IsBanned || symbol.Status != TradeStatus.Trading) return new();

		CancellationToken ct = cancellationToken ?? CancellationToken.None;
		ct.ThrowIfCancellationRequested();

		// Milliseconds covered by one request. Example: interval value 60 gives 60 × 1000 × 1000 =
		// 60,000,000 ms.
		long ivMs = (int)intervalType * (long)KlinesCountLimit(intervalType) * 1000;

		// Example: start 0, end 150,000,000 with the window above gives ceiling(2.5) = 3 chunks,
		// the last clamped to end; end at or before start gives 0 and an empty result.
		int chunkCount = (int)Math.Ceiling((decimal)(end - start) / ivMs);

		if (chunkCount <= 0)
		{
			return new()
			{
				Klines = [],
				IntervalType = intervalType
			};
		}

		TaskCompletionSource<AsterKlineData>[] chunkTasks = new TaskCompletionSource<AsterKlineData>[chunkCount];
		for (int i = 0; i < chunkCount; i++)
		{
			// RunContinuationsAsynchronously keeps the awaiting loop below from running inline on
			// the fetch task that completes the source.
			chunkTasks[i] = new(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		AsterKlineData klineData = new();
        int maxRetries = 10;
        List<AsterKlineItem>[] receivedKlines = new List<AsterKlineItem>[chunkCount];

		for (int i = 0; i < chunkCount; i++)
		{
			int chunkIndex = i;
			long chunkStart = start + ivMs * chunkIndex;
			long chunkEnd = Math.Min(end, chunkStart + ivMs);

			// Fire-and-forget fetches; each one completes its slot with data, with null on failure
			// or on cancellation not caused by the caller (such as the internal 15-second
			// timeout), and as cancelled only when the caller's token fired.
			_ = Task.Run(async () =>
			{
                try
				{
					AsterKlineData data = await RequestKlinesInternalAsync(symbol, intervalType, chunkStart, chunkEnd, ct).ConfigureAwait(false);
					chunkTasks[chunkIndex].TrySetResult(data);
				}
				catch (OperationCanceledException)
				{
					if (!ct.IsCancellationRequested)
					{
						chunkTasks[chunkIndex].TrySetResult(null);
						return;
					}

					chunkTasks[chunkIndex].TrySetCanceled(ct);
				}
				catch
				{
					chunkTasks[chunkIndex].TrySetResult(null);
				}
			});
		}

		try
		{
			// Chunks are awaited from the highest index down, so the callback receives the most
			// recent window first.
			for (int i = chunkCount - 1; i >= 0; i--)
			{
				ct.ThrowIfCancellationRequested();

				List<AsterKlineItem> chunkKlines = null;
				AsterKlineData chunk = await chunkTasks[i].Task.ConfigureAwait(false);

				if (chunk != null) chunkKlines = chunk.KlineData;

				// Only a null chunk is retried, up to 10 times with delays of 100, 200 … 1000 ms
				// (5.5 s in total), stopping early once IsBanned is set; the retry recomputes the
				// same window bounds.
				if (chunk is null)
				{
					for (int retryCount = 0; retryCount < maxRetries && !IsBanned; retryCount++)
					{
						ct.ThrowIfCancellationRequested();

						await Task.Delay(100 * (retryCount + 1), ct).ConfigureAwait(false);

						long chunkStart = start + ivMs * i;
						long chunkEnd = Math.Min(end, chunkStart + ivMs);

						AsterKlineData retryChunk = await RequestKlinesInternalAsync(symbol, intervalType, chunkStart, chunkEnd, ct).ConfigureAwait(false);

						if (retryChunk?.KlineData is not null)
						{
							chunkKlines = retryChunk?.KlineData;
							break;
						}
					}
				}

				if (chunkKlines is not null)
				{
					receivedKlines[i] = chunkKlines;

					// Each chunk is converted on its own and passed with false as the second
					// argument; the final merged result is only returned.
					if (asyncUpdateKlines is not null)
					{
						AsterKlineData data = new();
						data.KlineData.AddRange(chunkKlines);
						KlineData tmpKlines = data.ToKlines();
						tmpKlines.IntervalType = intervalType;
						asyncUpdateKlines(tmpKlines.Klines.ToArray(), false);
					}

					chunkKlines = null;
				}
			}
		}
		catch (InvalidSymbolStatusException)
		{
			return new();
		}
		catch (OperationCanceledException)
		{
			return new()
			{
				Klines = [],
				IntervalType = intervalType
			};
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, exception: ex);
		}
		finally
		{
			// Chunks are concatenated in index order, which is ascending time; chunks that never
			// arrived leave gaps rather than failing the call.
			for (int i = 0; i < chunkCount; i++)
			{
				if (receivedKlines[i] is not null)
				{
					klineData.KlineData.AddRange(receivedKlines[i]);
				}
			}
		}

		KlineData finalKlines = klineData.ToKlines();
		finalKlines.IntervalType = intervalType;
		return finalKlines;
	}

	/// <summary>
	/// Returns null when the REST service is missing or disposed, on timeout or cancellation, and
	/// on logged failures; a successful reply clears IsBanned.
	/// </summary>
	private async Task<AsterKlineData> RequestKlinesInternalAsync(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken)
	{
		if (_restService?.IsDisposed ?? true)
		{
			return null;
		}

		try
		{
			Dictionary<string, object> args = new(StringComparer.Ordinal)
			{
				{ "symbol", symbol.Name },
				{ "interval", AsterEnumConverters.ConvertToKlineIntervalType(intervalType).GetEnumMemberValue() },
				{ "limit", KlinesCountLimit(intervalType) }
			};

			// Zero bounds are left out of the query rather than sent.
			if (start != 0) args.Add("startTime", start);
			if (end != 0) args.Add("endTime", end);

			CancellationToken ct = cancellationToken ?? CancellationToken.None;

			using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(15));
			using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
			AsterKlineData klineData = await _restService.SendPublicAsync<AsterKlineData>("/api/v3/klines", HttpMethod.Get, linkedCts.Token, args).ConfigureAwait(false);

			IsBanned = false;
			return klineData;
		}
		catch (OperationCanceledException)
		{
			return null;
		}
		catch (DefaultRestException ex)
		{
			// API error code -1122 becomes InvalidSymbolStatusException so RequestKlines can
			// abandon the symbol; every other REST error is handled by the exception itself.
			if (ex.ApiException != null && ex.ApiException.Code == -1122)
			{
				throw new InvalidSymbolStatusException();
			}

			ex.ProcessException(Exchange.Type, SymbolType.Spot);
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType.Spot, "MarketData", exception: ex);
		}
		return null;
	}

	/// <summary>
	/// Skipped while banned; a received snapshot is forced into the symbol's order book before
	/// processing starts. Returns false when no snapshot came back.
	/// </summary>
	public async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
	{
		if (IsBanned) return false;

		AsterSpotOrderBook spotOrderBook = await GetSpotOrderBook(symbol).ConfigureAwait(false);
		if (spotOrderBook != null)
		{
			OrderBookUpdate orderBookUpdate = spotOrderBook.ToOrderBookUpdate(symbol);
			symbol.OnForceOrderBookUpdate(orderBookUpdate);
			symbol.OrderBook.StartProcess();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Requests 1000 depth levels with a 15-second cap and no caller token; returns null when the
	/// REST service is unusable or on any failure.
	/// </summary>
	private async Task<AsterSpotOrderBook> GetSpotOrderBook(Symbol symbol)
	{
		if (_restService?.IsDisposed ?? true)
		{
			return null;
		}

		try
		{
			Dictionary<string, object> args = new(StringComparer.Ordinal)
			{
				{ "symbol", symbol.Name },
				{ "limit", 1000 }
			};

			using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(15));

			AsterSpotOrderBook spotOrderBook = await _restService.SendPublicAsync<AsterSpotOrderBook>("/api/v3/depth", HttpMethod.Get,
				timeoutCts.Token, args).ConfigureAwait(false);

			IsBanned = false;
			return spotOrderBook;
		}
		catch (DefaultRestException ex)
		{
			ex.ProcessException(Exchange.Type, SymbolType.Spot);
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOrderBookFailed, Type, SymbolType.Spot, "MarketData", exception: ex);
		}
		return null;
	}

	/// <summary>
	/// Fetches up to 1000 aggregated trades and converts them one to one into ticks; an unusable
	/// REST service or any failure yields an empty array.
	/// </summary>
	public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
	{
		if (_restService?.IsDisposed ?? true)
		{
            return [];
        }

        try
		{
			Dictionary<string, object> args = new(StringComparer.OrdinalIgnoreCase)
			{
				{ "symbol", symbol.Name },
				{ "limit", 1000 }
			};

			CancellationToken ct = cancellationToken ?? CancellationToken.None;

			using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(15));
			using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
			AsterTrade[] trades = await _restService.SendPublicAsync<AsterTrade[]>("/api/v3/aggTrades",
				HttpMethod.Get, linkedCts.Token, args).ConfigureAwait(false);

			IsBanned = false;

			Tick[] ticks = new Tick[trades.Length];

			for (int i = 0; i < trades.Length; i++)
			{
				ticks[i] = trades[i].ToTick(symbol);
			}

			return ticks;
		}
		catch (DefaultRestException ex)
		{
			ex.ProcessException(Exchange.Type, SymbolType.Spot, out DateTime? _);
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, exception: ex);
		}
		return [];
	}

	/// <summary>
	/// Opens one socket per symbol on the raw trade stream with the lowercased name and the longer
	/// reconnect timeout; symbols already subscribed are skipped, and messages go to
	/// ProcessListingMessage.
	/// </summary>
	public void SubscribeListing(List<Symbol> symbols)
	{
		if (Status != ConnectionStatus.Connected)
		{
			ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Trades, Type, SymbolType.Spot);
			return;
		}

		string streamName = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Trades));

		using (_socketLocker.EnterScope())
		{
			foreach (Symbol symbol in symbols)
			{
				string listingUrl = AsterMarketDataProviderHelper.FormatRawEndPointUrl(AsterConsts.DefaultSpotSocketUrl, symbol.Name.ToLowerInvariant(), streamName);
				int symbolHash = symbol.GetHashCode();

				ListingWebSocketWrapper socketWrapper = _listingWebSocketWrappers.Find(x => x.Contains(symbolHash));
				if (socketWrapper != null && socketWrapper.IsSubscribed(symbolHash)) continue;

				WatchlistSocketSubscriptionArgs args = new(symbolHash, $"{symbol.Name.ToLowerInvariant()}{streamName}");
				AsterSocketRequest request = CreateSocketRequest("SUBSCRIBE", args.Args);

				socketWrapper = new();
				_listingWebSocketWrappers.Add(socketWrapper);
				socketWrapper.Connect(listingUrl, [request], [symbolHash], Proxy, SocketOnMessageReceived, _reconnectTimeoutInSec);
			}
		}
	}

	/// <summary>
	/// A snapshot is requested only when the order book flag is asked for and no combined socket
	/// for this symbol already carries it.
	/// </summary>
	public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
	{
		bool requestSnapshot = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);

		if (requestSnapshot)
		{
			using (_socketLocker.EnterScope())
			{
				foreach (CombinedWebSocketWrapper socketWrapper in _spotCombinedWebsocketWrappers)
				{
					if (socketWrapper.OwnerHash == symbol.GetHashCode() && socketWrapper.Contains(SubscriptionType.OrderBook))
					{
						requestSnapshot = false;
						break;
					}
				}
			}
		}

		bool subscribed = await SubscribeToWebsocketAsync(symbol, subscriptionParams, (socket, data, receivedAtMs) =>
		{
			ProcessCombinedMessage(data, symbol, receivedAtMs);
		}).ConfigureAwait(false);

		// Also runs whenever the order book is not yet processing; StartProcess is called even if
		// the snapshot request failed.
		if (requestSnapshot || !symbol.OrderBook.IsProcessing)
		{
			await RequestOrderBookSnapshot(symbol).ConfigureAwait(false);
			symbol.OrderBook.StartProcess();
		}

		return subscribed;
	}

	/// <summary>
	/// Stopping the order book runs under the socket lock after the unsubscribe; the result is
	/// wrapped in a completed task.
	/// </summary>
	public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
	{
		bool unsubscribed = UnsubscribeFromWebsocket(symbol, subscriptionParams);

		using (_socketLocker.EnterScope())
		{
			BaseRootMarketDataProvider.StopOrderbook(_spotCombinedWebsocketWrappers, symbol, subscriptionParams.Type);
		}

		return Task.FromResult(unsubscribed);
	}

	public void UnsubscribeListing(Symbol symbol)
	{
		using (_socketLocker.EnterScope())
		{
			// Despite its name this holds the trade stream suffix, not a URL.
			string listingUrl = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Trades));
			int symbolHash = symbol.GetHashCode();

			ListingWebSocketWrapper socketWrapper = _listingWebSocketWrappers.Find(item => item.Contains(symbolHash));
			// Nothing is sent unless a wrapper holds the symbol and IsUnsubscribed returns true
			// for it.
			if (socketWrapper == null || !socketWrapper.IsUnsubscribed(symbolHash)) return;

			AsterSocketRequest request = CreateSocketRequest("UNSUBSCRIBE", [$"{symbol.Name.ToLowerInvariant()}{listingUrl}"]);

			// The listing socket serves only this symbol, so after the UNSUBSCRIBE it is
			// disconnected, dropped from the list and disposed.
			socketWrapper.Unsubscribe(request);
			socketWrapper.Disconnect();
			_listingWebSocketWrappers.Remove(socketWrapper);
			socketWrapper.Dispose();
		}
	}

	/// <summary>
	/// Batches ticker streams per socket. Example: 1,100 new symbols fill two batches of 512, each
	/// opening a new socket, and the remaining 76 join a connected socket with room for them or
	/// open another. Symbols already subscribed are skipped; the two flags are not used here.
	/// </summary>
	public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
	{
		if (Status != ConnectionStatus.Connected)
		{
			ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType.Spot);
			return;
		}

		List<WatchlistSocketSubscriptionArgs> spotSocketSubscriptionArgs = new(MaxSymbolSubscribedCount);
		string url = AsterMarketDataProviderHelper.FormatSubscriptionEndPointUrl(AsterConsts.DefaultSpotSocketUrl);

		string subscriptionArgsStr = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Tickers));

		using (_socketLocker.EnterScope())
		{
			foreach (Symbol symbol in symbols)
			{
				int symbolHash = symbol.GetHashCode();

				WatchlistWebSocketWrapper spotWatchlistSocketWrapper = _allWatchlistWebsocket.Find(x => x.Contains(symbolHash));
				if (spotWatchlistSocketWrapper != null && spotWatchlistSocketWrapper.IsSubscribed(symbolHash)) continue;

				spotSocketSubscriptionArgs.Add(new WatchlistSocketSubscriptionArgs(symbolHash, $"{symbol.Name.ToLowerInvariant()}{subscriptionArgsStr}"));

				if (spotSocketSubscriptionArgs.Count == MaxSymbolSubscribedCount)
				{
					AsterSocketRequest spotRequest = CreateSocketRequest("SUBSCRIBE",
						spotSocketSubscriptionArgs.Select(x => x.Args).ToArray());

					spotWatchlistSocketWrapper = new();
					_allWatchlistWebsocket.Add(spotWatchlistSocketWrapper);
					spotWatchlistSocketWrapper.Connect(url, [spotRequest],
						spotSocketSubscriptionArgs.Select(x => x.SymbolHash), Proxy, (socket, data, receivedAtMs) =>
						{
							// Messages without a stream value are ignored; the ticker is pushed to
							// the symbol the mapper resolves, not to a captured symbol.
							ReadOnlySpan<byte> streamValue = AsterMarketDataProviderHelper.ExtractStreamValue(data);

							if (streamValue.Length == 0) return;

							AsterSocketAggregatedMessage<AsterTickerMessage> message = JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterTickerMessage>>(ref data);
							if (message?.Data != null)
							{
								Ticker? ticker = message.Data.ToTicker(Exchange, SymbolType.Spot);

								if (ticker.HasValue)
								{
									ticker.Value.Symbol.OnTickersUpdate(ticker.Value);
								}
							}
						}, 0);
					spotSocketSubscriptionArgs.Clear();
				}
			}

			if (spotSocketSubscriptionArgs.Count > 0)
			{
				AsterSocketRequest spotRequest = CreateSocketRequest("SUBSCRIBE",
					spotSocketSubscriptionArgs.Select(x => x.Args).ToArray());

				// Reuse needs a connected socket whose subscription count plus this batch stays
				// within the cap.
				WatchlistWebSocketWrapper spotWatchlistSocketWrapper = _allWatchlistWebsocket.Find(x => x.WebSocket != null && x.WebSocket.Status == ConnectionStatus.Connected &&
							!(x.SubscriptionsCount + spotSocketSubscriptionArgs.Count > MaxSymbolSubscribedCount));

				if (spotWatchlistSocketWrapper == null)
				{
					spotWatchlistSocketWrapper = new();
					_allWatchlistWebsocket.Add(spotWatchlistSocketWrapper);
					spotWatchlistSocketWrapper.Connect(url, [spotRequest],
						spotSocketSubscriptionArgs.Select(x => x.SymbolHash), Proxy, (socket, data, receivedAtMs) =>
						{
							ReadOnlySpan<byte> streamValue = AsterMarketDataProviderHelper.ExtractStreamValue(data);

							if (streamValue.Length == 0) return;

							AsterSocketAggregatedMessage<AsterTickerMessage> message = JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterTickerMessage>>(ref data);
							if (message?.Data != null)
							{
								Ticker? ticker = message.Data.ToTicker(Exchange, SymbolType.Spot);

								if (ticker.HasValue)
								{
									ticker.Value.Symbol.OnTickersUpdate(ticker.Value);
								}
							}
						}, 0);
				}
				else
				{
					foreach (WatchlistSocketSubscriptionArgs args in spotSocketSubscriptionArgs)
					{
						spotWatchlistSocketWrapper.IsSubscribed(args.SymbolHash);
					}
					// An existing socket gets the whole remainder as one SUBSCRIBE request.
					spotWatchlistSocketWrapper.Subscribe(spotRequest);
				}
			}
		}
	}

	public async Task<bool> UnsubscribeAllAsync()
	{
		List<BaseWebSocketWrapper> combined;
		List<BaseWebSocketWrapper> watchlist;
		List<BaseWebSocketWrapper> listing;

		// The lists are copied under the lock and closed outside it, since a Lock scope cannot
		// span an await.
		using (_socketLocker.EnterScope())
		{
			combined = new(_spotCombinedWebsocketWrappers);
			watchlist = new(_allWatchlistWebsocket);
			listing = new(_listingWebSocketWrappers);
		}

		await Task.WhenAll([
			..combined.Select(webSocket => CloseWebsocketAsync(webSocket, true)),
			..watchlist.Select(webSocket => CloseWebsocketAsync(webSocket, false)),
			..listing.Select(webSocket => CloseWebsocketAsync(webSocket, false))])
			.ConfigureAwait(false);

		return false;
	}

	/// <summary>
	/// Groups stream names by socket so each socket receives a single UNSUBSCRIBE. For each symbol
	/// the first socket containing it decides: if IsUnsubscribed returns false the symbol is
	/// skipped.
	/// </summary>
	public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
	{
		using (_socketLocker.EnterScope())
		{
			string subscriptionArgsStr = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Tickers));
			Dictionary<WatchlistWebSocketWrapper, List<string>> socketsArgs = new(_allWatchlistWebsocket.Count);

			foreach (Symbol symbol in symbols)
			{
				int symbolHash = symbol.GetHashCode();

				foreach (WatchlistWebSocketWrapper socketWrapper in _allWatchlistWebsocket)
				{
					if (!socketWrapper.Contains(symbolHash)) continue;
					if (!socketWrapper.IsUnsubscribed(symbolHash)) break;

					if (!socketsArgs.TryGetValue(socketWrapper, out var value))
					{
						value = new(MaxSymbolSubscribedCount);
						socketsArgs.Add(socketWrapper, value);
					}

					value.Add($"{symbol.Name.ToLowerInvariant()}{subscriptionArgsStr}");
					break;
				}
			}

			foreach (KeyValuePair<WatchlistWebSocketWrapper, List<string>> entry in socketsArgs)
			{
				AsterSocketRequest request = CreateSocketRequest("UNSUBSCRIBE", entry.Value.ToArray());

				entry.Key.Unsubscribe(request);
				// A socket left without subscriptions is disconnected without awaiting, removed
				// from the list and disposed.
				if (entry.Key.SubscriptionsCount == 0)
				{
					entry.Key.DisconnectWebsocketAsync().AsTask();
					_allWatchlistWebsocket.Remove(entry.Key);
					entry.Key.Dispose();
				}
			}
		}
	}

	/// <summary>
	/// Matches on ServerHashCode against every stored symbol, so each stored symbol scans the whole
	/// remove list; an empty list removes nothing.
	/// </summary>
	public void RemoveSymbols(List<Symbol> removeList)
	{
		Symbol[] symbols = Storage.GetSymbols();

		for (int i = 0; i < symbols.Length; i++)
		{
			Symbol symbol = symbols[i];
			if (!removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode))) continue;

			Storage.Remove(symbol);
		}
	}

	/// <summary>
	/// Measures the round trip to derive a clock offset. Example: sent at 1,000, answered at 1,200
	/// with server time 1,150 → latency 200, client midpoint 1,100, offset 50. Samples with latency
	/// over 500 ms are not recorded, a negative latency returns the time without a sample, and any
	/// failure returns null.
	/// </summary>
	public async Task<long?> GetServerTimeAsync()
	{
		if (_restService is null || _restService.IsDisposed)
		{
			return null;
		}

		long unixBefore = 0;
		
		try
		{
			using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(15));
			unixBefore = TradingCore.GetFastUnixTimeMs();
			AsterServerTime serverTime = await _restService.SendPublicAsync<AsterServerTime>(
				"/api/v3/time",
				HttpMethod.Get,
				timeoutCts.Token).ConfigureAwait(false);
			long unixAfter = TradingCore.GetFastUnixTimeMs();

			long serverUnix = new DateTimeOffset(serverTime.ServerTime).ToUnixTimeMilliseconds();
			long latency = unixAfter - unixBefore;

			if (latency < 0L)
			{
				return serverUnix;
			}

			long clientMidMs = unixBefore + (latency / 2);
			long newOffset = serverUnix - clientMidMs;

			if (latency <= 500)
			{
				TimeSyncer.AddSample(latency, newOffset);
			}

			return serverUnix;
		}
		catch (DefaultRestException ex)
		{
			ex.ProcessException(Exchange.Type, SymbolType, out DateTime? _);
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Exchange.Type, SymbolType, "Market", exception: ex);
		}
		return null;
	}

	/// <summary>
	/// Order book resubscription is not supported here; both overloads report false.
	/// </summary>
	public Task<bool> ResubscribeOrderBookAsync(SymbolType type) => Task.FromResult(false);
	public Task<bool> ResubscribeOrderBookAsync(Symbol symbol) => Task.FromResult(false);

	/// <summary>
	/// DOM depth data is not provided; these three members return null.
	/// </summary>
	public List<DomDepthInfo> GetDomDepthInfos(SymbolType type)
	{
		return null;
	}

	public List<string> GetDomDepthDescriptions(SymbolType type)
	{
		return null;
	}

	public DomDepthInfo GetDomDepthInfo(Symbol symbol)
	{
		return null;
	}

	/// <summary>
	/// Keeps one combined socket per symbol. Each flag in the request becomes its own SUBSCRIBE
	/// unless already subscribed; a new wrapper connects with all of them, an existing one receives
	/// them through Subscribe. The handler is attached only when the wrapper is created.
	/// </summary>
	private Task<bool> SubscribeToWebsocketAsync(Symbol symbol, SubscriptionParams subscriptionParams, ExchangeWebSocket.OnMessageReceivedEventHandler handler)
	{

		if (Status != ConnectionStatus.Connected)
		{
			ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, subscriptionParams.Type, Type, SymbolType.Spot);
			return Task.FromResult(false);
		}

		bool wasCreated = false;

		List<ISocketRequest> newRequests = [];

		using (_socketLocker.EnterScope())
		{
			CombinedWebSocketWrapper socketWrapper = _spotCombinedWebsocketWrappers.Find(item => item.OwnerHash == symbol.GetHashCode());

			if (socketWrapper == null)
			{
				socketWrapper = new(symbol.GetHashCode());
				// Socket state changes surface through OnSocketStatusChanged via this
				// subscription.
				socketWrapper.StatusChanged += ChangeSocketStatus;
				wasCreated = true;

				_spotCombinedWebsocketWrappers.Add(socketWrapper);
			}

			foreach (SubscriptionType subscriptionType in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
			{
				if (socketWrapper.IsSubscribed(subscriptionType)) continue;

				string args = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(subscriptionType));
				string symbolSubscriptionArgs = $"{symbol.Name.ToLowerInvariant()}{args}";

				AsterSocketRequest request = CreateSocketRequest("SUBSCRIBE", symbolSubscriptionArgs);
				newRequests.Add(request);
			}

			if (wasCreated)
			{
				socketWrapper.Connect(AsterMarketDataProviderHelper.FormatSubscriptionEndPointUrl(AsterConsts.DefaultSpotSocketUrl), newRequests, Proxy, handler, 0);
				return Task.FromResult(true);
			}

			socketWrapper.Subscribe(newRequests);
		}

		return Task.FromResult(true);
	}

	/// <summary>
	/// Logs and returns false when the symbol has no combined socket. Only flags for which
	/// IsUnsubscribed returns true are sent as UNSUBSCRIBE; once nothing remains, the wrapper is
	/// detached, disconnected without awaiting, disposed and removed.
	/// </summary>
	private bool UnsubscribeFromWebsocket(Symbol symbol, SubscriptionParams subscriptionParams)
	{

		using (_socketLocker.EnterScope())
		{
			CombinedWebSocketWrapper socketWrapper = _spotCombinedWebsocketWrappers.Find(item => item.OwnerHash == symbol.GetHashCode());

			if (socketWrapper == null)
			{
				ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, subscriptionParams.Type);
				return false;
			}

			foreach (SubscriptionType subscriptionType in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
			{
				if (!socketWrapper.IsUnsubscribed(subscriptionType)) continue;

				string args = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(subscriptionType));
				string symbolSubscriptionArgs = $"{symbol.Name.ToLowerInvariant()}{args}";

				AsterSocketRequest request = CreateSocketRequest("UNSUBSCRIBE", symbolSubscriptionArgs);
				socketWrapper.Unsubscribe(request);
			}

			if (!socketWrapper.HasSubscription)
			{
				socketWrapper.StatusChanged -= ChangeSocketStatus;
				socketWrapper.DisconnectWebsocketAsync().AsTask();
				socketWrapper.Dispose();
				_spotCombinedWebsocketWrappers.Remove(socketWrapper);
			}
		}

		return true;
	}

	/// <summary>
	/// Creates an Aster Socket Requests
	/// </summary>
	/// <param name="method">The method</param>
	/// <param name="args">The arguments for the socket request</param>
	/// <returns>An Aster Socket Requests</returns>
	private static AsterSocketRequest CreateSocketRequest(string method, params object[] args)
	{
		// A fresh Random per call draws the request id, so ids are random rather than sequential.
		Random r = new();
		return new AsterSocketRequest(method, args, r.Next());
	}

	/// <summary>
	/// Forwards each combined socket's state change with the socket as sender.
	/// </summary>
	private void ChangeSocketStatus(object sender, ConnectionStatus status)
	{
		OnSocketStatusChanged?.Invoke(sender, status);
	}

	/// <summary>
	/// Stops a running loop first so only one runs. Every 20 seconds the loop calls
	/// GetServerTimeAsync, which records offset samples; cancellation during the delay ends the
	/// loop, and a failed time request only yields null.
	/// </summary>
	private async Task StartPing()
	{
		if (_runPingTask is not null && !_runPingTask.IsCompleted)
		{
			await StopPing().ConfigureAwait(false);
		}

		_linkedPingTokenSource = new();
		CancellationToken ct = _linkedPingTokenSource.Token;

		_runPingTask = Task.Run(async () =>
		{
			while (!ct.IsCancellationRequested)
			{
				try
				{
					await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
				}
				catch (TaskCanceledException)
				{
					break;
				}

				await GetServerTimeAsync().ConfigureAwait(false);
			}
		});
	}

	/// <summary>
	/// Cancels and drops the token source, then waits at most one second for the loop to end before
	/// forgetting its task either way.
	/// </summary>
	private async Task StopPing()
	{
		if (_linkedPingTokenSource is not null && !_linkedPingTokenSource.IsCancellationRequested)
		{
			await _linkedPingTokenSource.CancelAsync().ConfigureAwait(false);
			_linkedPingTokenSource?.Dispose();
			_linkedPingTokenSource = null;
		}

		if (_runPingTask is not null)
		{
			await Task.WhenAny([
				_runPingTask,
					Task.Delay(1000)
			]).ConfigureAwait(false);

			_runPingTask = null;
		}
	}

	private void InitializeSymbol(Symbol item) => item.Initialize(this);

	/// <summary>
	/// Handler for listing sockets; only the payload is used.
	/// </summary>
	private void SocketOnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
	{
		ProcessListingMessage(data);
	}

	/// <summary>
	/// Dispatches on the ending of the stream name; unknown or missing streams are ignored, and any
	/// exception is logged with the raw UTF-8 payload instead of reaching the socket.
	/// </summary>
	private void ProcessCombinedMessage(ReadOnlySpan<byte> data, Symbol symbol, long receivedAtMs)
	{
		try
		{
			ReadOnlySpan<byte> streamValue = AsterMarketDataProviderHelper.ExtractStreamValue(data);
			if (streamValue.Length == 0)
			{
				return;
			};

			if (streamValue.EndsWith(AsterConsts.OrderBookUrlBytes))
			{
				ProcessOrderBookMessage(data, symbol, receivedAtMs);
			}
			else if (streamValue.EndsWith(AsterConsts.TradeUrlBytes))
			{
				ProcessTradeMessage(data, symbol);
			}
			else if (streamValue.EndsWith(AsterConsts.TickerUrlBytes))
			{
				ProcessTickerMessage(data, symbol);
			}
		}
		catch (Exception ex)
		{
			ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
		}
	}

	/// <summary>
	/// Applies the update, then, when DOM ping display is on, derives latency as arrival time plus
	/// server offset minus exchange timestamp. Example: arrival 10,000, offset 50, timestamp 9,980
	/// → 70 ms. Only positive values are sampled, and every positive sample is recorded regardless
	/// of UI throttling.
	/// </summary>
	private void ProcessOrderBookMessage(ReadOnlySpan<byte> data, Symbol symbol, long receivedAtMs)
	{
		AsterSpotOrderBookMessage spotMessage = JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterSpotOrderBookMessage>>(ref data).Data;

		OrderBookUpdate orderBookUpdate = spotMessage?.ToOrderBookUpdate(symbol);

		if (orderBookUpdate != null)
		{
			symbol.OnOrderBookUpdate(orderBookUpdate);

			if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
			{
				long latency = receivedAtMs + TimeSyncer.OffsetMs - spotMessage.Timestamp;
				if (latency > 0)
				{
					// Use arrival time as "Now" — excludes local pipeline overhead, matches exchange
					long now = receivedAtMs;
					PingHandler.AddMarketSample(symbol, latency);

					if (symbol.IsPingWarmedUp)
					{
						// Fast UI updates after warmup (300ms throttle)
						if (now - symbol.LastPingUIUpdate >= 300)
						{
							TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
							symbol.LastPingUIUpdate = now;
						}
					}
					else
					{
						// Slow UI updates during warmup (5000ms throttle, marks as ready after 2nd success)
						if (now - symbol.LastPingUIUpdate >= 5000)
						{
							// The first throttled pass only stamps the time; the next one at least
							// five seconds later marks warm-up complete.
							if (symbol.LastPingUIUpdate == 0)
							{
								symbol.LastPingUIUpdate = now;
							}
							else
							{
								symbol.IsPingWarmedUp = true;
								symbol.LastPingUIUpdate = now;
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// A raw trade on a listing socket means the symbol has started trading: its listing socket is
	/// closed and a copy with Status Trading replaces the stored symbol through Modify mode.
	/// Unknown symbols are ignored.
	/// </summary>
	private void ProcessListingMessage(ReadOnlySpan<byte> data)
	{
		if (data.Length == 0) return;

		AsterTradeMessage tradeMessage = JsonSerializer.Generic.Utf8.Deserialize<AsterTradeMessage>(ref data);
		if (tradeMessage?.Symbol != null)
		{
			Symbol symbol = Storage[tradeMessage.Symbol, SymbolType.Spot];

			if (symbol != null)
			{
				UnsubscribeListing(symbol);

				Symbol tmp = new(symbol.Name, symbol.Exchange, symbol.Type);
				symbol.Map(tmp);

				tmp.Status = TradeStatus.Trading;
				Storage.AddRange([tmp], SymbolType.Spot, SymbolsStorageInsertMode.Modify);
			}
		}
	}

	/// <summary>
	/// Deserializes the aggregated envelope and pushes one tick to the subscribed symbol; a null
	/// payload produces nothing.
	/// </summary>
	private void ProcessTradeMessage(ReadOnlySpan<byte> data, Symbol symbol)
	{
		AsterTradeMessage tradeMessage = JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterTradeMessage>>(ref data).Data;
		Tick? tick = tradeMessage != null ? tradeMessage.ToTick(symbol) : null;

		if (tick.HasValue)
		{
			symbol.OnTickUpdate(tick.Value);
		}
	}

	/// <summary>
	/// Unlike the watchlist handler, the ticker goes to the subscribed symbol passed in, not to the
	/// symbol the mapper resolves.
	/// </summary>
	private void ProcessTickerMessage(ReadOnlySpan<byte> data, Symbol symbol)
	{
		AsterTickerMessage tickerMessage = JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterTickerMessage>>(ref data).Data;
		Ticker? ticker = tickerMessage != null ? tickerMessage.ToTicker(Exchange, SymbolType.Spot) : null;

		if (ticker.HasValue)
		{
			symbol.OnTickersUpdate(ticker.Value);
		}
	}

	/// <summary>
	/// Builds the HTTP client from the optional handler and proxy; construction errors propagate to
	/// ConnectAsync's catch blocks.
	/// </summary>
	private AsterApiRestService CreateRestService()
	{
		try
		{
			return new AsterApiRestService(HttpUtility.Create(_messageHandler, Proxy), SymbolType.Spot, Proxy != null || _messageHandler != null);
		}
		catch (Exception)
		{
			throw;
		}
	}

	/// <summary>
	/// Detaches the status forwarder only when asked, awaits the disconnect, then disposes the
	/// wrapper.
	/// </summary>
	private async Task CloseWebsocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
	{
		if (unsubscribeStatusChanged)
		{
			webSocket.StatusChanged -= ChangeSocketStatus;
		}
		await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);

		webSocket.Dispose();
	}
}
