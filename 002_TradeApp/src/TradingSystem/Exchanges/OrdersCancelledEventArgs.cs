/*
 * Groups the per-order cancellation results for one symbol; the sequence is stored as given,
 * without being copied or enumerated.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Exchanges;

internal sealed class OrdersCancelledEventArgs : EventArgs
{
    public OrdersCancelledEventArgs(Symbol symbol, IEnumerable<OrderCancelledEventArgs> cancelledOrders)
    {
        Symbol = symbol;
        CancelledOrders = cancelledOrders;
    }

    public Symbol Symbol { get; init; }
    public IEnumerable<OrderCancelledEventArgs> CancelledOrders { get; init; }
}
