/*
 * Maps OKX order, algo-order, order-message and position records into the program's
 * exchange-neutral Order, OrderUpdates and Position objects. Each order conversion first resolves
 * the instrument through the exchange's symbol storage and drops the record with a log entry when
 * the instrument is unknown. It then derives the client ID, order type, prices and quantities,
 * scaling futures quantities from contracts by the symbol's ContractValue. ToOrderUpdates builds
 * on the OKXOrderMessage conversion and adds an optional Trade built from the fill fields.
 */
using System;
using System.Globalization;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;

/// <summary>
/// Обработчик для связывания между собой текущих типов проекта борсы OKX и объектами ордеров
/// </summary>
internal static class OKXOrderMapper
{
	/// <summary>
	/// Преобразование одного алгоритмического ордера в абстрактный ордер из обобщённой версии программы
	/// </summary>
	public static Order? ToOrder(this OKXAlgoOrder okxOrder, IExchange exchange)
	{
		// An instrument type that converts to no SymbolType ends the mapping with null and no log
		// entry.
		SymbolType? symbolType = okxOrder.InstrumentType.ConvertSymbolType();
		if (symbolType is null)
			return null;

		Symbol? symbol = exchange.SymbolStorage[okxOrder.Symbol, (SymbolType)symbolType];
		if (symbol is null)
		{
			LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
			new object[] { exchange.Type, okxOrder }, null);
			return null;
		}

		// Algo orders prefer the algo client ID and fall back to the plain client ID when it is
		// blank; the plain-order overload below checks them in the opposite order.
		string clientOrderID = string.IsNullOrWhiteSpace(okxOrder.AlgoClientOrderId) ?
			okxOrder.ClientOrderId :
			okxOrder.AlgoClientOrderId;

		OrderType orderType = OKXEnumConverters.ConvertAlgoOrderType(
			global::TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler, okxOrder.OrderType,
			okxOrder.StopLossTriggerPrice, okxOrder.SLOrderPrice, clientOrderID);

		// Only StopMarket, StopLimit and StopLoss mark the order as a trigger order.
		bool isTrigger = orderType is (OrderType.StopMarket or OrderType.StopLimit or OrderType.StopLoss);

		// A conditional algo order mapped to StopLimit takes its limit price from the stop-loss
		// order price; every other case uses the order price, and a null price becomes zero.
		decimal? price =
			(okxOrder.OrderType == Enums.OKXAlgoOrderType.conditional) && orderType == OrderType.StopLimit ?
			okxOrder.SLOrderPrice : okxOrder.OrderPrice;

		Order order = new Order(clientOrderID, symbol, orderType,
		okxOrder.OrderSide.ConvertOrderSide(), okxOrder.CreateTime)
		{
			ExchangeOrderID = okxOrder.AlgoId ?? okxOrder.OrderId?.ToString(CultureInfo.InvariantCulture),
			Price = symbol.GetLongPrice(price ?? decimal.Zero),
			Status = okxOrder.OrderState.ConvertAlgoOrderStatus(),
			RejectReason = OrderRejectReason.Unknown,
			UpdateTime = okxOrder.TriggerTime,
			IsTrigger = isTrigger,
		};

		if (order.Symbol.Type == SymbolType.Future)
		{
			// Futures quantities arrive in contracts, so 5 contracts with ContractValue 0.1 give
			// 0.5. A null on either side of the multiplication gives null, which becomes zero.
			order.Quantity = (okxOrder.Quantity * symbol.ContractValue) ?? decimal.Zero;
			order.ExecutedQuantity = (okxOrder.ActualOrderQuantity * symbol.ContractValue) ?? decimal.Zero;
		}
		else
		{
			order.Quantity = okxOrder.Quantity ?? decimal.Zero;
			order.ExecutedQuantity = okxOrder.ActualOrderQuantity ?? decimal.Zero;
		}

