/*
 * Carries orders to clear, copied into a new list so later changes to the source don't affect it.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed record ClearOrdersMessage
{
    public ClearOrdersMessage(IEnumerable<Order> orders)
    {
        Orders = new List<Order>(orders);
    }

    public List<Order> Orders { get; init; }
}
