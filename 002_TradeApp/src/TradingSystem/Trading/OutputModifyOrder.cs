/*
 * Wraps an order with a settable success flag, which defaults to false.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed class OutputModifyOrder(Order order)
{
    public Order Order { get; init; } = order;

    public bool IsSuccess { get; set; }
}
