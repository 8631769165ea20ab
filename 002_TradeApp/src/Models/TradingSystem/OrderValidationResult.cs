/*
 * Pairs an order under check with the orders accepted from it and a validity flag that callers
 * set.
 */
namespace TradeApp.Models.TradingSystem;

internal sealed class OrderValidationResult(Order order)
{
    public Order Order { get; } = order;
    public List<Order> ValidOrders { get; } = [];
    public bool IsValid { get; set; }
    
    public void AddValidOrder(Order order)
    {
        ValidOrders.Add(order);
    }
}
