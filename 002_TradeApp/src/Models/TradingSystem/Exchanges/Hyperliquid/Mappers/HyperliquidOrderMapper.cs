/*
 * Maps exchange order, order-update and position payloads onto the app's Order and Position. It
 * first resolves each symbol from the exchange's SymbolStorage and returns null when the symbol is
 * unknown. Tick size is refreshed from an observed price before decimal prices are turned into the
 * symbol's long representation, because that conversion depends on the tick count.
 */
using System.Globalization;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;

internal static class HyperliquidOrderMapper
{
    public static Order? ToOrder(
        this HyperliquidOrder hyperliquidOrder,
        IExchange exchange,
        SymbolType type)
    {
        // Lookup is by exchange symbol name and the caller's symbol type, so the same name can
        // resolve differently for spot and futures.
        var symbol = exchange.SymbolStorage[hyperliquidOrder.Symbol, type];
        if (symbol is null)
        {
            return null;
        }

        HyperliquidMarketDataProviderHelper.TryUpdateSymbolTickSize(symbol, hyperliquidOrder.Price);

        // Side code A maps to sell and every other value maps to buy.
        var side = hyperliquidOrder.Side == HyperliquidOrderSide.A
            ? OrderSide.Sell
            : OrderSide.Buy;

        // Quantity holds the original size, and ExecutedQuantity is original minus remaining. For
        // example, an original of 10 with 4 left gives 6 executed.
        var order = new Order(hyperliquidOrder.ClientOrderId, symbol, OrderType.Invalid, side,
                hyperliquidOrder.UpdateTime)
            {
                ExchangeOrderID = hyperliquidOrder.Id.ToString(CultureInfo.InvariantCulture),
                ExecutedQuantity = hyperliquidOrder.OriginalQuantity - hyperliquidOrder.Quantity,
                Price = symbol.GetLongPrice(hyperliquidOrder.Price),
                Quantity = hyperliquidOrder.OriginalQuantity,
                Status = OrderStatus.Open,
                StopPrice = symbol.GetLongPrice(hyperliquidOrder.StopPrice),
                UpdateTime = hyperliquidOrder.UpdateTime,
                TimeInForce = hyperliquidOrder.TimeInForce.ConvertTimeInForce()
            };

        // The order type is set to limit for every mapped order, whatever the source order
        // carries.
        order.Type =  OrderType.Limit;

        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType,
                new object[] { exchange, hyperliquidOrder });

            return null;
        }

        return order;
    }

    public static Order? ToOrder(
        this HyperliquidOrderMessage hyperliquidOrderMessage,
        IExchange exchange,
        SymbolType type)
    {
        // The nested order is mapped first, then its default Open status is replaced by the status
        // carried on the message.
        var order = ToOrder(hyperliquidOrderMessage.Order, exchange, type);
        if (order is null)
        {
            return null;
        }

        order.Status = hyperliquidOrderMessage.Status.ConvertOrderStatus();

        return order;
    }

    public static Position? ToPosition(
        this HyperliuqidPositionData hyperliuqidPosition,
        IExchange exchange)
    {
        // Positions are looked up among futures symbols only.
        var symbol = exchange.SymbolStorage[hyperliuqidPosition.Symbol, SymbolType.Future];
        if (symbol is null)
        {
            return null;
        }

        // A zero entry price together with a zero quantity marks an empty slot and yields no
        // position. A zero entry price with a non-zero quantity is still mapped.
        if(hyperliuqidPosition.EntryPrice == decimal.Zero && hyperliuqidPosition.Quantity == decimal.Zero)
        {
            return null;
        }

        // Tick size is only seeded here when it is still unknown, whereas ToOrder attempts a
        // refresh on every call.
        if (symbol.TickSizeCount == 0)
            HyperliquidMarketDataProviderHelper.TryUpdateSymbolTickSize(symbol, hyperliuqidPosition.EntryPrice);

        return new Position(symbol)
            {
                EntryPrice = symbol.GetLongPrice(hyperliuqidPosition.EntryPrice),
                Quantity = symbol.GetLongQuantity(hyperliuqidPosition.Quantity),
                UnrealizedPnl = hyperliuqidPosition.UnrealizedPnl
            };
    }
}
