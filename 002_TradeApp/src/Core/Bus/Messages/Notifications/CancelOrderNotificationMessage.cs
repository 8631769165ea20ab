/*
 * Bus notification that wraps a single Order for cancel-order subscribers and holds no other
 * state.
 */
namespace TradeApp.Core.Bus.Messages.Notifications;

internal readonly struct CancelOrderNotificationMessage
{
    public CancelOrderNotificationMessage(TradeApp.Models.TradingSystem.Order order)
    {
        Order = order;
    }

    public TradeApp.Models.TradingSystem.Order Order { get; init; }
}
