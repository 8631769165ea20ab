/*
 * Builds and manages position-closing stop-loss and take-profit orders for futures symbols,
 * defaulting to the Kucoin exchange type. Stop-loss and take-profit orders are sized and sided
 * from the account's current position, and their stop price is the entry or dynamic average price
 * shifted by a signed offset. A replacement order is first held in DelayedOrders, keyed by the old
 * order's client ID, and registered with the main handler. Cancels and placement errors consult or
 * clear that delayed state.
 */
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using System;
using System.Linq;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading;

internal sealed class KucoinFutureStrategicOrderHandler : ExchangeStrategicOrderHandler
{
	public KucoinFutureStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.Kucoin, SymbolType.Future)
	{
	}
	
	public KucoinFutureStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType) : base(mainHandler, exchangeType, SymbolType.Future)
	{
	}
	
	public override void ActualizeOrder(Order order)
	{
		ActualizeOrder(order, true);
	}
	
	public override bool CancelOrder(Order order)
	{
		// A cancel request is sent over the bus only when no delayed replacement has this client
		// ID; the cancel is registered with the main handler either way.
		if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
		{
			ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
		}
		
		MainHandler.AddCancelOrder(order);
		return true;
	}
	
	public override Order CreateStopLoss(AutoOrderParams autoOrderParams)
	{
		IExchangeUserConnection connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
	
		if (connection == null)
		{
			return null;
		}
	
		// Any missing connection, position or typed connection yields null instead of an order.
		Position position = connection.Account.GetPosition(autoOrderParams.Symbol);
	
		if (position == null)
		{
			return null;
		}
	
		IExchangeUserConnectionByType userConnection = connection.GetUserConnection(autoOrderParams.Symbol.Type);
	
		if (userConnection == null)
		{
			return null;
		}
	
		Order order = CreateCloseOrder(userConnection.GenerateClientOrderID(), autoOrderParams, position);
	
		// The closing side sets the offset's sign. For a long position with offset 5, the order
		// side is Sell, so -5 is passed here; take profit would pass +5.
		order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(
			autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
			(order.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset,
			autoOrderParams.OffsetMode, autoOrderParams.Symbol);

		return order;
	}
	
	public override Order CreateTakeProfit(AutoOrderParams autoOrderParams)
	{
		IExchangeUserConnection connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
	
		if (connection == null)
		{
			return null;
		}
	
		Position position = connection.Account.GetPosition(autoOrderParams.Symbol);
	
		if (position == null)
		{
			return null;
		}
	
		IExchangeUserConnectionByType userConnection = connection.GetUserConnection(autoOrderParams.Symbol.Type);
	
		if (userConnection == null)
		{
			return null;
		}
		 
		Order order = CreateCloseOrder(userConnection.GenerateClientOrderID(), autoOrderParams, position);
	
		order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(
			autoOrderParams.EntryPrice ?? position.GetAveragePrice(CalculateAveragePriceType.Dynamic),
			(order.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset,
			autoOrderParams.OffsetMode, autoOrderParams.Symbol);

		return order;
	}

	public override void OnOrderPlaceError(string orderID)
	{
        // ClearDelayedOrders supplies the ID that is then removed from the main handler only.
        string ID = ClearDelayedOrders(orderID);
		MainHandler.OnlyRemoveByID(ID);
	}
	
	public override void PrepareOrderToPlace(ref Order order)
	{
		ExchangeAccount account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
		// With no open position the order keeps its quantity; otherwise the quantity becomes the
		// position's absolute real quantity.
		if (account.GetPosition(order.Symbol) is not { } position) return;
		order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
	}
	
	public override void ReplaceOrder(Order newOrder, Order oldOrder, string sourceID = null)
	{
		ClearEquals(ref newOrder, oldOrder);
		MainHandler.AddStrategicOrder(newOrder);
		// TryAdd keeps any earlier entry already stored under the old client ID.
		DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder { Order = newOrder, SourceID = sourceID });
	}
	
	private static Order CreateCloseOrder(string clientID, AutoOrderParams a, Position b)
	{
		// A positive position quantity (long) is closed with Sell, zero or negative with Buy.
		// Quantity is copied with its sign.
		return new Order(clientID, a.Symbol, a.OrderType, b.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
		{
			ExchangeConnectionID = a.ExchangeConnectionID,
			IsPositionClose = true,
			Quantity = b.Quantity,
		};
	}
}
