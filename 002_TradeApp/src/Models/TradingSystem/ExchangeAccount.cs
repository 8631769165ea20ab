/*
 * Keeps one connection's account state in concurrent maps: orders, positions, assets, daily
 * trades, deals, financial results and leverage. Changes are broadcast through
 * ProgramCore.BusService to the listener types. Callers feed updates into the Append overloads,
 * which merge them into stored objects, and trades build positions. A position's OnPositionClosed
 * event reaches HandlePositionClosed, which records the deal and its financial result and persists
 * them through AccountCache. LoadFromDB stages cached rows, and RestoreLoaded or
 * RestoreAccountData later rebuild objects for one symbol type once its symbols resolve.
 */
using System.Collections.Concurrent;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Leverages;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Cache;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Messages;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using Braroro.Utils;
using Braroro.Shared.Utils;

namespace TradeApp.Models.TradingSystem;

/// <summary>
/// Основной аккаунт купленной подписки
/// </summary>
class ExchangeAccount(IExchangeUserConnection owner) : IBusSender
{
	#region Свойства

	/// <summary>
	/// Подключение, которому принадлежит аккаунт
	/// </summary>
	public IExchangeUserConnection Owner { get; } = owner;

	/// <summary>
	/// Разрешения для торговли по данной подписке
	/// </summary>
	public TradingPermissionType Permissions { get; set; }

	/// <summary>
	/// Время блокировки действий до/по
	/// </summary>
	public DateTime? RMSBlockedUntil
	{
		get;
		set
		{
			// The setter compares before assigning, so DomViewModel listeners get
			// RMSBlockChangedMessage only on a real change; setting the same time twice sends
			// nothing.
			if (field == value)
			{
				return;
			}

			field = value;

			ProgramCore.BusService.SendMessage(this, typeof(DomViewModel), new RMSBlockChangedMessage());

		}
	}

	/// <summary>
	/// Время блокировки до в виде строки
	/// </summary>
	public string RMSBlockedStr
	{
		get
		{
			// Returns empty both when no block is set and when the block time has already passed,
			// so a stale RMSBlockedUntil shows nothing without being cleared.
			if (RMSBlockedUntil is not { } value || value <= DateTime.UtcNow)
			{
				return string.Empty;
			}

			// The stored value is compared with UtcNow above, so it is treated as UTC and shifted
			// to the configured time zone only for display.
			var time = RMSBlockedUntil.Value.ConvertToUTCTimeZone(ProgramCore.ConfigManager.General.TimeZone);

			return time.ToString("HH:mm (dd.MM.yyyy)", System.Globalization.CultureInfo.CurrentCulture);
		}
	}

	/// <summary>
	/// Текущее плечо по умолчанию
	/// </summary>
	public virtual decimal? DefaultCurrentLeverage => 1;

	/// <summary>
	/// Доступный баланс
	/// </summary>
	public decimal? TotalAvailableUsdBalance { get; set; }

	/// <summary>
	/// Общий баланс
	/// </summary>
	public decimal? TotalUsdBalance { get; set; }

	/// <summary>
	/// Единый баланс
	/// </summary>
	public virtual bool HasUnifiedAccountBalance => false;

	/// <summary>
	/// The trading server sends each closed deal with its result (prop), so a closed position adds no deal of its own.
	/// </summary>
	private protected virtual bool DealsFromServer => false;

	/// <summary>
	/// Являются ли информацией по кредитному плечу пустыми
	/// </summary>
	public bool IsEmptyLeverage => _leverages.IsEmpty;

	#endregion

	#region Закрытые поля

	/// <summary>
	/// Keyed by the exchange order ID with ordinal comparison; Append(Order) drops orders without
	/// one, so every entry has a key.
	/// </summary>
	private readonly ConcurrentDictionary<string, Order> _orders = new(StringComparer.Ordinal);
	/// <summary>
	/// Holds a bag only for symbols whose daily history arrived through UpdateDailyTrades;
	/// Append(Trade) adds to an existing bag but never creates one.
	/// </summary>
	private readonly ConcurrentDictionary<Symbol, ConcurrentBag<Trade>> _dailyTrades = [];
	/// <summary>
	/// Staging maps filled by LoadFromDB. Only their keys are read, and the Restore methods remove
	/// each entry once its symbol resolves to the requested symbol type.
	/// </summary>
	private readonly ConcurrentDictionary<DBTrade, bool> _loadedTrades = [];
	private readonly ConcurrentDictionary<DBFinancialResult, bool> _loadedFinancialResults = [];
	private readonly ConcurrentDictionary<DBDeal, bool> _loadedDeals = [];
	/// <summary>
	/// Keyed by GetAssetKey and compared case-insensitively, so an asset named "usdt" and one named
	/// "USDT" of the same type share one entry.
	/// </summary>
	private readonly ConcurrentDictionary<string, Asset> _assets = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// One position per symbol; Append(Position) and RestoreTrades subscribe each new entry to
	/// OnPositionClosed.
	/// </summary>
	private readonly ConcurrentDictionary<Symbol, Position> _positions = [];
	private readonly ConcurrentBag<FinancialResult> _financialResults = [];
	private readonly ConcurrentBag<Deal> _deals = [];
	private readonly ConcurrentDictionary<Symbol, LeverageInfo> _leverages = [];

