/*
 * Carries an exchange status transition to event handlers: the status before and after the change.
 * Both can be reset in an object initializer.
 */
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

internal sealed class StatusChangedEventArgs : EventArgs
{
    public StatusChangedEventArgs(ExchangeStatus oldStatus, ExchangeStatus newStatus)
    {
        OldStatus = oldStatus;
        NewStatus = newStatus;
    }

    public ExchangeStatus OldStatus { get; init; }
    public ExchangeStatus NewStatus { get; init; }
}
