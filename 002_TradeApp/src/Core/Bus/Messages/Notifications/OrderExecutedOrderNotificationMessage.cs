/*
 * Bus notification wrapping one Order. Unlike the deal message, it has no Deal, Symbol or reversal
 * flag.
 */
namespace TradeApp.Core.Bus.Messages.Notifications;

internal readonly struct OrderExecutedOrderNotificationMessage
{
    public OrderExecutedOrderNotificationMessage(TradeApp.Models.TradingSystem.Order order)
    {
        Order = order;
    }

    public TradeApp.Models.TradingSystem.Order Order { get; init; }
}
