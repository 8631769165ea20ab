/*
 * Wraps a replaceable order and a success flag that defaults to false.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed class OutputPlaceOrder(Order order)
{
    public Order Order { get; set; } = order;

    public bool IsSuccess { get; set; }
}
