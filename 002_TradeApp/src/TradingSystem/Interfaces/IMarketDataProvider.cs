/*
 * Contract for an exchange market-data source. It covers the connection lifecycle with status
 * events, symbol storage, server time sync, watchlist and per-symbol combined subscriptions, order
 * book and kline or tick requests, and database caching. The indexer returns the sub-provider for
 * a symbol type, and ConnectAsync connects all of the sub providers. IMarketDataRootProvider adds
 * the top-level enable flags, proxy change notification and the list of supported symbol types.
 */
using Braroro.Enums;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Trading;
using SpanJson;

namespace TradeApp.TradingSystem.Interfaces;

internal interface IMarketDataProvider : IAsyncDisposable{
	event EventHandler? OnConnect;
	event EventHandler? OnDisconnect;
	/// <summary>
	/// The current status of the cpi database interaction
	/// </summary>
	event EventHandler<ConnectionStatus>? OnStatusChanged;
	event EventHandler<ConnectionStatus>? OnSocketStatusChanged;
	/// <summary>
	/// Going by its name, this is the server time sync period in seconds. As an interface constant
	/// it is the same for every implementation.
	/// </summary>
	public const int TimeSyncIntervalSeconds = 20;
	ExchangeProxy? Proxy{ get; }

	ExchangeCredential Credential{ set; get; }
	ServerTimeSyncer TimeSyncer{ get; }
	IExchange Exchange{ get; }
	ExchangeSymbolStorage Storage{ get; }
	MarketDataProviderType Type{get;}
	ConnectionStatus Status{ get; }
	ExchangeStatus ShortStatus{ get; }
	int MaxSymbolSubscribedCount{ get; }
	bool IsBanned{ get; set; }
	bool KlinesHasCloseState{ get; }
	bool CacheSavingEnabled{ get; }

	string DefaultAsset{ get; }
	bool HasCombinedDepth{ get; }
	/// <summary>
	/// Returns the provider that serves the given symbol type. On a root provider this is how the
	/// sub providers are reached.
	/// </summary>
	IMarketDataProvider this[SymbolType type]{ get; }

	int StartDayTimeframe(Symbol symbol);

	long StartWeekTimeframe(Symbol symbol);

	/// <summary>
	/// Connect all sub providers
	/// </summary>
	Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null);

	Task<bool> DisconnectAsync();
	/// <summary>
	/// Subscribe and unsubscribe take matching flags: funding rate defaults to on and mark price to
	/// off. Pass the same flags to both calls for a given set of symbols.
	/// </summary>
	void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false);
	void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false);
	/// <summary>
	/// Combined updates are keyed by symbol together with SubscriptionParams. Unsubscribing takes
	/// the same pair, and both calls report success as a bool.
	/// </summary>
	Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams);
	Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams);
	void SubscribeListing(List<Symbol> symbols);
	/// <summary>
	/// Going by its name, this is the largest number of klines one request may cover for the given
	/// interval.
	/// </summary>
	int KlinesCountLimit(KlineIntervalType interval);

	void UnsubscribeListing(Symbol symbol);
	Task<bool> UnsubscribeAllAsync();
	Task<bool> RequestOrderBookSnapshot(Symbol symbol);
	Task<bool> ResubscribeOrderBookAsync(SymbolType type);
	Task<bool> ResubscribeOrderBookAsync(Symbol symbol);
	List<DomDepthInfo> GetDomDepthInfos(SymbolType type);
	List<string> GetDomDepthDescriptions(SymbolType type);
	DomDepthInfo? GetDomDepthInfo(Symbol symbol);
	/// <summary>
	/// The range runs from start to end, and the cancellation token is optional. The
	/// asyncUpdateKlines callback, when given, receives an array of klines with a bool.
	/// </summary>
	Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines);
	/// <summary>
	/// The cancellation source defaults to null even though its type is not nullable, so
	/// implementations have to handle a missing source. The returned list may itself be null.
	/// </summary>
	Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource cancellationTokenSource = null);
	Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken);
	/// <summary>
	/// Saving and loading take the same ExchangeDBContext type.
	/// </summary>
	void SaveToDB(ExchangeDBContext context);
	void LoadFromDB(ExchangeDBContext context);
	/// <summary>
	/// Two overloads compare a kline interval with a chart timeframe. This one also takes a symbol
	/// type, so the result can depend on the market.
	/// </summary>
	bool	KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame);
	bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame);
	/// <summary>
	/// insertMode controls how the new symbols enter storage; removal takes only the list.
	/// </summary>
	void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode);
	void RemoveSymbols(List<Symbol> removeList);
	OrderBook CreateOrderBook(Symbol symbol);
}

/// <summary>
/// Root provider that adds enable flags and proxy change events on top of the market-data contract.
/// </summary>
internal interface IMarketDataRootProvider : IMarketDataProvider, IAsyncDisposable{
	event EventHandler? IsUserEnabledChanged;
	event EventHandler? OnProxyChanged;

	/// <summary>
	/// Is a provider disable for a region
	/// </summary>
	bool IsDisabledByRestrictedLocation{ get; set; }

	/// <summary>
	/// Is a provider working ( not DisabledByRestrictedLocation and not banned)
	/// </summary>
	bool IsEnabled{ get; }
	/// <summary>
	/// Is a provider working according to user's settings ( not user's settings are saved in terminal)
	/// </summary>
	bool IsUserEnabled{ get; set; }

	bool HasServerTypes{ get; }

	/// <summary>
	/// The symbol types this root provider offers, each reachable through the indexer.
	/// </summary>
	List<SymbolType> SupportedSymbolType{ get; }
}