	#endregion

	#region Публичные методы

	#region Обновление данных и очистка

	/// <summary>
	/// Добавить/обновить баланс
	/// </summary>
	public void Append(IEnumerable<Asset> assets)
	{
		// Collects the incoming objects that listeners should see: updates, drops to zero, and
		// additions. Only a zero-balance asset that was never stored is left out.
		List<Asset>? changed = [];

		foreach (var asset in assets)
		{
			if (asset is null)
			{
				continue;
			}

			asset.ConnectionId = Owner.ID;

			var isNotEmpty = true;
			var key = GetAssetKey(asset);

			// A zero total on a known asset removes it but still reports it in changed, so
			// listeners learn it fell to zero. A nonzero total is merged with the stored instance
			// through Map, and that instance stays in the map.
			if (_assets.TryGetValue(key, out var existingAsset))
			{
				if (asset.TotalBalance == 0)
				{
					_ = _assets.TryRemove(key, out _);
				}
				else
				{
					asset.Map(existingAsset);
				}
			}
			else if (asset.TotalBalance == 0)
			{
				isNotEmpty = false;
			}
			else
			{
				_ = _assets.TryAdd(key, asset);
			}

			if (isNotEmpty)
			{
				changed.Add(asset);
			}
		}

		// Recomputed even when nothing changed, from all stored assets rather than just this
		// batch.
		UpdateTotalUsdBalance();

		if (changed.Count > 0)
		{
			ProgramCore.BusService.SendMessage(this, typeof(IAssetListener), changed);
		}
	}

	/// <summary>
	/// Обновить объект баланса
	/// </summary>
	public void Append(AssetUpdate assetUpdate)
	{
		if (assetUpdate == null)
		{
			return;
		}

		assetUpdate.ConnectionId = Owner.ID;
		var key = GetAssetKey(assetUpdate.Name, assetUpdate.Type);

		// An unknown asset is created with its available balance equal to the new total. A zero
		// total for an unknown asset returns before any recalculation or message.
		if (!_assets.TryGetValue(key, out var asset))
		{
			if (assetUpdate.NewTotalBalance == 0)
			{
				return;
			}

			asset = new(assetUpdate.Name, assetUpdate.Type, assetUpdate.NewTotalBalance, assetUpdate.NewTotalBalance)
			{
				ConnectionId = Owner.ID,
			};

			_ = _assets.TryAdd(key, asset);
		}
		else
		{
			// A known asset takes the new total outright but moves available by the delta; e.g.
			// available 100 with BalanceChange -30 becomes 70. Reaching a zero total removes it,
			// yet the removed object is still sent below.
			asset.TotalBalance = assetUpdate.NewTotalBalance;
			asset.AvailableBalance += assetUpdate.BalanceChange;

			if (asset.TotalBalance == 0)
			{
				_ = _assets.TryRemove(key, out _);
			}
		}

		UpdateTotalUsdBalance();

		ProgramCore.BusService.SendMessage(this, typeof(IAssetListener), asset);
	}

	/// <summary>
	/// Добавить/обновить ордер
	/// </summary>
	public void Append(Order order)
	{
		// An order without an exchange ID cannot be keyed and is dropped without any message.
		if (order == null || order.ExchangeOrderID == null)
		{
			return;
		}

		order.ExchangeConnectionID = Owner.ID;

		var filledQuantity = 0m;

		if (_orders.TryGetValue(order.ExchangeOrderID, out var existingOrder))
		{
			// The prior executed quantity is read before Map so that the fill check below can tell
			// whether this update added execution.
			filledQuantity = existingOrder.ExecutedQuantity;

			// Rejection toasts fire only for an order already stored; an order first seen as
			// rejected is stored without a toast. Stop orders (StopPrice above zero) get the
			// extended texts and are also logged with their ID and symbol.
			if (order.Status == OrderStatus.Rejected)
			{
				var isStop = order.StopPrice is > 0;

				switch (order.RejectReason)
				{
					case OrderRejectReason.InsufficientBalance:
						ProgramCore.Notifier.PublishToast(isStop
							? AppNotification.ExtendedOrderRejectedInsufficientBalanceForStopToast
							: AppNotification.OrderRejectedInsufficientBalanceToast);

						if (isStop)
						{
							ProgramCore.LogManager.Logging(AppNotification.ExtendedOrderRejectedInsufficientBalanceForStopNotification, order.ExchangeOrderID, order.Symbol);
						}
						break;
					default:
						if (string.IsNullOrWhiteSpace(order.RejectReasonOriginal))
						{
							var notification = isStop ? AppNotification.ExtendedOrderRejectedToast : AppNotification.OrderRejectedToast;

							ProgramCore.Notifier.PublishToast(notification);

							if (isStop)
							{
								ProgramCore.LogManager.Logging(notification, order.ExchangeOrderID, order.Symbol);
							}
						}
						else
						{
							var notification = isStop ? AppNotification.ExtendedOrderRejectedWithReasonToast : AppNotification.OrderRejectedWithReasonToast;

							ProgramCore.Notifier.PublishToast(notification, order.RejectReasonOriginal);

							if (isStop)
							{
								ProgramCore.LogManager.Logging(notification, order.ExchangeOrderID, order.Symbol, order.RejectReasonOriginal);
							}
						}
						break;
				}
			}

			order.Map(existingOrder);
		}
		else
		{
			_ = _orders.TryAdd(order.ExchangeOrderID, order);
		}

		// Sent for every accepted update, routed by the symbol's hash, before the trigger check.
		ProgramCore.BusService.SendMessage(this, typeof(IOrderListener), order, order.Symbol.GetHashCode());

		// Trigger orders get the bus message but never execution notifications.
		if (order.IsTrigger)
		{
			return;
		}

		// Example: stored executed 2 and an update reporting 5 of 10, not Filled, fires a partial
		// notification if that is enabled. A later update at 10 and Filled fires the executed
		// notification. A repeat at 5 fires nothing because execution did not grow.
		var executedQuantityChanged = order.ExecutedQuantity > filledQuantity;

		if (order.Status == OrderStatus.Filled && executedQuantityChanged)
		{
			ProgramCore.NotificationProvider.TriggerOrderExecutedNotification(order);
		}
		else if (order.Status != OrderStatus.Filled
			&& executedQuantityChanged
			&& order.ExecutedQuantity > 0
			&& order.ExecutedQuantity < order.Quantity
			&& ProgramCore.ConfigManager.Notifications.IsOrderPartialExecutionNotificationEnabled)
		{
			ProgramCore.NotificationProvider.TriggerOrderExecutedNotification(order);
		}
	}

