/*
 * Adapts strategic order handling to the prop exchange, where every symbol goes through one
 * unified connection. Stop-loss and take-profit orders close the whole current position at a stop
 * price offset from the entry or average price. Replacing an order parks the new one in
 * DelayedOrders under the old client ID, and cancel and placement-error handling consult that map.
 */
using System.Linq;
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;


namespace TradeApp.TradingSystem.Exchanges.PropBraroro.Trading;

internal sealed class PropBraroroStrategicOrderHandler : ExchangeStrategicOrderHandler
{
	/// <summary>
	/// Registers with the main handler for the prop exchange type and the unified symbol type.
	/// </summary>
	public PropBraroroStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, global::Braroro.Enums.ExchangeType.Prop, global::Braroro.Enums.SymbolType.Unified)
	{
	}

	public override void ActualizeOrder(Order order)
	{
		ActualizeOrder(order, false);
	}

	public override bool CancelOrder(Order order)
	{
		// For an order waiting in DelayedOrders as a replacement, no cancel request goes to the
		// trading system. In every case the main handler records the cancel and true is returned.
		if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
		{
			TradeApp.Core.ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
		}
		MainHandler.AddCancelOrder(order);
		return true;
	}

	public override Order? CreateStopLoss(AutoOrderParams autoOrderParams)
	{
		IExchangeUserConnection propUserConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
		Position? position = propUserConnection.Account.GetPosition(autoOrderParams.Symbol);
		// Without an open position, or a user connection for the symbol type, no order is made.
		if (position == null)
		{
			return null;
		}
		IExchangeUserConnectionByType? propUserConnectionByType = propUserConnection.GetUserConnection(autoOrderParams.Symbol.Type);
		if (propUserConnectionByType == null)
		{
			return null;
		}
		Order order = CreatePositionCloseOrder(propUserConnectionByType.GenerateClientOrderID(), autoOrderParams, position);
		Order obj = order;
		long? entryPrice = autoOrderParams.EntryPrice;
		// The offset is signed by the close side: a Buy close of a short passes +Offset and a Sell
		// close of a long passes -Offset. With Offset 10 on a long, -10 goes to
		// UseOffsetStopOrders. An explicit entry price takes precedence over the dynamic average
		// price.
		obj.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(entryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (decimal)((order.Side == global::Braroro.Enums.OrderSide.Buy) ? 1 : (-1)) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
		return order;
	}

	public override Order? CreateTakeProfit(AutoOrderParams autoOrderParams)
	{
		IExchangeUserConnection propUserConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
		Position? position = propUserConnection.Account.GetPosition(autoOrderParams.Symbol);
		if (position == null)
		{
			return null;
		}
		IExchangeUserConnectionByType? propUserConnectionByType = propUserConnection.GetUserConnection(autoOrderParams.Symbol.Type);
		if (propUserConnectionByType == null)
		{
			return null;
		}
		Order order = CreatePositionCloseOrder(propUserConnectionByType.GenerateClientOrderID(), autoOrderParams, position);
		Order obj = order;
		long? entryPrice = autoOrderParams.EntryPrice;
		// The signs are reversed from the stop loss: a Sell close of a long passes +Offset.
		obj.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(entryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (decimal)((order.Side == global::Braroro.Enums.OrderSide.Buy) ? (-1) : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
		// In the prop product, a take profit with no computed stop price is dropped.
		if (TradeApp.Core.Product.ProductContext.Current.IsProp && !order.StopPrice.HasValue)
		{
			return null;
		}
		return order;
	}

	public override void OnOrderPlaceError(string orderID)
	{
		// The main handler removes the ID that ClearDelayedOrders returns, not the one passed in.
		string orderID2 = ClearDelayedOrders(orderID);
		MainHandler.OnlyRemoveByID(orderID2);
	}

	/// <summary>
	/// Prop orders need no adjustment before placement.
	/// </summary>
	public override void PrepareOrderToPlace(ref Order order)
	{
	}

	public override void ReplaceOrder(Order newOrder, Order oldOrder, string? sourceID = null)
	{
		// TryAdd keeps any existing entry. If the old client ID is already being replaced, the
		// earlier replacement stays queued, while the new order is still added to the main
		// handler.
		ClearEquals(ref newOrder, oldOrder);
		MainHandler.AddStrategicOrder(newOrder);
		DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder
		{
			Order = newOrder,
			SourceID = sourceID
		});
	}

	private static Order CreatePositionCloseOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
	{
		// The close side is opposite to the position. A zero quantity counts as short and yields
		// Buy. The order closes the whole position: its size in lots, which the server takes unsigned.
		return new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, (position.Quantity > 0) ? global::Braroro.Enums.OrderSide.Sell : global::Braroro.Enums.OrderSide.Buy, DateTime.Now)
		{
			ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
			IsPositionClose = true,
			Quantity = Math.Abs(position.Quantity)
		};
	}
}
