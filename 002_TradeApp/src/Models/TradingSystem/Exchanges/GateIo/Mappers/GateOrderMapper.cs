/*
 * Maps Gate.io spot and futures orders, trigger orders and positions from REST and socket models
 * into Order and Position. Each order mapper first looks up the Symbol in exchange.SymbolStorage
 * by name and spot or future type; if it is absent, the mapper logs ExchangeOrderMissingSymbol and
 * returns null. Prices go through symbol.GetLongPrice, and a null price becomes 0. After the Order
 * is built, an Invalid type is logged as ExchangeOrderNotSupportedType and null is returned, so
 * callers must handle null. Futures quantities are signed contract counts: the sign gives the side
 * and the magnitude times ContractValue gives the stored quantity. Both plain futures order models
 * share MapFuturesOrder through IGateIoFuturesOrder.
 */
using System.Globalization;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Interfaces;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;

internal static class GateOrderMapper
{
    public static Order ToOrder(this GateIoSpotOrder gateOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[gateOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
                [exchange.Type, gateOrder]);
            return null;
        }

        // The order type comes from the Gate type string together with the order's text, so the
        // text can change the resulting type.
        OrderType type = GateIoEnumConverters.ConvertOrderType(gateOrder.Type, gateOrder.Text);
        // The side is a direct numeric cast, so the Gate side enum values must line up with
        // OrderSide. The text serves as the order's client identifier.
        Order order = new Order(gateOrder.Text, symbol, type, (OrderSide)gateOrder.Side, gateOrder.CreateTime)
        {
            ExchangeOrderID = gateOrder.Id.ToString(CultureInfo.InvariantCulture),
            Price = symbol.GetLongPrice(gateOrder.Price ?? 0),
            Quantity = gateOrder.Quantity,
            ExecutedQuantity = gateOrder.QuantityFilled,
            Status = GateIoEnumConverters.ConvertOrderStatus(gateOrder.Status),
            UpdateTime = gateOrder.UpdateTime,
            TimeInForce = GateIoEnumConverters.ConvertTimeInForce(gateOrder.TimeInForce),
        };

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType,
                [exchange.Type, gateOrder]);
            return null;
        }
        
        return order;
    }

    /// <summary>
    /// Maps a spot trigger order socket message. A null ClientID becomes an empty string, and the
    /// status is taken from Reason. UpdateTime is set to CreateTime, and ExecutedQuantity is not
    /// assigned.
    /// </summary>
    public static Order ToOrder(this GateIoSpotTriggerOrderMessage gateOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[gateOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
                [exchange.Type, gateOrder]);
            return null;
        }

        string text = gateOrder.ClientID ?? string.Empty;
        // The stop price is computed first because ConvertOrderType uses it to decide the type.
        long stopPrice = symbol.GetLongPrice(gateOrder.TriggerPrice ?? 0);
        OrderType type = GateIoEnumConverters.ConvertOrderType(gateOrder.Type, text, stopPrice);

        Order order = new Order(text, symbol, type, (OrderSide)gateOrder.Side, gateOrder.CreateTime)
        {
            ExchangeOrderID = gateOrder.Id,
            Price = symbol.GetLongPrice(gateOrder.Price ?? 0),
            Quantity = gateOrder.Quantity,
            Status = GateIoEnumConverters.ConvertOrderStatus(gateOrder.Reason),
            StopPrice = stopPrice,
            UpdateTime = gateOrder.CreateTime,
            IsTrigger = true
        };
        
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType,
                [exchange.Type, gateOrder]);
            return null;
        }
        
        return order;
    }
    
    /// <summary>
    /// In the REST spot trigger model, the nested Order holds the text, type, side, price and
    /// quantity, while Trigger holds the stop price; the status again comes from Reason.
    /// </summary>
    public static Order ToOrder(this GateIoSpotTriggerOrder gateOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[gateOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
                [exchange.Type, gateOrder]);
            return null;
        }

        string text = gateOrder.Order.Text;
        long stopPrice = symbol.GetLongPrice(gateOrder.Trigger.Price);
        OrderType type = GateIoEnumConverters.ConvertOrderType(gateOrder.Order.Type, text, stopPrice);
        OrderSide side = (OrderSide)gateOrder.Order.Side;

        Order order = new Order(text, symbol, type, side, gateOrder.CreateTime)
        {
            ExchangeOrderID = gateOrder.Id.ToString(CultureInfo.InvariantCulture),
            Price = symbol.GetLongPrice(gateOrder.Order.Price ?? 0),
            Quantity = gateOrder.Order.Quantity,
            Status = GateIoEnumConverters.ConvertOrderStatus(gateOrder.Reason),
            StopPrice = stopPrice,
            UpdateTime = gateOrder.CreateTime,
            IsTrigger = true
        };
        
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType,
                [exchange.Type, gateOrder]);
            return null;
        }
        
        return order;
    }

    public static Order ToOrder(this GateIoFuturesOrder gateOrder, IExchange exchange)
    {
        return MapFuturesOrder(exchange, gateOrder);
    }

    public static Order ToOrder(this GateIoFuturesOrderMessage gateOrder, IExchange exchange)
    {
        return MapFuturesOrder(exchange, gateOrder);
    }

    /// <summary>
    /// Maps a futures trigger order. When its nested Order is null, it returns null without logging
    /// anything.
    /// </summary>
    public static Order ToOrder<T>(this GateIoFuturesTriggerOrder<T> gateOrder, IExchange exchange)
        where T : IGateIoFuturesTriggerOrderInitial
    {
        if (gateOrder.Order == null) return null;

        Symbol? symbol = exchange.SymbolStorage[gateOrder.Order.Contract, SymbolType.Future];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
                [exchange.Type, gateOrder]);
            return null;
        }
        
        // A nonzero QuantityDecimal takes precedence over Quantity; for example, a QuantityDecimal
        // of 0 with a Quantity of -3 yields -3.
        decimal orderQuantity = gateOrder.Order.QuantityDecimal != decimal.Zero 
            ? gateOrder.Order.QuantityDecimal
            : gateOrder.Order.Quantity;
        string orderText = gateOrder.Order.Text;
        // The type is decided from the text, the limit price, the signed quantity and the trigger
        // price, without a Gate type string.
        OrderType type = GateIoEnumConverters.ConvertOrderType(orderText,
            gateOrder.Order.Price,
            orderQuantity,
            gateOrder.Trigger.Price);
        // The quantity sign gives the side; a close-position order has no size, so its trigger
        // rule does (rule 1 means Buy).
        OrderSide side = orderQuantity > 0 || orderQuantity == 0 && gateOrder.Trigger.Rule == 1 ? OrderSide.Buy : OrderSide.Sell;

        // The quantity is the absolute contract count times ContractValue, which must be set, or
        // .Value throws. For example, -3 contracts at 0.01 give a Sell order of 0.03. UpdateTime
        // is TriggerTime.
        Order order = new Order(orderText, symbol, type, side, gateOrder.CreateTime)
        {
            ExchangeOrderID = gateOrder.Id.ToString(CultureInfo.InvariantCulture),
            Price = symbol.GetLongPrice(gateOrder.Order.Price ?? 0),
            Quantity = Math.Abs(orderQuantity * symbol.ContractValue!.Value),
            Status = GateIoEnumConverters.ConvertOrderStatus(gateOrder.FinishType),
            StopPrice = symbol.GetLongPrice(gateOrder.Trigger.Price ?? 0),
            UpdateTime = gateOrder.TriggerTime,
            IsTrigger = true
        };
        
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType,
                [exchange.Type, gateOrder]);
            return null;
        }

        return order;
    }
    
    /// <summary>
    /// ExecutedQuantity is derived as Quantity minus QuantityRemaining, so 10 ordered with 4
    /// remaining gives 6. The status combines the message's event with its finish type.
    /// </summary>
    public static Order ToOrder(this GateIoSpotOrderMessage gateOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[gateOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
                [exchange.Type, gateOrder]);
            return null;
        }
        
        OrderType type = GateIoEnumConverters.ConvertOrderType(gateOrder.Type, gateOrder.Text);
        Order order = new Order(gateOrder.Text, symbol, type, (OrderSide)gateOrder.Side, gateOrder.CreateTime)
        {
            ExchangeOrderID = gateOrder.Id,
            Price = symbol.GetLongPrice(gateOrder.Price ?? 0),
            Quantity = gateOrder.Quantity,
            ExecutedQuantity = gateOrder.Quantity - gateOrder.QuantityRemaining,
            Status = GateIoEnumConverters.ConvertOrderUpdateEvent(gateOrder.Event, gateOrder.FinishType),
            UpdateTime = gateOrder.UpdateTime,
            TimeInForce = GateIoEnumConverters.ConvertTimeInForce(gateOrder.TimeInForce),
        };
        
        // For take-profit orders the mapped price is moved into StopPrice and Price is cleared.
        if (type == OrderType.TakeProfit) 
        {
            order.StopPrice = order.Price;
            order.Price = null;
        }
        
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType,
                [exchange.Type, gateOrder]);
            return null;
        }
        
        return order;
    }

    /// <summary>
    /// Returns null only when both the entry price and the quantity are zero; an entry price of 0
    /// with 2 contracts still maps. The quantity is contracts times ContractValue, which must be
    /// set, converted with GetLongQuantity.
    /// </summary>
    public static Position? ToPosition(this GateIoFuturesPosition gatePosition, Symbol symbol)
    {
        bool ableToCalc = gatePosition.EntryPrice != 0 || gatePosition.Quantity != 0;
        if (!ableToCalc) return null;
        return new Position(symbol)
        {
            EntryPrice = symbol.GetLongPrice(gatePosition.EntryPrice),
            Quantity = symbol.GetLongQuantity(gatePosition.Quantity * symbol.ContractValue!.Value),
            UnrealizedPnl = gatePosition.UnrealizedPnl,
            AdlRiskLevel = gatePosition.ToAdlRiskLevel()
        };
    }

    /// <summary>
    /// Both position models share the private ranking-to-risk conversion below.
    /// </summary>
    public static byte? ToAdlRiskLevel(this GateIoFuturesPosition gatePosition)
    {
        return ToAdlRiskLevel(gatePosition.AdlRanking);
    }

    public static byte? ToAdlRiskLevel(this GateIoFuturesPositionMessage gatePosition)
    {
        return ToAdlRiskLevel(gatePosition.AdlRanking);
    }

    /// <summary>
    /// The shared mapper for futures orders from REST and from socket messages.
    /// </summary>
    private static Order? MapFuturesOrder(IExchange exchange, IGateIoFuturesOrder gateOrder)
    {
        Symbol? symbol = exchange.SymbolStorage[gateOrder.Contract, SymbolType.Future];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
                [exchange.Type, gateOrder]);
            return null;
        }
        
        // A quantity of zero maps to Sell.
        OrderSide side = gateOrder.Quantity > 0 ? OrderSide.Buy : OrderSide.Sell;
        decimal quantity = Math.Abs(gateOrder.Quantity * symbol.ContractValue!.Value);
        // This variable holds the unfilled amount in base units; ExecutedQuantity below subtracts
        // it from the full quantity. For example, 5 contracts with 2 remaining at a contract value
        // of 10 give quantity 50, remaining 20 and executed 30.
        decimal executedQuantity = Math.Abs(gateOrder.QuantityRemaining * symbol.ContractValue!.Value);
        long orderPrice = symbol.GetLongPrice(gateOrder.Price ?? 0);
        // An amended text wins unless it is null or "-", in which case the original Text is used.
        string orderText = gateOrder.AmendText is null or "-" ? gateOrder.Text : gateOrder.AmendText;
        
        OrderType type = GateIoEnumConverters.ConvertOrderType(orderText,
            orderPrice,
            quantity);

        // UpdateTime falls back from FinishTime to UpdateTime to CreateTime, taking the first one
        // that is set.
        Order order = new Order(orderText, symbol, type, side, gateOrder.CreateTime)
        {
            ExchangeOrderID = gateOrder.Id.ToString(CultureInfo.InvariantCulture),
            ExecutedQuantity = quantity - executedQuantity,
            Quantity = quantity,
            Status = GateIoEnumConverters.ConvertOrderStatus(gateOrder.FinishedAs),
            UpdateTime = gateOrder.FinishTime ?? gateOrder.UpdateTime ?? gateOrder.CreateTime,
            TimeInForce = GateIoEnumConverters.ConvertTimeInForce(gateOrder.TimeInForce),
        };
        // A take-profit order stores its price as StopPrice and leaves Price unset; every other
        // type stores it as Price.
        if (type == OrderType.TakeProfit)
        {
            order.StopPrice = orderPrice;
        }
        else
        {
            order.Price = orderPrice;
        }

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType,
                [exchange.Type, gateOrder]);
            return null;
        }

        return order;
    }
    
    /// <summary>
    /// Turns Gate's ADL ranking into a risk level. Null, 0, or 6 and above give null; otherwise the
    /// level is 6 minus the ranking, so ranking 1 becomes level 5 and ranking 5 becomes level 1.
    /// </summary>
    private static byte? ToAdlRiskLevel(byte? adlRanking)
    {
        const byte InvalidAdlRanking = 6;
        const byte MaxAdlRisk = 5;
        
        if (adlRanking is null or 0 or >= InvalidAdlRanking)
            return null;

        return (byte)(InvalidAdlRanking - Math.Min(adlRanking.Value, MaxAdlRisk));
    }
}