	/// <summary>
	/// Добавить/обновить позицию
	/// </summary>
	public void Append(Position? position, bool isNew = false)
	{
		if (position == null)
		{
			return;
		}

		// A known symbol keeps its stored position, merged via Map, and is never reported as new
		// even if the caller passed isNew. Only a first-seen position gets the close handler, so
		// each position is subscribed once.
		if (_positions.TryGetValue(position.Symbol, out var existPosition))
		{
			position.Map(existPosition);

			isNew = false;
		}
		else
		{
			position.OnPositionClosed += HandlePositionClosed;

			_positions.TryAdd(position.Symbol, position);
		}

		position.IsClosing = false;

		//если позиция закрыта, то все равно обновим объект (закроется он только тогда, когда закроется по нему сделка)
		ProgramCore.BusService.SendMessage(this, typeof(IPositionListener), new PositionChangedMessage(position) { IsNew = isNew }, position.Symbol.GetHashCode());
	}

	/// <summary>
	/// Изменить объект позиции (создать, если такой нет)
	/// </summary>
	public void Append(Trade trade, string? exchangeOrderID, string? clientOrderID)
	{
		if (trade == null)
		{
			return;
		}

		// GetPosition also drops a closed stored position, so a trade after a full close starts a
		// fresh Position.
		var currentPosition = GetPosition(trade.Symbol);

		Position position;
		bool reverse;

		if (currentPosition is null)
		{
			position = new(trade.Symbol);
			reverse = false;
		}
		else
		{
			position = currentPosition;

			// Reversal compares the sign before and after the signed trade. Holding 5 and selling
			// 8 gives Sign(-3) = -1 against 1, so reverse is true. Selling exactly 5 also gives
			// true, since Sign(0) = 0 differs from 1.
			var quantity = trade.Side == OrderSide.Buy ? trade.Quantity : -trade.Quantity;
			var newSign = Math.Sign(position.Quantity + quantity);
			reverse = !(newSign == Math.Sign(position.Quantity));
		}

		position.AddTrade(trade, clientOrderID);

		// Open spot positions store their newest trade through AccountCache; a trade that leaves
		// the position closed is not saved.
		if (position.Symbol.Type == SymbolType.Spot && !position.IsClosed)
		{
			AccountCache.SaveTrade(Owner, position.Trades[^1]);
		}

		// A position created above is registered here. Registration subscribes its close handler
		// and sends a PositionChangedMessage flagged IsNew ahead of the change message below.
		if (!_positions.ContainsKey(position.Symbol))
		{
			Append(position, true);
		}

		position.IsClosing = false;

		LogPositionChanged(position, trade, exchangeOrderID, clientOrderID);

		ProgramCore.BusService.SendMessage(this, typeof(IPositionListener), new PositionChangedMessage(position) { IsReversed = reverse }, position.Symbol.GetHashCode());

		// Daily trade listeners are told only when this symbol's history bag already exists.
		if (_dailyTrades.TryGetValue(trade.Symbol, out var tradesBag))
		{
			tradesBag.Add(trade);

			ProgramCore.BusService.SendMessage(this, typeof(ITradeListener), new TradeMessage(trade), trade.Symbol.GetHashCode());
		}
	}

	/// <summary>
	/// Добавить/обновить ордер
	/// </summary>
	public void Append(IEnumerable<Order> orders)
	{
		foreach (var order in orders)
		{
			Append(order);
		}
	}

