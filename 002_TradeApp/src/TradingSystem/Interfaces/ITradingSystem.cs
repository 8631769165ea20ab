/*
 * Central trading contract that joins order storage, validation, strategic and trigger order
 * handling, tickers, ping, bus messaging and financial-result tracking. Orders are found by client
 * ID or by connection and symbol, loaded per connection and symbol type, and saved to the
 * database.
 */
using Braroro.Enums;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Interfaces;

internal interface ITradingSystem : IBusSender, IBusListener, IFinancialResultListener{
	event OrdersAmountChangedEventArgs.OrdersAmountChangedEventHandler OnOrdersAmountChangedEvent;
	event FinancialResultChangedEventArgs.FinancialResultChangedEventHandler OnFinancialResultChanged;
	event EventHandler OnFinancialResultCleared;
	OrderValidator Validator{ get; }
	IStrategicOrderHandler StrategicOrderHandler{ get; }
	TriggerOrderHandler TriggerOrderHandler{ get; }
	List<Order> Orders{ get; }
	TickersProcessor TickersProcessor{ get; }
	int SimpleOrdersCount{get;}
	PingHandler PingHandler { get; }
	Order? GetOrderByID(string clientOrderID);
	List<Order> GetOrders(IExchangeUserConnection connection, Symbol symbol);
	void LoadOrders(IExchangeUserConnection connection, SymbolType symbolType);
	void ClearFinancialResult();
	void RemoveOrders(IEnumerable<Order> orders);
	void SaveToDB();
	/// <summary>
	/// This overload lets the caller choose whether a failed save throws.
	/// </summary>
	void SaveToDB(bool throwOnError);
	Decimal GetFinancialResult();
}
