/*
 * Converts Bitget spot and futures order records, from REST responses and socket messages, into
 * the app's Order, and converts Bitget positions into Position. Each ToOrder looks up the symbol
 * in the exchange's SymbolStorage by market type, and logs and returns null when the symbol is
 * missing. It then builds the order with type Invalid and sets the real type through
 * ConvertOrderType, which receives the partly built order. After that it flags trigger types,
 * applies fix-ups for that source, and logs and returns null if the type is still Invalid. Prices
 * become long values through the symbol, so the lookup has to succeed before any field is mapped.
 */
using System.Diagnostics.CodeAnalysis;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;

using TradeApp.Core;
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Platform naming")]
internal static class BitgetOrderMapper
{
    /// <summary>
    /// Maps a spot order from a REST response; the symbol is looked up as Spot, so a futures symbol
    /// of the same name is not matched.
    /// </summary>
    public static Order? ToOrder(this BitgetSpotOrder bitgetOrder, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[bitgetOrder.Symbol, SymbolType.Spot];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, exchange.Type, bitgetOrder);
            return null;
        }

        // The type starts as Invalid because ConvertOrderType is given this order object, so every
        // field is filled in before the type is decided.
        var order = new Order(bitgetOrder.ClientOrderId, symbol, OrderType.Invalid, BitgetEnumConverters.ConvertOrderSide(bitgetOrder.Side), bitgetOrder.CreateTime)
        {
            ExchangeOrderID = bitgetOrder.Id,
            ExecutedQuantity = bitgetOrder.ExecutedQuantity,
            Price = symbol.GetLongPrice(bitgetOrder.Price),
            Quantity = bitgetOrder.Quantity,
            Status = BitgetEnumConverters.ConvertOrderStatus(bitgetOrder.Status),
            UpdateTime = bitgetOrder.UpdateTime,
            TimeInForce = BitgetEnumConverters.ConvertTimeInForce(bitgetOrder.TimeInForce),
        };

        // The spot REST stop price is nullable; when it is absent, StopPrice keeps whatever value
        // Order gives it by default.
        if (bitgetOrder.StopPrice != null)
        {
            order.StopPrice = symbol.GetLongPrice(bitgetOrder.StopPrice.Value);
        }

        order.Type = BitgetEnumConverters.ConvertOrderType(bitgetOrder.Type, order);

        // StopLimit, StopMarket, StopLoss and TakeProfit are flagged as triggers; every other type
        // leaves IsTrigger as the constructor set it.
        switch (order.Type)
        {
            case OrderType.StopLimit:
            case OrderType.StopMarket:
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                order.IsTrigger = true;
                break;
            default:
                break;
        }

        // For spot take-profit orders the order price is copied into StopPrice, so the two are
        // equal after this step.
        if (order.Type == OrderType.TakeProfit)
        {
            order.StopPrice = order.Price;
        }

        // This check comes last, so the trigger and stop-price steps still run on an unsupported
        // order, but the result is then logged and discarded.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, exchange.Type, bitgetOrder);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Maps a futures order from a REST response; unlike the spot version, StopPrice is always
    /// converted and take-profit orders keep their own stop price.
    /// </summary>
    public static Order? ToOrder(this BitgetFuturesOrder bitgetOrder, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[bitgetOrder.Symbol, SymbolType.Future];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, exchange.Type, bitgetOrder);
            return null;
        }

        var order = new Order(bitgetOrder.ClientOrderId, symbol, OrderType.Invalid, BitgetEnumConverters.ConvertOrderSide(bitgetOrder.Side), bitgetOrder.CreateTime)
        {
            ExchangeOrderID = bitgetOrder.Id,
            ExecutedQuantity = bitgetOrder.ExecutedQuantity,
            Price = symbol.GetLongPrice(bitgetOrder.Price),
            Quantity = bitgetOrder.Quantity,
            Status = BitgetEnumConverters.ConvertOrderStatus(bitgetOrder.Status),
            StopPrice = symbol.GetLongPrice(bitgetOrder.StopPrice),
            UpdateTime = bitgetOrder.UpdateTime,
            TimeInForce = BitgetEnumConverters.ConvertTimeInForce(bitgetOrder.TimeInForce),
        };

        order.Type = BitgetEnumConverters.ConvertOrderType(bitgetOrder.Type, order);

        switch (order.Type)
        {
            case OrderType.StopLimit:
            case OrderType.StopMarket:
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                order.IsTrigger = true;
                break;
            default:
                break;
        }

        // A stop-limit or stop-market futures order whose raw Bitget status is Unknown is reported
        // as Open; the test reads the Bitget status, not the converted one.
        if (bitgetOrder.Status == Enums.BitgetOrderStatus.Unknown && order.Type is OrderType.StopLimit or OrderType.StopMarket)
        {
            order.Status = OrderStatus.Open;
        }

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, exchange.Type, bitgetOrder);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Maps a futures order pushed over the socket; it differs from the REST futures mapping only
    /// in how stop orders get their price.
    /// </summary>
    public static Order? ToOrder(this BitgetFuturesOrderMessage bitgetOrder, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[bitgetOrder.Symbol, SymbolType.Future];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, exchange.Type, bitgetOrder);
            return null;
        }

        var side = BitgetEnumConverters.ConvertOrderSide(bitgetOrder.Side);

        var order = new Order(bitgetOrder.ClientOrderId, symbol, OrderType.Invalid, side, bitgetOrder.CreateTime)
        {
            ExchangeOrderID = bitgetOrder.Id,
            ExecutedQuantity = bitgetOrder.ExecutedQuantity,
            Price = symbol.GetLongPrice(bitgetOrder.Price),
            Quantity = bitgetOrder.Quantity,
            Status = BitgetEnumConverters.ConvertOrderStatus(bitgetOrder.Status),
            StopPrice = symbol.GetLongPrice(bitgetOrder.StopPrice),
            UpdateTime = bitgetOrder.UpdateTime,
            TimeInForce = BitgetEnumConverters.ConvertTimeInForce(bitgetOrder.TimeInForce),
        };

        order.Type = BitgetEnumConverters.ConvertOrderType(bitgetOrder.Type, order);

        switch (order.Type)
        {
            case OrderType.StopLimit:
            case OrderType.StopMarket:
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                order.IsTrigger = true;
                break;
            default:
                break;
        }

        // For stop-limit and stop-market orders, Price is replaced with the execute price from the
        // message, overwriting the price set above.
        if (order.Type is OrderType.StopLimit or OrderType.StopMarket)
        {
            // A zero execute price leaves Price null, not a zero price; any other value is scaled
            // through the symbol.
            order.Price = bitgetOrder.ExecutePrice != decimal.Zero ? symbol.GetLongPrice(bitgetOrder.ExecutePrice) : null;
        }

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, exchange.Type, bitgetOrder);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Maps a spot order pushed over the socket; the quantity can be recomputed here before the
    /// order is built.
    /// </summary>
    public static Order? ToOrder(this BitgetSpotOrderMessage bitgetOrder, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[bitgetOrder.Symbol, SymbolType.Spot];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, exchange.Type, bitgetOrder);
            return null;
        }

        var side = BitgetEnumConverters.ConvertOrderSide(bitgetOrder.Side);

        decimal quantity = bitgetOrder.Quantity;

        // The quantity is recomputed only when there is no stop price or the plan type is total;
        // otherwise the message quantity is used unchanged.
        if (bitgetOrder.StopPrice == decimal.Zero || bitgetOrder.PlanType == Enums.BitgetSpotOrderPlanType.total)
        {
            // With a nonzero price, a buy divides the quantity by the price and a sell keeps it;
            // with a zero price, AlternativeQuantity is used. The result is rounded to
            // StepSizeCount decimals, e.g. a buy of 100 at price 3 with StepSizeCount 4 gives
            // 33.3333.
            quantity = decimal.Round(bitgetOrder.Price != decimal.Zero
                ? side == OrderSide.Buy ? (bitgetOrder.Quantity / bitgetOrder.Price) : bitgetOrder.Quantity
                : bitgetOrder.AlternativeQuantity, (int)symbol.StepSizeCount);
        }

        var order = new Order(bitgetOrder.ClientOrderId, symbol, OrderType.Invalid, side, bitgetOrder.CreateTime)
        {
            ExchangeOrderID = bitgetOrder.Id,
            ExecutedQuantity = bitgetOrder.ExecutedQuantity,
            Price = symbol.GetLongPrice(bitgetOrder.Price),
            Quantity = quantity,
            Status = BitgetEnumConverters.ConvertOrderStatus(bitgetOrder.Status),
            StopPrice = symbol.GetLongPrice(bitgetOrder.StopPrice),
            UpdateTime = bitgetOrder.UpdateTime,
            TimeInForce = BitgetEnumConverters.ConvertTimeInForce(bitgetOrder.TimeInForce),
        };

        order.Type = BitgetEnumConverters.ConvertOrderType(bitgetOrder.Type, order);

        switch (order.Type)
        {
            case OrderType.StopLimit:
            case OrderType.StopMarket:
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                order.IsTrigger = true;
                break;
            default:
                break;
        }

        // As in the spot REST mapping, a take-profit order's StopPrice is set to its Price.
        if (order.Type == OrderType.TakeProfit)
        {
            order.StopPrice = order.Price;
        }

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, exchange.Type, bitgetOrder);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Returns null only when both entry price and quantity are zero; a zero quantity with a
    /// nonzero entry price still yields a Position.
    /// </summary>
    public static Position? ToPosition(this BitgetPosition bitgetPosition, Symbol symbol)
    {
        if (bitgetPosition.EntryPrice == decimal.Zero && bitgetPosition.Quantity == decimal.Zero)
        {
            return null;
        }

        // A short side negates whatever GetLongQuantity returns, so a short of quantity q is
        // stored as -q; long and any other side stay positive.
        int mult = bitgetPosition.PositionSide == Enums.BitgetPositionSide.@short ? -1 : 1;

        return new Position(symbol)
        {
            EntryPrice = symbol.GetLongPrice(bitgetPosition.EntryPrice),
            Quantity = symbol.GetLongQuantity(bitgetPosition.Quantity) * mult,
            UnrealizedPnl = bitgetPosition.UnrealizedPnl,
        };
    }
}