	/// <summary>
	/// Добавить/обновить позицию
	/// </summary>
	public void Append(List<Position> positions)
	{
		foreach (var position in positions)
		{
			Append(position, false);
		}
	}

	#endregion

	#region Методы получения данных

	public List<Order> GetOrders()
	{
		return [.. _orders.Values];
	}

	/// <summary>
	/// Appends into the caller's list instead of returning a new one, so open orders for several
	/// symbols can be gathered into one list.
	/// </summary>
	public void AddOpenOrders(Symbol symbol, List<Order> result)
	{
		foreach (var value in _orders)
		{
			var order = value.Value;

			if (order.Status == OrderStatus.Open && order.Symbol.Equals(symbol))
			{
				result.Add(order);
			}
		}
	}

	/// <summary>
	/// Проверяет, есть ли среди открытых ордеров лимитные и стоп ордера
	/// </summary>
	public (bool LimitOpenOrders, bool StopOpenOrders) CheckOpenOrdersState()
	{
		// Scans a snapshot of all orders. Other order types and non-open statuses set neither
		// flag, and the loop ends early once both are found.
		var isLimitOrders = false;
		var isStopOrders = false;

		foreach (var order in GetOrders())
		{
			if (order.Status != OrderStatus.Open)
			{
				continue;
			}

			switch (order.Type)
			{
				case OrderType.Limit or OrderType.LimitGTD:
					isLimitOrders = true;
					break;
				case OrderType.StopLimit or OrderType.StopMarket:
					isStopOrders = true;
					break;
			}

			if (isLimitOrders && isStopOrders)
			{
				break;
			}
		}

		return (isLimitOrders, isStopOrders);
	}

	/// <summary>
	/// Поиск ордера по идентификатору ордера биржи
	/// </summary>
	public Order? GetOrder(string? orderId)
	{
		return string.IsNullOrEmpty(orderId) || !_orders.TryGetValue(orderId, out var order) ? null : order;
	}

	/// <summary>
	/// Список позиций
	/// </summary>
	public List<Position> GetPositions()
	{
		return [.. _positions.Values];
	}

	/// <summary>
	/// Позиция по монете
	/// </summary>
	public Position? GetPosition(Symbol symbol)
	{
		// Reading a closed position removes it from the map as a side effect, so callers never
		// receive a closed position from here.
		if (_positions.TryGetValue(symbol, out var position))
		{
			if (position.IsClosed)
			{
				_ = _positions.TryRemove(symbol, out _);
				return null;
			}

			return position;
		}

		return null;
	}

	/// <summary>
	/// Список активов
	/// </summary>
	public List<Asset> GetAssets()
	{
		return [.. _assets.Values];
	}

	/// <summary>
	/// Список фин результатов
	/// </summary>
	public List<FinancialResult> GetFinancialResults()
	{
		return [.. _financialResults];
	}

	/// <summary>
	/// Список сделок
	/// </summary>
	public List<Deal> GetDeals()
	{
		return [.. _deals];
	}

	/// <summary>
	/// Баланс по монете
	/// </summary>
	public Asset? GetAsset(string coin, AssetType type)
	{
		var key = GetAssetKey(coin, type);

		return !_assets.TryGetValue(key, out var asset) ? null : asset;
	}

	public void ClearFinancialResults()
	{
		// Clears the in-memory results and this connection's cached copies together.
		_financialResults.Clear();
		AccountCache.RemoveFinancialResults(Owner);
	}

	#endregion

	public void LoadFromDB(IExchangeUserConnection connection)
	{
		// Old deals are pruned in the cache before reading, so they never reach the staging maps.
		AccountCache.RemoveOldDeals(connection);

		var tradesFromDB = AccountCache.GetTrades(connection);
		var DBFinancialResults = AccountCache.GetFinancialResults(connection);
		var dbDeals = AccountCache.GetDeals(connection);

		// Items are only staged here; no position, deal or result exists until RestoreLoaded runs
		// for a symbol type.
		LoadToDictionary(tradesFromDB, _loadedTrades);
		LoadToDictionary(DBFinancialResults, _loadedFinancialResults);
		LoadToDictionary(dbDeals, _loadedDeals);
	}

	public void RestoreLoaded(IExchangeUserConnection connection, SymbolType symbolType)
	{
		// Each step consumes only staged items whose symbol resolves to symbolType; the rest wait
		// for a later call with another type.
		RestoreTrades(connection, symbolType);
		RestoreDeals(connection, symbolType);
		RestoreFinancialResults(connection, symbolType);
	}

	public void RestoreAccountData(IExchangeUserConnection connection, SymbolType symbolType)
	{
		// Only spot trades are reloaded here, while both order handlers restore their cached
		// orders for any symbol type.
		if (symbolType == SymbolType.Spot)
		{
			RestoreSpotTrades(connection);
		}

		TradingCore.TradingSystem.StrategicOrderHandler.RestoreCached(connection, symbolType);
		TradingCore.TradingSystem.TriggerOrderHandler.RestoreCached(connection, symbolType);
	}

	public bool CanTrade(SymbolType symbolType)
	{
		// False when the owner has no user connection for this symbol type.
		return Owner.GetUserConnection(symbolType)?.AccountCanTrade ?? false;
	}

