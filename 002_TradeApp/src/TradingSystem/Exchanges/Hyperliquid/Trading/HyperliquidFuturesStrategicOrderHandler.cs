/*
 * Places stop-loss and take-profit orders for Hyperliquid futures on behalf of a main strategic
 * handler. It builds each close order on the side opposite the current position, with a stop price
 * offset from the position's dynamic average price, and sizes it from the position just before
 * placement. A replacement is staged: the new order is registered with the main handler and parked
 * in DelayedOrders under the old order's client ID. While an order is parked, a cancel is only
 * recorded with the main handler and is not sent over the bus. A placement error clears any
 * delayed entry, and if there is none, the failed order is cancelled.
 */
using System;
using System.Linq;
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.Trading;

internal sealed class HyperliquidFuturesStrategicOrderHandler : ExchangeStrategicOrderHandler
{
	public HyperliquidFuturesStrategicOrderHandler(StrategicOrderHandler mainHandler) : base(mainHandler, ExchangeType.Hyperliquid, SymbolType.Future)
	{
	}

	public HyperliquidFuturesStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType) : base(mainHandler, exchangeType, SymbolType.Future)
	{
	}

	public override void ActualizeOrder(Order order)
	{
		ActualizeOrder(order, true);
	}

	public override bool CancelOrder(Order order)
	{
		// The bus cancel is sent only when no delayed entry holds an order with this client ID.
		if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
		{
			ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));
		}

		// The main handler records the cancellation in every case, and the method returns true
		// whatever happens.
		MainHandler.AddCancelOrder(order);

		return true;
	}

	private static Order GenerateCloseOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
	{
		// A positive quantity closes with Sell, and zero or negative closes with Buy. Only
		// take-profits carry the position size here; stop-losses get 0 until PrepareOrderToPlace
		// overwrites it.
		return new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
		{
			ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
			IsPositionClose = true,
			Quantity = autoOrderParams.OrderType == OrderType.TakeProfit ? position.Quantity : 0
		};
	}

	public override Order CreateStopLoss(AutoOrderParams autoOrderParams)
	{
		IExchangeUserConnection? connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];

		// Any missing connection, position or typed connection yields null instead of an order.
		if (connection == null)
		{
			return null;
		}

		Position position = connection.Account.GetPosition(autoOrderParams.Symbol);

		if (position == null)
		{
			return null;
		}

		IExchangeUserConnectionByType? symbolTypeConnection = connection.GetUserConnection(autoOrderParams.Symbol.Type);

		if (symbolTypeConnection == null)
		{
			return null;
		}

		Order stopLoss = GenerateCloseOrder(symbolTypeConnection.GenerateClientOrderID(), autoOrderParams, position);
		// The offset sign follows the close side: a long's Sell stop gets -Offset and a short's
		// Buy stop gets +Offset. For example, Offset 50 on a long passes -50 with the average
		// price.
		long? stopPrice = StrategicOrderHandler.UseOffsetStopOrders(position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (stopLoss.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
		stopLoss.StopPrice = stopPrice;

		return stopLoss;
	}

	public override Order CreateTakeProfit(AutoOrderParams autoOrderParams)
	{
		IExchangeUserConnection? connection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];

		if (connection == null)
		{
			return null;
		}

		Position position = connection.Account.GetPosition(autoOrderParams.Symbol);

		if (position == null)
		{
			return null;
		}

		IExchangeUserConnectionByType? symbolTypeConnection = connection.GetUserConnection(autoOrderParams.Symbol.Type);

		if (symbolTypeConnection == null)
		{
			return null;
		}

		Order takeProfit = GenerateCloseOrder(symbolTypeConnection.GenerateClientOrderID(), autoOrderParams, position);
		// The signs are the reverse of CreateStopLoss: a long's Sell take-profit gets +Offset and
		// a short's Buy gets -Offset.
		long? stopPrice = StrategicOrderHandler.UseOffsetStopOrders(position.GetAveragePrice(CalculateAveragePriceType.Dynamic), (takeProfit.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
		takeProfit.StopPrice = stopPrice;

		return takeProfit;
	}

	public override void OnOrderPlaceError(string orderID)
	{
		string clearedOrderID = ClearDelayedOrders(orderID);

		// A different returned ID means a delayed entry was cleared, so that ID is only removed
		// from the main handler and no cancel is issued.
		if (!string.Equals(clearedOrderID, orderID, StringComparison.Ordinal))
		{
			MainHandler.OnlyRemoveByID(clearedOrderID);
		}
		else
		{
			Order? errorOrder = MainHandler.GetStrategicOrderByID(orderID);

			if (errorOrder != null)
			{
				CancelOrder(errorOrder);
			}
		}
	}

	public override void PrepareOrderToPlace(ref Order order)
	{
		ExchangeAccount account = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
		Position position = account.GetPosition(order.Symbol);

		if (position == null)
		{
			return;
		}

		// The size is the absolute real quantity of the whole position, so a short of -3 becomes
		// 3. With no position, the order keeps its quantity.
		order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
	}

	public override void ReplaceOrder(Order newOrder, Order oldOrder, string sourceID = null)
	{
		ClearEquals(ref newOrder, oldOrder);
		MainHandler.AddStrategicOrder(newOrder);
		// Entries are keyed by the old client ID, and TryAdd leaves an existing entry for that ID
		// untouched.
		DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder() { Order = newOrder, SourceID = sourceID });
	}
}
