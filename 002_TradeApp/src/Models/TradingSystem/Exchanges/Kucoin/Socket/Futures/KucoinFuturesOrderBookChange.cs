/*
 * Immutable value for one futures order book level change, holding a price, a quantity and the
 * book side, all set once by the constructor.
 */
using Braroro;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;

internal readonly struct KucoinFuturesOrderBookChange
{
    public RawDecimal Price { get; }
    public decimal Quantity { get; }
    public OrderSide Side { get; }

    public KucoinFuturesOrderBookChange(RawDecimal price, decimal quantity, OrderSide side)
    {
        Price = price;
        Quantity = quantity;
        Side = side;
    }
}
