using Braroro.Shared.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using TradeApp.Models.Notification;
using TradeApp.Core.Utils;
using System.Globalization;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;

/// <summary>
/// Provides methods to map Kucoin REST and Socket order data models
/// to internal <see cref="Order"/> and <see cref="OrderUpdates"/> representations.
/// </summary>
internal static class KucoinOrderMapper
{
    #region Stop Orders
    /// <summary>
    /// Converts a Kucoin spot stop order message into an internal <see cref="Order"/>.
    /// </summary>
    /// <param name="kucoinOrder">The stop order message from Kucoin.</param>
    /// <param name="exchange">The exchange implementation providing symbol resolution.</param>
    /// <returns>An internal <see cref="Order"/> or <c>null</c> if the symbol was not found.</returns>
    public static Order? ToOrder(this KucoinSpotStopOrderDataMessage kucoinOrder, IExchange exchange)
    {
        // Orders for symbols missing from storage are logged and dropped instead of being mapped.
        Symbol? symbol = exchange.SymbolStorage[kucoinOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, kucoinOrder]);
            return null;
        }

        // Map base fields
        OrderSide side = KucoinEnumConverters.ConvertOrderSide(kucoinOrder.Side);
        // The type starts as Invalid and is resolved after construction, because ConvertOrderType
        // receives the partly filled order.
        var order = new Order(string.Empty, symbol, OrderType.Invalid, side, kucoinOrder.CreateTime)
        {
            ExchangeOrderID = kucoinOrder.OrderID,
            Price = kucoinOrder.Price == 0 ? null : symbol.GetLongPrice(kucoinOrder.Price),
            Quantity = kucoinOrder.Quantity == 0 ? kucoinOrder.FundsQuantity / kucoinOrder.StopPrice : kucoinOrder.Quantity,
            Status = KucoinEnumConverters.ConvertStopOrderStatus(kucoinOrder.ExecutionType, kucoinOrder.Error),
            StopPrice = symbol.GetLongPrice(kucoinOrder.StopPrice),
            RejectReason = KucoinEnumConverters.ConvertToRejectReason(kucoinOrder.Error),
            RejectReasonOriginal = kucoinOrder.Error,
            IsTrigger = true
        };

        // Determine order type
        order.Type = KucoinEnumConverters.ConvertOrderType(kucoinOrder.OrderType, order);

        // An unresolved type means the exchange order kind is unsupported; the order is logged and
        // dropped.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, kucoinOrder]);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Converts a Kucoin futures stop order message into an internal <see cref="Order"/>.
    /// </summary>
    /// <param name="kucoinOrder">The futures stop order message from Kucoin.</param>
    /// <param name="exchange">The exchange implementation providing symbol resolution.</param>
    /// <returns>An internal <see cref="Order"/> or <c>null</c> if the symbol was not found.</returns>
    public static Order? ToOrder(this KucoinFuturesStopOrderDataMessage kucoinOrder, IExchange exchange)
    {
        // Unlike the other mappers, this missing-symbol log passes only the exchange type, not the
        // message.
        Symbol? symbol = exchange.SymbolStorage[kucoinOrder.Symbol, SymbolType.Future];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type]);
            return null;
        }

        // Map base fields
        OrderSide side = KucoinEnumConverters.ConvertOrderSide(kucoinOrder.Side.GetValueOrDefault());
        // A missing Side falls back to the enum default through GetValueOrDefault.
        var order = new Order(string.Empty, symbol, OrderType.Invalid, side, kucoinOrder.CreateTime)
        {
            ExchangeOrderID = kucoinOrder.OrderID,
            Price = kucoinOrder.Price == 0 ? null : symbol.GetLongPrice(kucoinOrder.Price),
            Quantity = ((decimal)kucoinOrder.Quantity).ApplyContractValue(symbol.ContractValue),
            Status = KucoinEnumConverters.ConvertStopOrderStatus(kucoinOrder.ExecutionType, null),
            StopPrice = symbol.GetLongPrice(kucoinOrder.StopPrice),
            IsTrigger = true
        };

        // Determine order type
        order.Type = KucoinEnumConverters.ConvertOrderType(kucoinOrder.OrderType, order);

        // Unsupported futures stop types are logged and dropped like the spot ones.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, kucoinOrder]);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Converts a Kucoin spot order into an internal <see cref="Order"/>.
    /// </summary>
    /// <param name="kucoinOrder">The spot order from Kucoin.</param>
    /// <param name="exchange">The exchange implementation providing symbol resolution.</param>
    /// <returns>An internal <see cref="Order"/> or <c>null</c> if the symbol was not found.</returns>
    public static Order? ToOrder(this KucoinSpotOrder kucoinOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[kucoinOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, kucoinOrder]);
            return null;
        }

        // A zero quantity means the order was sized by funds, so quantity is estimated as funds
        // divided by price, e.g. 100 funds at price 50 gives 2.
        var order = new Order(kucoinOrder.ClientOrderId, symbol, OrderType.Invalid, KucoinEnumConverters.ConvertOrderSide(kucoinOrder.Side), kucoinOrder.CreateTime)
        {
            ExchangeOrderID = kucoinOrder.Id,
            ExecutedQuantity = kucoinOrder.Quantity - kucoinOrder.RemainQuantity,
            Price = symbol.GetLongPrice(kucoinOrder.Price),
            Quantity = kucoinOrder.Quantity == 0 ? kucoinOrder.FundsQuantity / kucoinOrder.Price : kucoinOrder.Quantity,
            Status = kucoinOrder.ActiveStatus ? OrderStatus.Open : kucoinOrder.RemainQuantity == 0 ? OrderStatus.Filled : OrderStatus.Cancelled,
            UpdateTime = kucoinOrder.UpdateTime,
            TimeInForce = KucoinEnumConverters.ConvertTimeInForce(kucoinOrder.TimeInForce, kucoinOrder.IsPostOnly)
        };

        // Determine order type
        order.Type = KucoinEnumConverters.ConvertOrderType(kucoinOrder.Type, order);

        // Unsupported spot order types are logged and the order is dropped.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, kucoinOrder]);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Converts a Kucoin futures order into an internal <see cref="Order"/>.
    /// </summary>
    /// <param name="kucoinOrder">The futures order from Kucoin.</param>
    /// <param name="exchange">The exchange implementation providing symbol resolution.</param>
    /// <returns>An internal <see cref="Order"/> or <c>null</c> if the symbol was not found.</returns>
    public static Order? ToOrder(this KucoinFuturesOrder kucoinOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[kucoinOrder.Symbol, SymbolType.Future];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, kucoinOrder]);
            return null;
        }
        // A futures order with no side cannot be mapped, so it is dropped without logging.
        if (kucoinOrder.Side == null)
            return null;
        var order = new Order(kucoinOrder.ClientOrderId, symbol, OrderType.Invalid, KucoinEnumConverters.ConvertOrderSide(kucoinOrder.Side.Value), kucoinOrder.CreateTime)
        {
            ExchangeOrderID = kucoinOrder.Id,
            ExecutedQuantity = ((decimal)kucoinOrder.ExecutedContractQuantity).ApplyContractValue(symbol.ContractValue),
            Price = symbol.GetLongPrice(kucoinOrder.Price),
            Quantity = ((decimal)kucoinOrder.ContractQuantity).ApplyContractValue(symbol.ContractValue),
            Status = KucoinEnumConverters.ConvertOrderStatus(kucoinOrder.Status),
            UpdateTime = kucoinOrder.UpdateTime,
            TimeInForce = KucoinEnumConverters.ConvertTimeInForce(kucoinOrder.TimeInForce, kucoinOrder.IsPostOnly)
        };
        // The stop price comes as text; only a parsable value sets StopPrice and marks the order
        // as a trigger.
        if (decimal.TryParse(kucoinOrder.StopPrice, NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out decimal stopPrice))
        {
            order.StopPrice = symbol.GetLongPrice(stopPrice);
            order.IsTrigger = true;
        }

        // Determine order type
        order.Type = KucoinEnumConverters.ConvertOrderType(kucoinOrder.Type, order);
        // Stop and take-profit types are triggers even when no stop price parsed from the text.
        switch (order.Type)
        {
            case OrderType.StopLimit:
            case OrderType.StopMarket:
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                order.IsTrigger = true;
                break;
        }

        // The type check runs after the trigger flag is set, so the flag only matters for orders
        // that are returned.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, kucoinOrder]);
            return null;
        }

        return order;
    }
    #endregion

    #region Orders

    /// <summary>
    /// Converts a Kucoin spot stop order into an internal <see cref="Order"/>.
    /// </summary>
    /// <param name="kucoinOrder">The spot stop order from Kucoin.</param>
    /// <param name="exchange">The exchange implementation providing symbol resolution.</param>
    /// <returns>An internal <see cref="Order"/> or <c>null</c> if the symbol was not found.</returns>
    public static Order? ToOrder(this KucoinSpotStopOrder kucoinOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[kucoinOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, kucoinOrder]);
            return null;
        }

        // As with other funds-sized stop orders, a zero quantity is estimated as funds divided by
        // the stop price.
        var order = new Order(kucoinOrder.ClientOrderId, symbol, OrderType.Invalid, KucoinEnumConverters.ConvertOrderSide(kucoinOrder.Side), kucoinOrder.CreateTime)
        {
            ExchangeOrderID = kucoinOrder.Id,
            Price = kucoinOrder.Price == 0 ? null : symbol.GetLongPrice(kucoinOrder.Price),
            StopPrice = symbol.GetLongPrice(kucoinOrder.StopPrice),
            Quantity = kucoinOrder.Quantity == 0 ? kucoinOrder.FundsQuantity / kucoinOrder.StopPrice : kucoinOrder.Quantity,
            Status = KucoinEnumConverters.ConvertStopOrderStatus(kucoinOrder.Status),
            IsTrigger = true
        };

        // Determine order type
        order.Type = KucoinEnumConverters.ConvertOrderType(kucoinOrder.Type, order);

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, kucoinOrder]);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Converts a Kucoin spot order data message into an <see cref="OrderUpdates"/> object
    /// containing an updated <see cref="Order"/> and an optional <see cref="Trade"/>.
    /// </summary>
    /// <param name="kucoinOrder">The order message received from Kucoin.</param>
    /// <param name="exchange">The exchange implementation providing symbol resolution.</param>
    /// <returns>An <see cref="OrderUpdates"/> instance or <c>null</c> if the symbol was not found.</returns>
    public static OrderUpdates? ToOrderUpdates(this KucoinSpotOrderDataMessage kucoinOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[kucoinOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, kucoinOrder]);
            return null;
        }

        OrderSide side = KucoinEnumConverters.ConvertOrderSide(kucoinOrder.Side);

        Order? order = null;

        // A 'received' event builds no Order, so the result can hold neither an order nor a trade.
        if (kucoinOrder.ExecutionType != KucoinExecutionType.received)
        {
            order = new Order(kucoinOrder.ClientOrderId, symbol, OrderType.Invalid, side, kucoinOrder.CreateTime)
            {
                ExchangeOrderID = kucoinOrder.OrderID,
                Price = kucoinOrder.Price == 0 ? null : symbol.GetLongPrice(kucoinOrder.Price),
                Quantity = kucoinOrder.Quantity,
                Status = KucoinEnumConverters.ConvertOrderStatus(kucoinOrder.Status, kucoinOrder.ExecutionType),
                ExecutedQuantity = kucoinOrder.ExecutedQuantity ?? 0
            };
            order.Type = KucoinEnumConverters.ConvertOrderType(kucoinOrder.OrderType, order);
        }



        // Only 'match' events carry a fill; TradePrice and TradeQuantity are assumed present and
        // throw if null.
        Trade? trade = null;
        if (kucoinOrder.ExecutionType == KucoinExecutionType.match)
        {
            trade = new Trade(symbol,
                symbol.GetLongPrice(kucoinOrder.TradePrice!.Value),
                symbol.GetLongQuantity(kucoinOrder.TradeQuantity!.Value),
                kucoinOrder.CreateTime,
                side);
        }

        // If order is created(not cancel) than order type must be determined
        if(order != null && order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, kucoinOrder]);
            return null;
        }

        return new OrderUpdates(order, trade);
    }

    /// <summary>
    /// Converts a Kucoin futures order data message into an <see cref="OrderUpdates"/> object
    /// containing an updated <see cref="Order"/> and an optional <see cref="Trade"/>.
    /// </summary>
    /// <param name="kucoinOrder">The order message received from Kucoin.</param>
    /// <param name="exchange">The exchange implementation providing symbol resolution.</param>
    /// <returns>An <see cref="OrderUpdates"/> instance or <c>null</c> if the symbol was not found.</returns>
    public static OrderUpdates? ToOrderUpdates(this KucoinFuturesOrderDataMessage kucoinOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[kucoinOrder.Symbol, SymbolType.Future];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, kucoinOrder]);
            return null;
        }

        OrderSide side = KucoinEnumConverters.ConvertOrderSide(kucoinOrder.Side);
        // Futures quantities and executed quantities are in contracts and are converted with
        // ContractValue.
        var order = new Order(kucoinOrder.ClientOrderId, symbol, OrderType.Invalid, side, kucoinOrder.CreateTime)
        {
            ExchangeOrderID = kucoinOrder.OrderID,
            ExecutedQuantity = kucoinOrder.ExecutedQuantity.ApplyContractValue(symbol.ContractValue),
            Price = kucoinOrder.Price == 0 ? null : symbol.GetLongPrice(kucoinOrder.Price),
            Quantity = kucoinOrder.Quantity.ApplyContractValue(symbol.ContractValue),
            Status = KucoinEnumConverters.ConvertOrderStatus(kucoinOrder.Status, kucoinOrder.ExecutionType),
        };
        order.Type = KucoinEnumConverters.ConvertOrderType(kucoinOrder.OrderType, order);

        Trade? trade = null;
        // A fill is recorded only when both TradePrice and TradeQuantity are present; otherwise
        // the trade stays null.
        if (kucoinOrder.ExecutionType == KucoinExecutionType.match)
        {
            if(kucoinOrder.TradePrice != null)
            if(kucoinOrder.TradeQuantity != null)
            {
                    TradeStateEnum tradeState = TradeStateEnum.Normal;
                // Liquidation and ADL fills are tagged so they can be told apart from normal
                // trades.
                if (kucoinOrder.TradeType == KucoinFuturesTradeType.liquid)
                {
                    tradeState = TradeStateEnum.Liquidation;
                }
                else if (kucoinOrder.TradeType == KucoinFuturesTradeType.adl)
                {
                    tradeState = TradeStateEnum.ADL;
                }

                trade = new Trade(symbol,
                    symbol.GetLongPrice(kucoinOrder.TradePrice.Value),
                    symbol.GetLongQuantity(kucoinOrder.TradeQuantity.Value.ApplyContractValue(symbol.ContractValue)),
                    kucoinOrder.CreateTime,
                    side)
                {
                    TradeState = tradeState
                };
            }
        }

        // The trade is discarded along with the order when the order type is unsupported.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, kucoinOrder]);
            return null;
        }

        return new OrderUpdates(order, trade);
    }
    #endregion

    #region Position
    /// <summary>
    /// Returns null for an empty position, where both entry price and contract quantity are zero.
    /// </summary>
    public static Position? ToPoisition(this KucoinFuturesPosition kucoinPosition, Symbol symbol )
    {
        if (kucoinPosition.EntryPrice == 0 && kucoinPosition.ContractQuantity == 0)
            return null;
        return new Position(symbol)
        {
            EntryPrice = symbol.GetLongPrice(kucoinPosition.EntryPrice),
            Quantity = symbol.GetLongQuantity(((decimal)kucoinPosition.ContractQuantity).ApplyContractValue(symbol.ContractValue)),
            UnrealizedPnl = kucoinPosition.UnrealizedPnl,
            AdlRiskLevel = ToAdlRiskLevel(kucoinPosition.AdlPercentage)
        };
    }

    /// <summary>
    /// Maps an ADL percentage to a risk level from 0 to 5; values are clamped to 0..1, so 0.41
    /// gives ceil(2.05) = 3 and 1.7 gives 5.
    /// </summary>
    public static byte? ToAdlRiskLevel(double? adlPercentage)
    {
        // Null, NaN and infinite values give no level instead of a clamped one.
        if (!adlPercentage.HasValue || double.IsNaN(adlPercentage.Value) || double.IsInfinity(adlPercentage.Value))
            return null;

        var percentage = Math.Max(0d, Math.Min(adlPercentage.Value, 1d));
        return (byte)Math.Min((byte)Math.Ceiling(percentage * 5d), (byte)5);
    }

    /// <summary>
    /// Parses the percentage with invariant culture; blank or unparsable text gives no level.
    /// </summary>
    public static byte? ToAdlRiskLevel(string? adlPercentage)
    {
        if (string.IsNullOrWhiteSpace(adlPercentage))
            return null;

        if (!double.TryParse(adlPercentage, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            return null;

        return ToAdlRiskLevel(parsed);
    }
    #endregion
}