	public virtual void ClearAccount(SymbolType symbolType)
	{
		// Removes orders, positions and assets of one symbol type only. Positions are removed
		// without removeFromDB, so cached spot trades survive. TotalUsdBalance is then set to zero
		// rather than summed from assets of other types.
		var orders = _orders.Values.Where(item => item.Symbol.Type == symbolType);

		RemoveOrders(orders);

		var positions = _positions.Values.Where(item => item.Symbol.Type == symbolType);

		RemovePositions(positions, false);

		var assets = _assets.Values.Where(item => SymbolUtility.AssetTypeEqual(symbolType, item.Type));

		RemoveAssets(assets);

		TradingCore.TradingSystem.StrategicOrderHandler.Clear(Owner.ID, symbolType);
		TradingCore.TradingSystem.TriggerOrderHandler.Clear(Owner.ID, symbolType);

		TotalUsdBalance = 0m;
	}

	/// <summary>
	/// Обновить дневные трейды
	/// </summary>
	public void UpdateDailyTrades(Symbol symbol, List<Trade> trades)
	{
		// A fresh bag replaces any previous one wholesale. The TradeMessage carries null rather
		// than a single trade, unlike the per-trade message from Append(Trade).
		var bag = new ConcurrentBag<Trade>();

		foreach (var trade in trades)
		{
			bag.Add(trade);
		}

		_ = _dailyTrades.AddOrUpdate(symbol,
				_ => bag,
				(_, _) => bag);

		ProgramCore.BusService.SendMessage(this, typeof(ITradeListener), new TradeMessage(null!), symbol.GetHashCode());
	}

	/// <summary>
	/// Получить дневные трейды
	/// </summary>
	public List<Trade>? GetDailyTrades(Symbol symbol)
	{
		var connection = Owner.GetUserConnection(symbol.Type);

		if (connection == null)
		{
			return null;
		}

		// Any state other than Connected discards daily trades for all symbols, not just this one.
		if (connection.Status is not ConnectionStatus.Connected)
		{
			_dailyTrades.Clear();

			return null;
		}

		// A miss starts a load without awaiting it and returns null now, so callers get data only
		// on a later call.
		if (!_dailyTrades.TryGetValue(symbol, out var tradesBag))
		{
			_ = connection.LoadTradesAsync(symbol);

			return null;
		}

		return tradesBag?.ToList();
	}

	public void ClearDailyTrades(Symbol symbol)
	{
		_ = _dailyTrades.TryRemove(symbol, out _);
	}

	public void RemovePosition(Symbol symbol, bool removeFromDB = true)
	{
		// The close handler is unsubscribed. For spot symbols the cached trades are dropped and
		// the removal logged, unless removeFromDB is false, as ClearAccount passes.
		_ = _positions.TryRemove(symbol, out var position);

		if (position != null)
		{
			ProgramCore.BusService.SendMessage(this, typeof(IPositionListener), new PositionRemovedMessage(symbol));

			position.OnPositionClosed -= HandlePositionClosed;

			if (symbol.Type == SymbolType.Spot && removeFromDB)
			{
				AccountCache.RemoveTrades(Owner, position.Symbol.GetHashCode());
				ProgramCore.LogManager.Logging(AppNotification.SpotPositionRemoved, symbol);
			}
		}
	}

	/// <summary>
	/// Включен ли режим хеджирования для символа
	/// </summary>
	public virtual bool IsHedgeModeEnabled(Symbol symbol) => false;

	/// <summary>
	/// Очистка информации о плече
	/// </summary>
	public void ClearLeveragesInfo()
	{
		_leverages.Clear();
	}

	/// <summary>
	/// Очистка информации о плече канкретной монеты
	/// </summary>
	public void ClearLeveragesInfo(Symbol symbol)
	{
		_leverages.TryRemove(symbol, out _);
	}

	/// <summary>
	/// Получить текущее плечо для монеты
	/// </summary>
	public decimal? GetCurrentLeverage(Symbol symbol, CancellationTokenSource? cts = null)
	{
		// A cached entry with no current value falls back to DefaultCurrentLeverage. A miss starts
		// a load without awaiting it and returns the default (1 unless a subclass overrides it),
		// so the first call for a symbol can differ from later ones.
		if (_leverages.TryGetValue(symbol, out var value))
		{
			return value.CurrentLeverage ?? DefaultCurrentLeverage;
		}

		_ = Owner.GetUserConnection(symbol.Type)?.LoadCurrentLeverageAsync(symbol, cts);

		return DefaultCurrentLeverage;
	}

