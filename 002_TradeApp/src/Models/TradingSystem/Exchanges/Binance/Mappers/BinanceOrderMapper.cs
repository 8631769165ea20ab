/*
 * Converts Binance spot and futures order, algo-order and position payloads, from both REST
 * responses and socket messages, into the app's Order, Position and OrderUpdates models. Every
 * converter first resolves the symbol from exchange.SymbolStorage by name and market type (Spot or
 * Future), and returns null when the symbol is unknown. Order converters also return null when the
 * Binance order type maps to OrderType.Invalid, logging a notification through
 * ProgramCore.LogManager in both cases. Prices become the symbol's long representation through
 * GetLongPrice, and the update converters also build a Trade when the message reports an
 * execution.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using static TradeApp.Models.TradingSystem.Exchanges.Binance.BinanceEnumConverters;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;

internal static class BinanceOrderMapper
{
    /// <summary>
    /// Maps a spot REST order, taking the symbol from the Spot storage, so a futures name that
    /// exists only as a Future symbol resolves to null here.
    /// </summary>
    public static Order ToOrder(this BinanceSpotOrder binanceOrder, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[binanceOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, binanceOrder]);
            return null;
        }

        // The spot order type is converted from the raw type together with the client order ID and
        // passed to the constructor, unlike the futures paths. Price is converted even when zero,
        // and a missing StopPrice becomes GetLongPrice(0) instead of null.
        var order = new Order(binanceOrder.ClientOrderId, symbol, ConvertOrderType(binanceOrder.Type, binanceOrder.ClientOrderId), ConvertOrderSide(binanceOrder.Side), binanceOrder.CreateTime)
        {
            ExchangeOrderID = binanceOrder.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ExecutedQuantity = binanceOrder.QuantityFilled,
            Price = symbol.GetLongPrice(binanceOrder.Price),
            Quantity = binanceOrder.Quantity,
            Status = ConvertOrderStatus(binanceOrder.Status),
            StopPrice = symbol.GetLongPrice(binanceOrder.StopPrice ?? 0),
            UpdateTime = binanceOrder.UpdateTime
        };

        // The order is fully built before this check, so an unsupported type still costs the
        // conversion work but the caller only ever sees null.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, binanceOrder]);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Maps a futures algo (trigger) order from REST and marks it IsTrigger. It sets no
    /// ExecutedQuantity or GoodTillTime, so those keep the Order defaults.
    /// </summary>
    public static Order ToOrder(this BinanceFuturesAlgoOrder binanceAlgoOrder, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[binanceAlgoOrder.Symbol, SymbolType.Future];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, binanceAlgoOrder]);
            return null;
        }

        // The type starts as Invalid because ConvertOrderType needs values from the built order.
        // The side is Sell only for SELL, and any other Binance side becomes Buy.
        var order = new Order(binanceAlgoOrder.ClientOrderId, symbol, OrderType.Invalid, binanceAlgoOrder.Side == TradeApp.Models.TradingSystem.Exchanges.Binance.Enums.BinanceOrderSide.SELL ? OrderSide.Sell : OrderSide.Buy, binanceAlgoOrder.CreateTime)
        {
            ExchangeOrderID = binanceAlgoOrder.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            IsPositionClose = binanceAlgoOrder.ClosePosition,
            Price = binanceAlgoOrder.Price == 0 ? null : symbol.GetLongPrice(binanceAlgoOrder.Price),
            Quantity = binanceAlgoOrder.Quantity,
            Status = ConvertOrderStatus(binanceAlgoOrder.Status),
            StopPrice = symbol.GetLongPrice(binanceAlgoOrder.StopPrice ?? 0),
            UpdateTime = binanceAlgoOrder.UpdateTime,
            IsTrigger = true,
            TimeInForce = ConvertToTimeInForce(binanceAlgoOrder.TimeInForce),
        };
        // This must run after the initializer, because it reads order.Quantity and
        // order.GoodTillTime from the finished order rather than the raw payload.
        order.Type = ConvertOrderType(binanceAlgoOrder.Type, order.Quantity, order.GoodTillTime);

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, binanceAlgoOrder]);
            return null;
        }

        return order;
    }
    
    /// <summary>
    /// Maps a regular futures REST order. ExecutedQuantity comes from LastFilledQuantity, and
    /// GoodTillTime is copied from the payload before the type is derived from it.
    /// </summary>
    public static Order ToOrder(this BinanceFuturesOrder binanceOrder, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[binanceOrder.Symbol, SymbolType.Future];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, binanceOrder]);
            return null;
        }

        var order = new Order(binanceOrder.ClientOrderId, symbol, OrderType.Invalid, binanceOrder.Side == TradeApp.Models.TradingSystem.Exchanges.Binance.Enums.BinanceOrderSide.SELL ? OrderSide.Sell : OrderSide.Buy, binanceOrder.CreateTime)
        {
            ExchangeOrderID = binanceOrder.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ExecutedQuantity = binanceOrder.LastFilledQuantity,
            IsPositionClose = binanceOrder.ClosePosition,
            Price = binanceOrder.Price == 0 ? null : symbol.GetLongPrice(binanceOrder.Price),
            Quantity = binanceOrder.Quantity,
            Status = ConvertOrderStatus(binanceOrder.Status),
            StopPrice = symbol.GetLongPrice(binanceOrder.StopPrice ?? 0),
            UpdateTime = binanceOrder.UpdateTime,
            GoodTillTime = binanceOrder.GoodTillDate,
            TimeInForce = ConvertToTimeInForce(binanceOrder.TimeInForce),
        };
        // Same ordering rule as the algo path: GoodTillTime must already be set on the order,
        // because the type conversion takes it as an argument.
        order.Type = ConvertOrderType(binanceOrder.Type, order.Quantity, order.GoodTillTime);

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, binanceOrder]);
            return null;
        }

        return order;
    }

    /// <summary>
    /// Maps a REST futures position, returning null for an unknown symbol without logging anything.
    /// </summary>
    public static Position ToPosition(this BinanceFuturesPosition binancePosition, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[binancePosition.Symbol, SymbolType.Future];

        if (symbol == null)
        {
            return null;
        }

        // A row with both entry price and quantity at zero is a flat position and is dropped. A
        // row with only one of them at zero is still mapped.
        if (binancePosition.EntryPrice == 0 && binancePosition.Quantity == 0)
        {
            return null;
        }

        return new Position(symbol)
        {
            EntryPrice = symbol.GetLongPrice(binancePosition.EntryPrice),
            Quantity = symbol.GetLongQuantity(binancePosition.Quantity),
            UnrealizedPnl = binancePosition.UnrealizedPnl
        };
    }

    /// <summary>
    /// The socket position variant is a plain static method, not an extension. It has no
    /// flat-position filter, so a closed position arrives as a Position with zero quantity, which
    /// lets subscribers see the close.
    /// </summary>
    public static Position ToPosition(BinanceFuturesPositionMessage binancePosition, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[binancePosition.Symbol, SymbolType.Future];

        if (symbol == null)
        {
            return null;
        }

        return new Position(symbol)
        {
            EntryPrice = symbol.GetLongPrice(binancePosition.EntryPrice),
            Quantity = symbol.GetLongQuantity(binancePosition.Quantity),
            UnrealizedPnl = binancePosition.UnrealizedPnl
        };
    }
    
    /// <summary>
    /// Builds an order snapshot and, for executions, a Trade from a spot user-data message.
    /// </summary>
    public static OrderUpdates? ToOrderUpdate(this BinanceSpotOrderMessage binanceOrder, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[binanceOrder.Symbol, SymbolType.Spot];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, binanceOrder]);
            return null;
        }
        
        var side = ConvertOrderSide(binanceOrder.Side);
        // When OrigClientOrderID is present, it identifies the order, which keeps updates keyed to
        // the ID the order was first placed with. A blank or whitespace value falls back to
        // ClientOrderId.
        var clientOrderId = !string.IsNullOrWhiteSpace(binanceOrder.OrigClientOrderID) ? binanceOrder.OrigClientOrderID : binanceOrder.ClientOrderId;
        
        // Here a zero StopPrice becomes null. RejectReasonOriginal keeps the raw enum name, except
        // NONE, which becomes null.
        var order = new Order(clientOrderId, symbol, ConvertOrderType(binanceOrder.Type, clientOrderId), side, binanceOrder.CreateTime)
        {
            ExchangeOrderID = binanceOrder.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ExecutedQuantity = binanceOrder.QuantityFilled,
            Price = symbol.GetLongPrice(binanceOrder.Price),
            Quantity = binanceOrder.Quantity,
            Status = ConvertOrderStatus(binanceOrder.Status),
            StopPrice = binanceOrder.StopPrice == 0 ? null : symbol.GetLongPrice(binanceOrder.StopPrice),
            UpdateTime = binanceOrder.UpdateTime,
            RejectReason = ConvertToRejectReason(binanceOrder.RejectReason),
            RejectReasonOriginal = binanceOrder.RejectReason == BinanceSpotOrderRejectReason.NONE ? null : binanceOrder.RejectReason.ToString()
        };

        Trade? trade = null;
        // Only TRADE executions produce a Trade. Other execution types return the order with a
        // null trade.
        if (binanceOrder.ExecutionType == BinanceExecutionType.TRADE)
        {
            // The fee asset is matched against the symbol name. For BTCUSDT with a fee of 0.001
            // BTC, a fill of 1 at 100 gives quantity 0.999 and Fee 0.1. A USDT fee is added as-is,
            // and a fee in a third asset leaves Fee at 0.
            var quantityFee = binanceOrder.Symbol.StartsWith(binanceOrder.FeeAsset, StringComparison.OrdinalIgnoreCase) ? binanceOrder.Fee : 0m;
            var priceFee = binanceOrder.Symbol.EndsWith(binanceOrder.FeeAsset, StringComparison.OrdinalIgnoreCase) ? binanceOrder.Fee : 0m;
            
            trade = new Trade(
                symbol,
                symbol.GetLongPrice(binanceOrder.LastPriceFilled),
                symbol.GetLongQuantity(binanceOrder.LastQuantityFilled - quantityFee),
                binanceOrder.UpdateTime,
                side)
            {
                Fee = quantityFee * binanceOrder.LastPriceFilled + priceFee
            };
        }

        // The check comes after the Trade is built, so a fill on an unsupported order type is
        // discarded together with the order.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, binanceOrder]);
            return null;
        }
        
        return new OrderUpdates(order, trade);
    }

    /// <summary>
    /// Maps a futures algo-order socket update. It never yields a Trade, and it uses UpdateTime as
    /// the creation time because the message provides no creation time.
    /// </summary>
    public static OrderUpdates? ToOrderUpdate(this BinanceFuturesAlgoOrderDataMessage binanceOrderUpdate, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[binanceOrderUpdate.Symbol, SymbolType.Future];

        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, binanceOrderUpdate]);
            return null;
        }

        var side = ConvertOrderSide(binanceOrderUpdate.Side);
        // RejectReasonOriginal is copied directly from the message, and StopPrice is always
        // converted, even when zero.
        var order = new Order(binanceOrderUpdate.ClientOrderId, symbol, OrderType.Invalid, side, binanceOrderUpdate.UpdateTime)
        {
            ExchangeOrderID = binanceOrderUpdate.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Price = binanceOrderUpdate.Price == 0 ? null : symbol.GetLongPrice(binanceOrderUpdate.Price),
            Quantity = binanceOrderUpdate.Quantity,
            Status = ConvertOrderStatus(binanceOrderUpdate.Status),
            StopPrice = symbol.GetLongPrice(binanceOrderUpdate.StopPrice),
            UpdateTime = binanceOrderUpdate.UpdateTime,
            IsPositionClose = binanceOrderUpdate.ClosePosition,
            IsTrigger = true,
            RejectReason = ConvertToRejectReason(binanceOrderUpdate.RejectReason),
            RejectReasonOriginal = binanceOrderUpdate.RejectReason,
            TimeInForce = ConvertToTimeInForce(binanceOrderUpdate.TimeInForce),
        };

        order.Type = ConvertOrderType(binanceOrderUpdate.Type, order.Quantity, order.GoodTillTime);

        // The trade stays null, so OrderUpdates carries only the order state for algo updates.
        Trade trade = null;

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, binanceOrderUpdate]);
            return null;
        }

        return new OrderUpdates(order, trade);
    }

    /// <summary>
    /// Maps a futures order socket update. ExecutedQuantity is the accumulated filled quantity, not
    /// the last fill.
    /// </summary>
    public static OrderUpdates? ToOrderUpdate(this BinanceFuturesOrderDataMessage binanceOrderUpdate, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[binanceOrderUpdate.Symbol, SymbolType.Future];
        
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, binanceOrderUpdate]);
            return null;
        }

        var side = ConvertOrderSide(binanceOrderUpdate.Side);
        var order = new Order(binanceOrderUpdate.ClientOrderId, symbol, OrderType.Invalid, side, binanceOrderUpdate.UpdateTime)
        {
            ExchangeOrderID = binanceOrderUpdate.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ExecutedQuantity = binanceOrderUpdate.AccumulatedQuantityOfFilledTrades,
            Price = binanceOrderUpdate.Price == 0 ? null : symbol.GetLongPrice(binanceOrderUpdate.Price),
            Quantity = binanceOrderUpdate.Quantity,
            Status = ConvertOrderStatus(binanceOrderUpdate.Status),
            StopPrice = symbol.GetLongPrice(binanceOrderUpdate.StopPrice),
            UpdateTime = binanceOrderUpdate.UpdateTime,
            IsPositionClose = binanceOrderUpdate.ClosePosition,
            GoodTillTime = binanceOrderUpdate.GoodTillDate,
            TimeInForce = ConvertToTimeInForce(binanceOrderUpdate.TimeInForce),
        };

        // The type is derived after GoodTillTime is set on the order, as in the REST path.
        order.Type = ConvertOrderType(binanceOrderUpdate.Type, order.Quantity, order.GoodTillTime);

        Trade trade = null;
        
        // CALCULATED executions also produce a Trade, so the forced fills reported that way reach
        // the trade history too.
        if (binanceOrderUpdate.ExecutionType == BinanceExecutionType.TRADE || binanceOrderUpdate.ExecutionType == BinanceExecutionType.CALCULATED)
        {
            var tradeState = TradeStateEnum.Normal;
            // The LIQUIDATION order type takes precedence. Otherwise, a client order ID starting
            // with "adl_autoclose" (case-insensitive) marks the trade as ADL.
            if (binanceOrderUpdate.Type == BinanceFuturesOrderType.LIQUIDATION)
            {
                tradeState = TradeStateEnum.Liquidation;
            }
            else if (binanceOrderUpdate.ClientOrderId.StartsWith("adl_autoclose", StringComparison.OrdinalIgnoreCase))
            {
                tradeState = TradeStateEnum.ADL;
            }

            trade = new Trade(
                symbol,
                symbol.GetLongPrice(binanceOrderUpdate.PriceLastFilledTrade),
                symbol.GetLongQuantity(binanceOrderUpdate.QuantityOfLastFilledTrade),
                binanceOrderUpdate.UpdateTime,
                side)
            {
                Fee = binanceOrderUpdate.Fee,
                TradeState = tradeState
            };
        }

        // Any Trade built above is discarded along with the order when the type is unsupported.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, binanceOrderUpdate]);
            return null;
        }

        return new OrderUpdates(order, trade);
    }
}
