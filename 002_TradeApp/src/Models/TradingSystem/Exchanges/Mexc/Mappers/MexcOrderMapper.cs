/*
 * Converts a MEXC spot order into the app's Order. It looks up the spot symbol in the exchange's
 * symbol storage and maps type, status and time-in-force through MexcEnumConverters. When the
 * symbol is unknown or the type converts to Invalid, it logs the raw MEXC order and returns null.
 */
using TradeApp.Core;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;

internal static class MexcOrderMapper
{
    public static Order? ToOrder(this MexcSpotOrder mexcOrder, IExchange exchange)
    {
        Symbol? symbol = exchange.SymbolStorage[mexcOrder.Symbol, SymbolType.Spot];
        // Without the Symbol no Order can be built, since the price is scaled through it.
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, mexcOrder]);
            return null;
        }

        // Type conversion uses the client order ID and stop price as well as the raw order type.
        var type = MexcEnumConverters.ConvertOrderType(mexcOrder.OrderType, mexcOrder.ClientOrderId, mexcOrder.StopPrice);
        // Any side other than BUY maps to Sell. The price is scaled to a long, but the quantities
        // are kept as decimals.
        var order = new Order(mexcOrder.ClientOrderId, symbol, type, mexcOrder.Side == MexcOrderSide.BUY ? OrderSide.Buy : OrderSide.Sell, mexcOrder.Timestamp)
        {
            ExchangeOrderID = mexcOrder.OrderId,
            ExecutedQuantity = mexcOrder.QuantityFilled,
            Price = symbol.GetLongPrice(mexcOrder.Price),
            Quantity = mexcOrder.Quantity,
            Status = MexcEnumConverters.ConvertOrderStatus(mexcOrder.Status),
            UpdateTime = mexcOrder.UpdateTime,
            TimeInForce = MexcEnumConverters.ConvertTimeInForce(mexcOrder.OrderType)
        };

        // The check runs after the Order is constructed; an unsupported type is logged and the
        // order is dropped.
        if (order.Type == OrderType.Invalid)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, mexcOrder]);
            return null;
        }

        return order;
    }
}
