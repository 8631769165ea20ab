namespace TradeApp.Models.TradingSystem;

/// <summary>
/// This struct represents updates for an <see cref="Order"/>. Sometimes a single websocket order update
/// indicates updates for a trade/deal as well (BinanceUserSocketClient)
/// </summary>
internal readonly struct OrderUpdates(Order order, Trade? trade = null)
{
    /// <summary>
    /// Trade is null when the update carries no fill.
    /// </summary>
    public Order Order { get; } = order;
    public Trade? Trade { get; } = trade;
}