    /// <summary>
    /// Добавить в информацию о плече монету или обновить информацию по монете
    /// </summary>
    public void AddOrUpdateLeverage(Symbol symbol, decimal? minLeverage, decimal? maxLeverage, decimal currentLeverage, bool shouldNotify, LeverageSetupType setupType)
	{
		// A new symbol notifies from inside the add factory; an existing one notifies only when
		// its current leverage differs. A null min or max keeps the stored bound.
		// ConcurrentDictionary may run these delegates more than once under contention, and
		// OnLeverageChanged runs each time they do.
		_ = _leverages.AddOrUpdate(symbol, key =>
		{
			OnLeverageChanged(symbol, currentLeverage, shouldNotify, setupType);

			return new LeverageInfo(maxLeverage, currentLeverage) { MinLeverage = minLeverage };
		},
		(symbol, value) =>
		{
			if (minLeverage != null && minLeverage != value.MinLeverage)
			{
				value.MinLeverage = minLeverage;
			}

			if (maxLeverage != null && maxLeverage != value.MaxLeverage)
			{
				value.MaxLeverage = maxLeverage;
			}

			if (value.CurrentLeverage != currentLeverage)
			{
				value.CurrentLeverage = currentLeverage;
				OnLeverageChanged(symbol, currentLeverage, shouldNotify, setupType);
			}

			return value;
		});
	}

	public LeverageBounds GetLeverageBounds(Symbol symbol)
	{
		if (_leverages.TryGetValue(symbol, out var value))
		{
			// Cached bounds win; otherwise the symbol's own apply, where -1 means 1. Example: no
			// cached max and a symbol MaxLeverage of -1 gives max 1, while a cached max of 50
			// gives 50 whatever the symbol says.
			return new LeverageBounds(
				value.MinLeverage ?? (symbol.MinLeverage is -1 ? 1 : symbol.MinLeverage),
				value.MaxLeverage ?? (symbol.MaxLeverage is -1 ? 1 : symbol.MaxLeverage),
				symbol.LeverageStep);
		}

		return new LeverageBounds(
			symbol.MinLeverage is -1 ? 1 : symbol.MinLeverage,
			symbol.MaxLeverage is -1 ? 1 : symbol.MaxLeverage,
			symbol.LeverageStep);
	}

	public void ActualizePositionTickSize(Symbol symbol, decimal oldTickSize, decimal newTickSize)
	{
		// Does nothing without an open position; GetPosition also drops a closed one.
		if (GetPosition(symbol) is { } position)
		{
			position.ActualizePositionTickSize(oldTickSize, newTickSize);

			ProgramCore.BusService.SendMessage(this, typeof(IPositionListener), new PositionChangedMessage(position), position.Symbol.GetHashCode());
        }
	}

