/*
 * Manages stop-loss, take-profit, cancellation and replacement of strategic orders for spot
 * symbols, with Kucoin as the default exchange type. Protective orders are built as
 * position-closing orders sized from the account's current position. Their stop price is offset
 * from the entry price or the dynamic average price. Replacements are queued in DelayedOrders
 * keyed by the old order's client ID. CancelOrder consults that queue before sending a cancel
 * message, and OnOrderPlaceError clears it when placement fails.
 */
#nullable enable
  #pragma warning disable 1591
using System;
using System.Linq;
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading;
  internal sealed class KucoinSpotStrategicOrderHandler
    : ExchangeStrategicOrderHandler
  {
    public KucoinSpotStrategicOrderHandler(StrategicOrderHandler mainHandler)
      : base(mainHandler, ExchangeType.Kucoin, SymbolType.Spot)
    {
    }

    /// <summary>
    /// Lets another exchange type reuse this spot handling unchanged.
    /// </summary>
    public KucoinSpotStrategicOrderHandler(StrategicOrderHandler mainHandler, ExchangeType exchangeType)
      : base(mainHandler, exchangeType, SymbolType.Spot)
    {
    }

    public override void ActualizeOrder(Order order) => ActualizeOrder(order, true);

    public override bool CancelOrder(Order order)
    {
      // The bus cancel message goes out only when no delayed replacement carries the same client
      // ID. Either way the order is registered with the main handler and the method reports true.
      if (DelayedOrders.All(item => !string.Equals(item.Value.Order.ClientID, order.ClientID, StringComparison.Ordinal)))
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, new InputCancelOrder(order));

      MainHandler.AddCancelOrder(order);

      return true;
    }

    public override Order? CreateStopLoss(AutoOrderParams autoOrderParams)
    {
      // Each lookup in this chain returns null on failure, which aborts creation without throwing.
      IExchangeUserConnection currentExchangeUserConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
      if (currentExchangeUserConnection == null)
        return null;

      var currentAccountPosition = currentExchangeUserConnection.Account.GetPosition(autoOrderParams.Symbol);
      if (currentAccountPosition == null)
        return null;

      var userConnectionByType = currentExchangeUserConnection.GetUserConnection(autoOrderParams.Symbol.Type);
      if (userConnectionByType == null)
        return null;

      string clientID = userConnectionByType.GenerateClientOrderID();
      var order = CreateCloseOrder(clientID, autoOrderParams, currentAccountPosition);

      // A sell close (long position) passes +Offset and a buy close passes -Offset. For example,
      // Offset 5 on a sell gives +5 here and -5 in CreateTakeProfit. The entry price is used when
      // set, otherwise the position's dynamic average price.
      order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? currentAccountPosition.GetAveragePrice(CalculateAveragePriceType.Dynamic), (order.Side == OrderSide.Buy ? 1 : -1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
      return order;
    }

    public override Order? CreateTakeProfit(AutoOrderParams autoOrderParams)
    {
      IExchangeUserConnection currentExchangeUserConnection = TradingCore.ExchangeUserConnectionStorage[autoOrderParams.ExchangeConnectionID];
      if (currentExchangeUserConnection == null)
        return null;

      var currentAccountPosition = currentExchangeUserConnection.Account.GetPosition(autoOrderParams.Symbol);
      if (currentAccountPosition == null)
        return null;

      var userConnectionByType = currentExchangeUserConnection.GetUserConnection(autoOrderParams.Symbol.Type);
      if (userConnectionByType == null)
        return null;

      string clientID = userConnectionByType.GenerateClientOrderID();
      var order = CreateCloseOrder(clientID, autoOrderParams, currentAccountPosition);

      // Signs mirror CreateStopLoss: a sell close gets -Offset and a buy close gets +Offset.
      order.StopPrice = StrategicOrderHandler.UseOffsetStopOrders(autoOrderParams.EntryPrice ?? currentAccountPosition.GetAveragePrice(CalculateAveragePriceType.Dynamic), (order.Side == OrderSide.Buy ? -1 : 1) * autoOrderParams.Offset, autoOrderParams.OffsetMode, autoOrderParams.Symbol);
      return order;
    }

    public override void OnOrderPlaceError(string orderID)
    {
      // The failed order ID is mapped back through the delayed-order records, and the resulting ID
      // is removed from the main handler.
      string originOrderID = ClearDelayedOrders(orderID);
      MainHandler.OnlyRemoveByID(originOrderID);
    }

    public override void PrepareOrderToPlace(ref Order order)
    {
      ExchangeAccount currentAccount = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID].Account;
      // With no open position the order is left as built. Otherwise its quantity is replaced by
      // the absolute real quantity of the position, so it closes exactly what is held.
      if (currentAccount.GetPosition(order.Symbol) is not { } position) return;
      order.Quantity = Math.Abs(order.Symbol.GetRealQuantity(position.Quantity));
    }

    public override void ReplaceOrder(Order newOrder, Order oldOrder, string? sourceID = null)
    {
      ClearEquals(ref newOrder, oldOrder);
      MainHandler.AddStrategicOrder(newOrder);
      // TryAdd keeps the first replacement registered for an old client ID. A later replacement
      // for the same old order is added to the main handler but not recorded here.
      DelayedOrders.TryAdd(oldOrder.ClientID, new DelayedOrder
      {
        Order = newOrder,
        SourceID = sourceID
      });
    }

    private static Order CreateCloseOrder(string clientID, AutoOrderParams autoOrderParams, Position position)
    {
      // The side is opposite to the position: a positive quantity sells, while zero or negative
      // buys. The quantity keeps its sign here, and PrepareOrderToPlace later makes it absolute.
      return new Order(clientID, autoOrderParams.Symbol, autoOrderParams.OrderType, position.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.Now)
      {
        ExchangeConnectionID = autoOrderParams.ExchangeConnectionID,
        IsPositionClose = true,
        Quantity = position.Quantity,
      };
    }
  }