		if (order.Type == OrderType.StopLoss || order.Type == OrderType.TakeProfit)
		{
			decimal stopPrice = order.Type switch
			{
				OrderType.StopLoss => okxOrder.StopLossTriggerPrice ?? decimal.Zero,
				OrderType.TakeProfit => okxOrder.OrderPrice ?? decimal.Zero,
				_ => decimal.Zero,
			};
			// The stop price is set only when the chosen trigger price is positive, and in that
			// case the limit price is reset to 0.
			if (stopPrice > 0m)
			{
				order.StopPrice = symbol.GetLongPrice(stopPrice);
				order.Price = 0L;
			}
		}
		if (order.Type == OrderType.StopLimit || order.Type == OrderType.StopMarket)
		{
			// Uses the stop-loss trigger price, or the take-profit trigger price when that is
			// null. If both are null, .Value throws InvalidOperationException.
			order.StopPrice = symbol.GetLongPrice(
				okxOrder.StopLossTriggerPrice ?? okxOrder.TakeProfitTriggerPrice!.Value);
		}
		// A converter result equal to the enum's zero value counts as an unsupported type, so the
		// order is logged and discarded even though all its fields were already filled.
		if (order.Type == default)
		{
			LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType,
			new object[] { exchange.Type, okxOrder }, null);
			return null;
		}
		return order;
	}

	/// <summary>
	/// Преобразование одного ордера в абстрактный ордер из обобщённой версии программы
	/// </summary>
	public static Order? ToOrder(this OKXOrder okxOrder, IExchange exchange)
	{
		SymbolType? symbolType = okxOrder.InstrumentType.ConvertSymbolType();
		if (symbolType is null)
			return null;

		Symbol? symbol = exchange.SymbolStorage[okxOrder.Symbol, (SymbolType)symbolType];
		if (symbol is null)
		{
			LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
			new object[] { exchange.Type, okxOrder }, null);
			return null;
		}

		// Regular orders prefer their own client ID and fall back to the algo client ID when it is
		// blank.
		string clientOrderID = string.IsNullOrWhiteSpace(okxOrder.ClientOrderId) ?
		okxOrder.AlgoClientOrderId :
		okxOrder.ClientOrderId;

		Enums.OKXOrderSource orderSource = okxOrder.Source.ConvertOrderSource();

		OrderType orderType = OKXEnumConverters.ConvertOrderType(
		global::TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler, okxOrder.OrderType,
		orderSource, okxOrder.StopLossTriggerPrice,
		okxOrder.TakeProfitTriggerPrice, okxOrder.Price, clientOrderID);

		bool isTrigger = orderType is (OrderType.StopMarket or OrderType.StopLimit or OrderType.StopLoss);

		Order order = new Order(clientOrderID, symbol, orderType,
		okxOrder.OrderSide.ConvertOrderSide(), okxOrder.CreateTime)
		{
			ExchangeOrderID = okxOrder.OrderId?.ToString(CultureInfo.InvariantCulture) ??
				okxOrder.AlgoOrderId?.ToString(CultureInfo.InvariantCulture),
			Price = symbol.GetLongPrice(okxOrder.Price ?? decimal.Zero),
			Status = okxOrder.OrderState.ConvertOrderStatus(),
			RejectReason = OrderRejectReason.Unknown,
			UpdateTime = okxOrder.UpdateTime,
			IsTrigger = isTrigger,
			TimeInForce = okxOrder.OrderType.ConvertTimeInForce(),
		};

		if (order.Symbol.Type == SymbolType.Future)
		{
			order.Quantity = (okxOrder.Quantity * symbol.ContractValue) ?? decimal.Zero;
			order.ExecutedQuantity = (okxOrder.AccumulatedQuantityFilled * symbol.ContractValue) ?? decimal.Zero;
		}
		else
		{
			order.Quantity = okxOrder.Quantity ?? decimal.Zero;
			order.ExecutedQuantity = okxOrder.AccumulatedQuantityFilled ?? decimal.Zero;
		}

		if (order.Type == OrderType.StopLoss || order.Type == OrderType.TakeProfit)
		{
			decimal stopPrice = order.Type switch
			{
				OrderType.StopLoss => okxOrder.StopLossTriggerPrice ?? decimal.Zero,
				OrderType.TakeProfit => okxOrder.Price ?? decimal.Zero,
				_ => decimal.Zero,
			};
			if (stopPrice > 0m)
			{
				order.StopPrice = symbol.GetLongPrice(stopPrice);
				order.Price = 0L;
			}
		}
		if (order.Type == OrderType.StopLimit || order.Type == OrderType.StopMarket)
		{
			order.StopPrice = symbol.GetLongPrice(
				okxOrder.StopLossTriggerPrice ?? okxOrder.TakeProfitTriggerPrice!.Value);
		}
		if (order.Type == default)
		{
			LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType,
			new object[] { exchange.Type, okxOrder }, null);
			return null;
		}
		return order;
	}

	/// <summary>
	/// Преобразование сообщения об ордере в обновление ордера и сделку из обобщённой версии программы
	/// </summary>
	public static OrderUpdates? ToOrderUpdates(this OKXOrderMessage okxOrder, IExchange exchange)
	{
		// The message is first converted as a full order; when that conversion fails, no update or
		// trade is produced.
		Order? order = okxOrder.ToOrder(exchange);
		if (order is null)
			return null;

		OrderSide updateSide = okxOrder.OrderSide switch
		{
			Enums.OKXOrderSide.buy => OrderSide.Buy,
			_ => OrderSide.Sell,
		};
		// A fee charged in the asset at the start of the title is treated as base-asset
		// commission. A fee charged in the asset at the end of the title is the quote fee. Both
		// are taken as absolute values.
		decimal commission = Math.Abs(order.Symbol.Title
		.StartsWith(okxOrder.FillFeeAsset, StringComparison.OrdinalIgnoreCase) ?
		okxOrder.FillFee : decimal.Zero);

		decimal fee = Math.Abs(order.Symbol.Title
		.EndsWith(okxOrder.FillFeeAsset, StringComparison.OrdinalIgnoreCase) ?
		okxOrder.FillFee : decimal.Zero);

		long tradeQuantity;
		if (order.Symbol.Type == SymbolType.Future)
		{
			tradeQuantity = order.Symbol.GetLongQuantity(
			((okxOrder.QuantityFilled * order.Symbol.ContractValue) ?? decimal.Zero) - commission);
		}
		else
		{
			// On spot, a base-asset commission is removed from the filled quantity and added to
			// the fee at the fill price. For example, a 0.5 fill with a fee of -0.001 in the base
			// asset at price 60000 records 0.499 and a fee of 60.
			tradeQuantity = order.Symbol
			.GetLongQuantity((okxOrder.QuantityFilled ?? decimal.Zero) - commission);
			fee += commission * (okxOrder.FillPrice ?? decimal.Zero);
		}

		Trade? updatesTrade = null;
		// An update whose filled quantity rounds to zero, for example a status change without a
		// fill, carries no Trade.
		if (tradeQuantity != 0)
		{
			updatesTrade = new Trade(order.Symbol, order.Symbol
			.GetLongPrice(okxOrder.FillPrice ?? decimal.Zero), tradeQuantity,
			okxOrder.UpdateTime, updateSide)
			{ Fee = fee };
			Enums.OKXCategoryType? categoryType = okxOrder.CategoryType;
			if (categoryType.HasValue)
			{
				// Category values not listed here leave the trade's TradeState unchanged.
				switch (categoryType.GetValueOrDefault())
				{
				case Enums.OKXCategoryType.normal:
					updatesTrade.TradeState = TradeStateEnum.Normal;
					break;
				case Enums.OKXCategoryType.full_liquidation:
					updatesTrade.TradeState = TradeStateEnum.Liquidation;
					break;
				case Enums.OKXCategoryType.partial_liquidation:
					updatesTrade.TradeState = TradeStateEnum.PartialLiquidation;
					break;
				case Enums.OKXCategoryType.adl:
					updatesTrade.TradeState = TradeStateEnum.ADL;
					break;
				}
			}
		}

		return new OrderUpdates(order, updatesTrade);
	}

	public static Position? ToPosition(this OKXPosition okxPosition, Symbol symbol)
	{
		decimal positionQuantity = okxPosition.Quantity ?? decimal.Zero;
		decimal averagePrice = okxPosition.AveragePrice ?? decimal.Zero;

		// A position with both zero average price and zero quantity is treated as absent.
		if (averagePrice == 0m && positionQuantity == 0m)
			return null;

		Position position = new Position(symbol)
		{
			EntryPrice = symbol.GetLongPrice(averagePrice),
			UnrealizedPnl = okxPosition.UnrealizedPnl ?? decimal.Zero,
			AdlRiskLevel = okxPosition.ToAdlRiskLevel(),
		};

		// Short positions get a negative quantity. For example, 3 contracts of a future with
		// ContractValue 0.01 become -0.03 before conversion to the long unit.
		int sign = okxPosition.PositionSide == Enums.OKXPositionSide.@short ? -1 : 1;
		if (symbol.Type == SymbolType.Future)
			position.Quantity = symbol.GetLongQuantity(positionQuantity * symbol.ContractValue!.Value) * sign;
		else
			position.Quantity = symbol.GetLongQuantity(positionQuantity) * sign;

		return position;
	}

	public static byte? ToAdlRiskLevel(this OKXPosition okxPosition)
	{
		if (!okxPosition.Adl.HasValue)
			return null;

		// Clamps the exchange ADL level into the range 1 to 5, so 0 becomes 1 and 7 becomes 5.
		return (byte)Math.Max(1, Math.Min(okxPosition.Adl.Value, 5));
	}
}
