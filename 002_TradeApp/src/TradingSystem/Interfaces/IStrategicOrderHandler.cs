/*
 * Contracts for strategic orders (stop-loss, take-profit and app-side orders).
 * IStrategicOrderHandler is the registry across connections: lookups by ID, lists per connection
 * and symbol, persistence and clearing. IStrategicOrderHandlerByType acts for one exchange and
 * symbol type. It creates, places, replaces and cancels orders, and reacts to exchange
 * cancellations, validation failures and placement errors.
 */
using Braroro.Enums;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Interfaces;

internal interface IStrategicOrderHandler : IStrategicOrderBusSender, IBusSender, IBusListener, IDisposable{
	/// <summary>
	/// includeNonActual widens the check to orders that are no longer actual. It defaults to false
	/// in each of the ID checks.
	/// </summary>
	public bool IsOrderTakeProfit(string orderID, bool includeNonActual = false);
	public bool IsOrderStopLoss(string orderID, bool includeNonActual = false);
	public List<Order> GetStrategicOrders(IExchangeUserConnection connection, Symbol symbol);
	public List<Order> GetStrategicOrders(IExchangeUserConnection connection, SymbolType symbolType);
	public List<Order> GetAppSideOrders(IExchangeUserConnection connection, Symbol symbol);
	/// <summary>
	/// Appends the app-side orders for the connection and symbol to the caller's result list
	/// instead of returning a new list.
	/// </summary>
	void AddAppSideOrders(IExchangeUserConnection connection, Symbol symbol, List<Order> result);
	public bool IsStrategicOrder(string orderID, bool includeNonActual = false);
	public void CancelAppSideOrders(IExchangeUserConnection connection, Symbol symbol);
	public Order? GetAppSideOrderByID(string clientOrderID);
	public Order? GetStrategicOrderByID(string clientOrderID);
	public void SaveToDB(TradingSystemDBContext context);
	/// <summary>
	/// Load reads orders for one connection and symbol type. RestoreCached and Clear work on the
	/// same pair, and Clear takes only the connection's Guid.
	/// </summary>
	public void Load(TradingSystemDBContext context, IExchangeUserConnection connection, SymbolType symbolType);
	void RestoreCached(IExchangeUserConnection connection, SymbolType symbolType);
	void Clear(Guid connection, SymbolType symbolType);
}

internal interface IStrategicOrderHandlerByType : IStrategicOrderBusSender, IBusSender{
	ExchangeType ExchangeType{ get; }
	SymbolType SymbolType{ get; }
	void OnOrderCanceled(OutputCancelOrder outputCancelOrder);
	void OnOrderValidateFailed(OutputValidationFailed failedOrder);
	void OnOrderPlaceError(string orderID);
	Order CreateStopLoss(AutoOrderParams autoOrderParams);
	Order CreateTakeProfit(AutoOrderParams autoOrderParams);
	void PlaceAutoStopLoss(AutoOrderParams autoOrderParams);
	void PlaceAutoTakeProfit(AutoOrderParams autoOrderParams);
	/// <summary>
	/// The order is passed by ref, so the implementation may replace the caller's Order instance,
	/// not just modify it.
	/// </summary>
	void PrepareOrderToPlace(ref Order order);
	/// <summary>
	/// sourceID is optional here and in PlaceOrder.
	/// </summary>
	void ReplaceOrder(Order newOrder, Order oldOrder, string? sourceID = null);
	void PlaceOrder(Order order, string? sourceID = null);
	void ActualizeOrder(Order order);
	bool CancelOrder(Order order);
}
