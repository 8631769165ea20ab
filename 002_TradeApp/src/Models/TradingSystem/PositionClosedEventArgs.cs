/*
 * Carries a closed position's deal to event handlers, with an IsRevers flag that defaults to
 * false.
 */
namespace TradeApp.Models.TradingSystem;

internal sealed class PositionClosedEventArgs : EventArgs
{
    public PositionClosedEventArgs(Deal deal, bool isRevers = false)
    {
        Deal = deal;
        IsRevers = isRevers;
    }

    public Deal Deal { get; }
    public bool IsRevers { get; }
}