	public void RMSBlockTrading(DateTime blockedUntil)
	{
		// Adds the RMS flag without clearing other permission bits and sets the block time, which
		// notifies DomViewModel on change. It then asks the trading system to cancel each trigger
		// order of this connection.
		Permissions |= TradingPermissionType.DisabledByRMS;
		RMSBlockedUntil = blockedUntil;

		foreach (var triggerOrder in TradingCore.TradingSystem.TriggerOrderHandler.GetTriggerOrders(Owner))
		{
			ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(triggerOrder));
		}
	}

	#endregion

	#region Закрытые методы

	/// <summary>
	/// Загружает значения в dictionary
	/// </summary>
	private static void LoadToDictionary<T>(IEnumerable<T> items, ConcurrentDictionary<T, bool> target) where T : class
	{
		foreach (var item in items)
		{
			// TryAdd keeps the first instance when an equal item repeats.
			_ = target.TryAdd(item, false);
		}
	}

    /// <summary>
    /// Example: name "BTC" with type T gives "BTC_T", using the enum's name text.
    /// </summary>
    private static string GetAssetKey(string name, AssetType type) => $"{name}_{type}";
    private static string GetAssetKey(Asset asset) => GetAssetKey(asset.Name, asset.Type);

    private void LogPositionChanged(Position position, Trade trade, string? exchangeOrderID, string? clientOrderID)
	{
		var symbol = position.Symbol;
		// Values are passed to Logging by position, so reordering or removing one shifts every
		// later slot of the PositionChanged entry. The trade time is written in UTC with invariant
		// formatting.
		object[] v = [
			Owner.ID, Owner.Type,
			position.ID,
			symbol.ToString(),
			position.IsClosed,
			symbol.GetRealQuantity(position.Quantity),
			symbol.GetRealMoney(position.GetQuantityUSD(CalculateAveragePriceType.AverageFixed)),
			position.CurrentProfit,
			symbol.GetRealPrice(position.GetAveragePrice(CalculateAveragePriceType.AverageFixed)),
			exchangeOrderID,
			clientOrderID,
			// trade
			trade.CreateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
			symbol.GetRealPrice(trade.Price),
			symbol.GetRealQuantity(trade.Quantity),
			symbol.GetRealMoney(trade.Price * trade.Quantity),
			trade.Side,
			trade.Fee,
		];

		ProgramCore.LogManager.Logging(AppNotification.PositionChanged, v);
	}

	private void HandlePositionClosed(object? sender, PositionClosedEventArgs args)
	{
		if (sender is not Position position)
		{
			return;
		}

		var deal = args.Deal;

		// Cancellation of the symbol's orders is requested first, on reversals as well as full
		// closes.
		CancelOrders(position);

		// On a reversal the position keeps its close handler because it continues in the other
		// direction. Only a full close removes it and the map entry. An account whose server sends
		// each closed deal with its result (DealsFromServer) adds that one; the position's own would
		// count it twice.
		if (DealsFromServer)
		{
			if (!args.IsRevers)
				position.OnPositionClosed -= HandlePositionClosed;
		}
		else
			AddDeal(deal, position, !args.IsRevers);

		// Only a full close removes the map entry and reports liquidation, partial liquidation or
		// ADL from the last trade state; other states produce no message.
		if (position.IsClosed && !args.IsRevers)
		{
			_positions.TryRemove(position.Symbol, out _);

			switch (position.LastTradeState)
			{
				case TradeStateEnum.Liquidation:
					ProgramCore.LogManager.Logging(AppNotification.PositionLiquidated, position.Symbol.Name, Owner.Settings.Title);
					ProgramCore.Notifier.Publish(AppNotification.PositionLiquidated, new NotificationSettings(Core.Enums.NotificationType.Both).WithExchange(position.Symbol.Exchange), position.Symbol.Name);
					break;

				case TradeStateEnum.PartialLiquidation:
					ProgramCore.LogManager.Logging(AppNotification.PositionPartiallyLiquidated, position.Symbol.Name, Owner.Settings.Title);
					ProgramCore.Notifier.Publish(AppNotification.PositionPartiallyLiquidated, new NotificationSettings(Core.Enums.NotificationType.Both).WithExchange(position.Symbol.Exchange), position.Symbol.Name);
					break;

				case TradeStateEnum.ADL:
					ProgramCore.Notifier.Publish(AppNotification.PositionIsADL, new NotificationSettings(Core.Enums.NotificationType.Toast).WithExchange(position.Symbol.Exchange), position.Symbol.Name);
					ProgramCore.LogManager.Logging(AppNotification.PositionIsADL, position.Symbol.Name, Owner.Settings.Title);
					break;
			}
		}

		// Cached spot trades are dropped on every close event, reversals included.
		if (position.Symbol.Type == SymbolType.Spot)
		{
			AccountCache.RemoveTrades(Owner, position.Symbol.GetHashCode());
		}
	}

	private protected void AddDeal(Deal deal, Position? position, bool remove)
	{
		// Each deal yields exactly one FinancialResult. Both are kept, broadcast by symbol hash
		// and saved together to AccountCache. With remove set, the position stops reporting closes
		// to this account.
		deal.ConnectionId = Owner.ID;

		_deals.Add(deal);

		ProgramCore.BusService.SendMessage(this, typeof(IDealListener), deal, deal.Symbol.GetHashCode());

		var financialResult = new FinancialResult(deal);

		_financialResults.Add(financialResult);

		ProgramCore.BusService.SendMessage(this, typeof(IFinancialResultListener), financialResult, deal.Symbol.GetHashCode());

		if (remove && position is not null)
		{
			position.OnPositionClosed -= HandlePositionClosed;
		}
		AccountCache.SaveDeal(Owner, deal, financialResult);
	}

	private void CancelOrders(Position position)
	{
		// Skipped when automatic cancellation is off or the product runs in prop mode.
		if (!ProgramCore.ConfigManager.Trade.AutoOrdersCancel || Core.Product.ProductContext.Current.IsProp)
		{
			return;
		}

		ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrders(position.Symbol, Owner.ID));
	}

	/// <summary>
	/// Восстановление загруженных сделок
	/// </summary>
	private void RestoreTrades(IExchangeUserConnection connection, SymbolType symbolType)
	{
		// Staged trades are replayed oldest first onto positions created on demand; this path
		// sends no bus messages and saves nothing to the cache. Keys are copied before sorting,
		// and consumed items are removed only after the loop.
		var userConn = TradingCore.ExchangeStorage[connection.Type];

		List<DBTrade> canRemove = [];

		foreach (var item in _loadedTrades.Keys.ToList().OrderBy(x => x.CreateTime))
		{
			var symbol = userConn.SymbolStorage[item.SymbolHash];

			if (symbol is not null && symbol.Type == symbolType)
			{
				canRemove.Add(item);

				var trade = new Trade(symbol, item.Price, item.Quantity, item.CreateTime, item.Side) { Fee = item.Fee };

				if (!_positions.ContainsKey(symbol))
				{
					var position = new Position(symbol);

					position.OnPositionClosed += HandlePositionClosed;

					_positions.TryAdd(symbol, position);
				}

				_positions[symbol].AddTrade(trade);
			}
		}

		foreach (var item in canRemove)
		{
			_ = _loadedTrades.Remove(item, out _);
		}
	}

	private void RestoreSpotTrades(IExchangeUserConnection connection)
	{
		var userConn = TradingCore.ExchangeStorage[connection.Type];

		// Returns early if any staged trade already resolves to spot, so cached spot trades are
		// not staged twice; otherwise it stages them from the cache and replays them.
		if (_loadedTrades.Any(x => userConn.SymbolStorage[x.Key.SymbolHash]?.Type is SymbolType.Spot))
		{
			return;
		}

		foreach (var item in AccountCache.GetTrades(connection))
		{
			var symbol = userConn.SymbolStorage[item.SymbolHash];

			if (symbol is not null && symbol.Type == SymbolType.Spot)
			{
				_ = _loadedTrades.TryAdd(item, false);
			}
		}

		RestoreTrades(connection, SymbolType.Spot);
	}

	private void RestoreDeals(IExchangeUserConnection connection, SymbolType symbolType)
	{
		var exch = TradingCore.ExchangeStorage[connection.Type];

		var canRemove = new List<DBDeal>();
		var deals = new List<Deal>();

		foreach (var item in _loadedDeals.Keys)
		{
			var symbol = exch.SymbolStorage[item.SymbolHash];

			if (symbol is not null && symbol.Type == symbolType)
			{
				canRemove.Add(item);

				var newDeal = new Deal(symbol, item.OpenTime, item.CloseTime, item.OpenPrice, item.ClosePrice, item.TickSizeCount ?? symbol.TickSizeCount, item.Side, item.MaxQuantity, item.Profit, item.Fee)
				{
					ConnectionId = Owner.ID,
				};

				_deals.Add(newDeal);

				deals.Add(newDeal);
			}
		}

		// All restored deals go out in one array sorted by open time, and the array is sent even
		// when it is empty.
		ProgramCore.BusService.SendMessage(this, typeof(IDealListener), deals.OrderBy(x => x.OpenTime).ToArray());

		foreach (var item in canRemove)
		{
			_ = _loadedDeals.Remove(item, out _);
		}
	}

	private void RestoreFinancialResults(IExchangeUserConnection connection, SymbolType symbolType)
	{
		var exch = TradingCore.ExchangeStorage[connection.Type];

		var canRemove = new List<DBFinancialResult>();

		// Results are replayed by date, and each sends its own message without a symbol routing
		// key.
		foreach (var item in _loadedFinancialResults.Keys.ToList().OrderBy(x => x.Date))
		{
			var symbol = exch.SymbolStorage[item.SymbolHash];

			if (symbol is not null && symbol.Type == symbolType)
			{
				canRemove.Add(item);

				var newRes = new FinancialResult(symbol, item.Date, item.Fee, item.FinRes, Owner.ID);

				_financialResults.Add(newRes);

				ProgramCore.BusService.SendMessage(this, typeof(IFinancialResultListener), newRes);
			}
		}

		foreach (var item in canRemove)
		{
			_ = _loadedFinancialResults.Remove(item, out _);
		}
	}

	private void RemoveOrders(IEnumerable<Order> orders)
	{
		// Nothing is sent for an empty set. The trading system drops the orders before they leave
		// this map, and listeners get a single ClearOrdersMessage for the batch.
		if (!orders.Any())
		{
			return;
		}

		TradingCore.TradingSystem.RemoveOrders(orders);

		foreach (var item in orders)
		{
			_ = _orders.TryRemove(item.ExchangeOrderID, out _);
		}

		ProgramCore.BusService.SendMessage(this, typeof(IOrderListener), new ClearOrdersMessage(orders));
	}

	private void RemovePositions(IEnumerable<Position> positions, bool removeFromDB = true)
	{
		foreach (var item in positions)
		{
			RemovePosition(item.Symbol, removeFromDB);
		}
	}

	private void RemoveAssets(IEnumerable<Asset> assets)
	{
		// Removes without telling listeners, and the USD total is not recomputed here.
		foreach (var item in assets)
		{
			var key = GetAssetKey(item);

			_ = _assets.TryRemove(key, out _);
		}
	}

    private void OnLeverageChanged(Symbol symbol, decimal leverage, bool shouldNotify, LeverageSetupType setupType)
	{
		// The bus message is sent whether or not a notification shows. Setup types other than
		// User, Optimum and Max never notify, and only the User text includes the new value.
		if (shouldNotify)
		{
			switch (setupType)
			{
				case LeverageSetupType.User:
					NotifyLeverageChanged(symbol, AppNotification.LeverageChanged, symbol.Title, leverage);
					break;

				case LeverageSetupType.Optimum:
					NotifyLeverageChanged(symbol, AppNotification.LeverageChangedByOptimum, symbol.Title);
					break;

				case LeverageSetupType.Max:
					NotifyLeverageChanged(symbol, AppNotification.LeverageChangedByMaxPS, symbol.Title);
					break;
			}
		}

		ProgramCore.BusService.SendMessage(this, new LeverageChangedMessage(symbol, Owner, leverage), symbol.GetHashCode());
	}

	private void NotifyLeverageChanged(Symbol symbol, AppNotification notification, params object?[]? args)
	{
		// Each notification is logged, then published to both channels and scoped to the owner's
		// exchange.
		ProgramCore.LogManager.Logging(notification, args);

		var settings = new NotificationSettings(Core.Enums.NotificationType.Both)
			.WithExchange(Owner.Type);

		ProgramCore.Notifier.Publish(notification, settings, args);
	}

	private void UpdateTotalUsdBalance()
	{
		// Sums the USD value of every stored asset; TotalAvailableUsdBalance is not touched here.
		var totalBalance = 0m;

		foreach (var item in _assets)
		{
			totalBalance += item.Value.TotalBalanceUsd;
		}

		TotalUsdBalance = totalBalance;
	}

	#endregion
}
