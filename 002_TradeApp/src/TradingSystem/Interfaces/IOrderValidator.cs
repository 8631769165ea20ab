using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Provides a means to validate an order.
/// </summary>
internal interface IOrderValidator
{
    /// <summary>
    /// Validates the order.
    /// </summary>
    /// <param name="order">The order to validate.</param>
    /// <returns>The collection which provides the value whether validation is failed and who did that.</returns>
    OrderValidationResult Validate(Order order);
}
