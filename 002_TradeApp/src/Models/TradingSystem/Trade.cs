/*
 * Mutable record of one trade, with price and quantity kept as long integer units of its Symbol.
 * The constructor sets only the symbol, price, quantity, time and side, so Fee and TradeState stay
 * at their defaults until assigned.
 */
using System.Diagnostics.CodeAnalysis;


using Braroro.Enums;

using static Braroro.Enums.TradeStateEnum;

namespace TradeApp.Models.TradingSystem;

internal sealed class Trade
{
    public Trade(Symbol symbol, long price, long quantity, DateTime createTime, OrderSide side)
    {
        Symbol = symbol;
        Price = price;
        Quantity = quantity;
        CreateTime = createTime;
        Side = side;
    }

    public long Price { get; set; }

    public long Quantity { get; set; }

    public decimal Fee { get; set; }

    public OrderSide Side { get; set; }

    public DateTime CreateTime { get; set; }

    public Symbol Symbol { get; }

    public TradeStateEnum TradeState { get; set; }

    /// <summary>
    /// Converts price and quantity through Symbol and prints the time in UTC to milliseconds, while
    /// Fee is printed as stored.
    /// </summary>
    public override string ToString() =>
        $"Time: {CreateTime.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fff}  Price: {Symbol.GetRealPrice(Price)} Quantity: {Symbol.GetRealQuantity(Quantity)} Side: {Side} Fee: {Fee}";
}
