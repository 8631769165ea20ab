/*
 * Wraps an order that failed validation.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed class OutputValidationFailed(Order order)
{
    /// <summary>
    /// Empty when the order or its ClientID is null.
    /// </summary>
    public string ClientOrderID => Order?.ClientID ?? string.Empty;

    public Order Order { get; } = order;

}
